/*
 * Logs the start of the character ordering phase on 'sorting_started'; the JSON payload is not
 * read.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 排序阶段开始消息处理器
/// </summary>
    public class SortingStartedHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("[排序] 开始角色排序阶段");
        }

        public string MessageType => "sorting_started";
    }
}
