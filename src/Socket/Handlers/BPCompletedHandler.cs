/*
 * Logs a notice for each 'bp_completed' message; nothing from the JSON payload is read and no
 * other state is changed.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
using Summon3D.Core.DataModels;
using Summon3D.Core;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// BP 完成消息处理器
/// </summary>
    public class BPCompletedHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("[BP] 处理 BP 完成");
        }

        public string MessageType => "bp_completed";
    }
}
