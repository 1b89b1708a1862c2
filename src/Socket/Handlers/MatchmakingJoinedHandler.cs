/*
 * Logs a notice for 'matchmaking:joined' without reading the payload or raising any event on the
 * WebSocketManager.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 加入匹配消息处理器
/// </summary>
    public class MatchmakingJoinedHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("🎯 已加入匹配");

        }

        public string MessageType => "matchmaking:joined";
    }
}
