/*
 * Logs the battle id still held by the WebSocketManager singleton when 'battle:left' arrives; the
 * id is not cleared, and nothing is logged without a manager.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 离开战斗房间消息处理器
/// </summary>
    public class BattleLeftHandler : IMessageHandler {
        public void Handle(string json) {
            var manager = WebSocketManager.Instance;
            if (manager != null)
            {
                Debug.Log($"🏠 已离开战斗房间: {manager.CurrentBattleId}");
            }
        }

        public string MessageType => "battle:left";
    }
}
