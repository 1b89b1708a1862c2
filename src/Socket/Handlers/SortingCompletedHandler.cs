/*
 * Logs a notice for each 'sorting_completed' message; the JSON payload is ignored and no state is
 * changed.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 排序完成消息处理器
/// </summary>
    public class SortingCompletedHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("[排序] 排序完成");
        }

        public string MessageType => "sorting_completed";
    }
}
