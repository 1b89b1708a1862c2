/*
 * Logs a notice for each 'bp_selection' message; the JSON payload is ignored and no state is
 * changed.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// BP 选择结果消息处理器
/// </summary>
    public class BPSelectionHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("[BP] 处理 BP 选择结果");
        }

        public string MessageType => "bp_selection";
    }
}
