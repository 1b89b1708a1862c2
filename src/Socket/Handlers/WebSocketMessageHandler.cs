/*
 * Abstract base for handlers that receive raw JSON, work out the type themselves and return
 * whether they handled the message.
 */
using Summon3D.Socket.Messages;
using UnityEngine;
using Summon3D.Socket.Handlers;
using Summon3D.Core.DataModels;
using Summon3D.Battle;
using Summon3D.Core;
using Summon3D.Utils;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// WebSocket消息处理器基类
/// </summary>
    public abstract class WebSocketMessageHandler {
        public abstract bool HandleMessage(string json);
    }
}
