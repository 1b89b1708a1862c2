/*
 * Handles the connection handshake: on 'connected' it has the WebSocketManager given at
 * construction send a websocket-ready message, while 'websocket_ready_confirmed' is only logged.
 * HandleMessage returns true for those two types and false for any other type, unparseable input
 * or an exception.
 */
using System;
using Summon3D.Socket.Messages;
using UnityEngine;
using Summon3D.Socket.Handlers;
using Summon3D.Core.DataModels;
using Summon3D.Battle;
using Summon3D.Core;
using Summon3D.Utils;
using System.Linq;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 连接消息处理器
/// </summary>
    public class ConnectionMessageHandler : WebSocketMessageHandler
    {
        private WebSocketManager _manager;
        
        public ConnectionMessageHandler(WebSocketManager manager)
        {
            _manager = manager;
        }
        
        public override bool HandleMessage(string json)
        {
            try
            {
                // Before any parsing, a raw substring test accepts the type written as
                // "type":"connected" with or without one space after the colon; any other spacing
                // falls through to the parsed switch below, which also handles 'connected'.
                Debug.Log($"[ConnectionMessageHandler] 收到消息: {json}");

                // 直接检查JSON字符串是否包含connected
                if (json.Contains("\"type\":\"connected\"") || json.Contains("\"type\": \"connected\""))
                {
                    Debug.Log($"[ConnectionMessageHandler] 检测到connected消息（字符串匹配）");
                    HandleConnected(json);
                    return true;
                }

            var baseMsg = JsonUtility.FromJson<GenericMessage>(json);

            if (baseMsg == null)
            {
                Debug.LogError($"[ConnectionMessageHandler] 无法解析消息，baseMsg 为 null");
                return false;
            }

            Debug.Log($"[ConnectionMessageHandler] 消息类型: {baseMsg.type}");

            switch (baseMsg.type)
            {
                case "connected":
                    Debug.Log($"[ConnectionMessageHandler] 处理connected消息");
                    HandleConnected(json);
                    return true;
                case "websocket_ready_confirmed":
                    HandleWebSocketReadyConfirmed(json);
                    return true;
                default:
                    return false;
            }
            }
            catch (System.Exception e)
            {
                // Any exception, including one from a null json string or a failed JsonUtility
                // parse, is logged with its stack and reported as not handled.
                Debug.LogError($"[ConnectionMessageHandler] 处理消息异常: {e.Message}");
                Debug.LogError($"[ConnectionMessageHandler] 异常堆栈: {e.StackTrace}");
                return false;
            }
        }
        
        /// <summary>
        /// Being async void, HandleMessage returns true as soon as the send has started; an
        /// exception from the awaited send is caught and logged here and never reaches the caller.
        /// </summary>
        private async void HandleConnected(string json)
        {
            try
            {
                Debug.Log($"[ConnectionMessageHandler] 收到connected消息，发送websocket_ready");
                // 发送WebSocket准备消息
                await _manager.SendWebSocketReady();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[ConnectionMessageHandler] 处理connected消息异常: {e.Message}");
            }
        }
        
        private void HandleWebSocketReadyConfirmed(string json)
        {
            Debug.Log($"[ConnectionMessageHandler] 处理 websocket_ready_confirmed - 准备就绪");
        }
    }
}
