/*
 * Logs an error-level entry for each 'bp_action_error' message, without reading or reporting
 * anything from the JSON payload.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// BP 行动错误消息处理器
/// </summary>
    public class BPActionErrorHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.LogError("[BP] 收到 BP 行动错误消息");
        }

        public string MessageType => "bp_action_error";
    }
}
