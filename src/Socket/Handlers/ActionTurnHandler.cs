/*
 * Logs a notice when an 'action_turn' message arrives; the JSON payload passed in is never read.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 行动回合通知消息处理器
/// </summary>
    public class ActionTurnHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("[BP] 处理行动回合通知");
        }

        public string MessageType => "action_turn";
    }
}
