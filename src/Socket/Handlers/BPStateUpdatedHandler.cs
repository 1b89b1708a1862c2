/*
 * Logs a notice for each 'bp_state_updated' message; the JSON payload is not read and no state is
 * touched.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// BP 状态更新消息处理器（旧格式）
/// </summary>
    public class BPStateUpdatedHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("[BP] 处理 BP 状态更新（旧格式）");
        }

        public string MessageType => "bp_state_updated";
    }
}
