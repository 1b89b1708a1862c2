/*
 * Logs a notice for each 'bp_state' message without reading the JSON payload or changing any
 * state.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// BP 状态消息处理器
/// </summary>
    public class BPStateHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("[BP] 处理 BP 状态更新");
        }

        public string MessageType => "bp_state";
    }
}
