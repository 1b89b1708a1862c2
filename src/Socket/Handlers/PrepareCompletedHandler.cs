/*
 * Logs that both sides have submitted their ordering when 'prepare_completed' arrives; the payload
 * itself is not read.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 准备阶段完成消息处理器
/// </summary>
    public class PrepareCompletedHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("[排序] 双方都提交排序，准备完成");
        }

        public string MessageType => "prepare_completed";
    }
}
