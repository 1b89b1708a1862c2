/*
 * Logs an error-level entry for every 'error' message; the error details in the JSON are not read.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 错误消息处理器
/// </summary>
    public class ErrorHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.LogError("[WebSocket] 收到错误消息");
        }

        public string MessageType => "error";
    }
}
