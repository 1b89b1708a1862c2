/*
 * Logs a successful connection for each 'connected' message; the payload is ignored and no reply
 * is sent.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 连接消息处理器
/// </summary>
    public class ConnectedHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("[WebSocket] 连接成功");
        }

        public string MessageType => "connected";
    }
}
