/*
 * Consumes only messages whose type is "error", logs the server's error text and raises two
 * WebSocketManager events with it; every other type is returned as unhandled.
 */
using System;
using UnityEngine;
using Summon3D.Core;
using Summon3D.Core.DataModels;
using Summon3D.Socket.Messages;

namespace Summon3D.Socket.Handlers
{
    /// <summary>
    /// 错误消息处理器
    /// </summary>
    public class ErrorMessageHandler : WebSocketMessageHandler
    {
        private WebSocketManager _manager;

        public ErrorMessageHandler(WebSocketManager manager)
        {
            _manager = manager;
        }

        public override bool HandleMessage(string json)
        {
            try
            {
                GenericMessage message = JsonUtility.FromJson<GenericMessage>(json);

                if (message.type == "error")
                {
                    HandleError(json);
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                Debug.LogError($"[ErrorMessageHandler] 处理消息异常: {e.Message}");
                return false;
            }
        }

        private void HandleError(string json)
        {
            try
            {
                SocketErrorMessage msg = JsonUtility.FromJson<SocketErrorMessage>(json);
                if (msg?.data != null)
                {
                    Debug.LogError($"[ErrorMessageHandler] 收到错误消息: {msg.data.error}");
                    // The plain error event fires first, then the detailed one with the fixed code
                    // SERVER_ERROR; nothing is raised when the payload has no data.
                    _manager.TriggerWebSocketError(msg.data.error);
                    // 也触发详细错误事件
                    _manager.TriggerDetailedError("SERVER_ERROR", msg.data.error);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[ErrorMessageHandler] 解析错误消息异常: {e.Message}");
            }
        }
    }
}
