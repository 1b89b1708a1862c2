/*
 * On 'matchmaking:left', clears the queue id held by the WebSocketManager singleton, then logs; if
 * no manager instance exists, neither happens. No matchmaking-left event is raised.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 离开匹配队列消息处理器
/// </summary>
    public class MatchmakingLeftHandler : IMessageHandler {
        public void Handle(string json) {
            var manager = WebSocketManager.Instance;
            if (manager != null)
            {
                manager.CurrentQueueId = null;
                Debug.Log("🚫 已离开匹配队列");
            }
        }

        public string MessageType => "matchmaking:left";
    }
}
