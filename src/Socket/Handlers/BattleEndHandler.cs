/*
 * Logs the end of a battle, then passes the raw 'battle:end' JSON unchanged to the BattleManager
 * singleton; when no instance exists the message is only logged.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 战斗结束消息处理器
/// </summary>
    public class BattleEndHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("🏆 战斗结束");
            if (Core.BattleManager.Instance != null)
            {
                Core.BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        public string MessageType => "battle:end";
    }
}
