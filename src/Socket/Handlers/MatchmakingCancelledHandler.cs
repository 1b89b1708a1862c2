/*
 * Logs a notice for 'matchmaking:cancelled'; unlike the left handler, it does not clear the
 * manager's queue id.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 匹配取消消息处理器
/// </summary>
    public class MatchmakingCancelledHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("🚫 匹配已取消");

        }

        public string MessageType => "matchmaking:cancelled";
    }
}
