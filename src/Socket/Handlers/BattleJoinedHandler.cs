/*
 * Logs the battle id already held by the WebSocketManager singleton when 'battle:joined' arrives;
 * the payload is not read, and nothing is logged without a manager.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 加入战斗房间消息处理器
/// </summary>
    public class BattleJoinedHandler : IMessageHandler {
        public void Handle(string json) {
            var manager = WebSocketManager.Instance;
            if (manager != null)
            {
                Debug.Log($"⚔ 已加入战斗房间: {manager.CurrentBattleId}");
            }
        }

        public string MessageType => "battle:joined";
    }
}
