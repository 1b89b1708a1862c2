/*
 * Wraps a NativeWebSocket client. Connect adds the token to the URL as a query parameter, builds a
 * new socket, wires its four callbacks to private handlers and awaits the open. Those handlers
 * re-raise open, close, error and UTF-8 text events to subscribers. An abnormal close starts a
 * coroutine that waits with a doubling delay and then calls Connect again with the stored URL and
 * token, up to MAX_RECONNECT_ATTEMPTS times. A successful open resets both the count and the
 * delay, and Cleanup detaches the handlers and subscribers.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using NativeWebSocket;
using Summon3D.Core;

namespace Summon3D.Socket
{
    /// <summary>
    /// WebSocket 连接管理器
    /// </summary>
    public class WebSocketConnectionManager
    {
        private WebSocket _webSocket;
        
        // ========== 事件定义 ==========
        public event System.Action OnWebSocketConnected;
        public event System.Action OnWebSocketDisconnected;
        public event System.Action<string> OnWebSocketError;
        public event System.Action<string> OnMessageReceived;
        
        private const float DEFAULT_RECONNECT_DELAY = 1f;
        private const int MAX_RECONNECT_ATTEMPTS = 5;
        private const string DEFAULT_SERVER_URL = "wss://203.0.113.10:3000/ws";

        /// <summary>
        /// Starts at 1 second and is doubled before each reconnect wait, so attempts one to five
        /// wait 2, 4, 8, 16 and 32 seconds.
        /// </summary>
        private float _reconnectDelay = DEFAULT_RECONNECT_DELAY;
        /// <summary>
        /// Counts reconnect coroutines started since the last successful open. OnClose stops
        /// scheduling them once this reaches MAX_RECONNECT_ATTEMPTS.
        /// </summary>
        private int _reconnectAttempts;
        private string _currentToken;
        private string _currentServerUrl;
        private string _jwtToken;
        private bool _isConnected;

        /// <summary>
        /// 服务器 URL
        /// </summary>
        public string ServerUrl { get; set; } = DEFAULT_SERVER_URL;

        /// <summary>
        /// 连接到 WebSocket 服务器
        /// </summary>
        public async Task Connect(string serverUrl, string token)
        {
            // URL and token are stored so AttemptReconnect can repeat exactly the same connection.
            _currentServerUrl = serverUrl;
            _currentToken = token;
            _jwtToken = token;

            // 构建带 token 的 URL
            string wsUrl = serverUrl;
            // A null or empty token leaves the URL unchanged. Otherwise the token is appended,
            // e.g. ".../ws" becomes ".../ws?token=abc" and ".../ws?v=1" becomes
            // ".../ws?v=1&token=abc".
            if (!string.IsNullOrEmpty(token))
            {
                // 处理 URL 已经包含 ? 的情况
                if (wsUrl.Contains("?"))
                {
                    wsUrl = wsUrl + "&token=" + token;
                }
                else
                {
                    wsUrl = wsUrl + "?token=" + token;
                }
            }

            // Each call creates a fresh socket and subscribes this manager's handlers to it before
            // connecting, so its events arrive through the handlers below.
            _webSocket = new WebSocket(wsUrl);

            _webSocket.OnOpen += OnOpen;
            _webSocket.OnError += OnError;
            _webSocket.OnClose += OnClose;
            _webSocket.OnMessage += OnMessage;

            await _webSocket.Connect();
        }

        /// <summary>
        /// 使用当前服务器 URL 和指定 token 连接
        /// </summary>
        public async Task Connect(string token)
        {
            // Reads the ServerUrl property as it stands at call time.
            await Connect(ServerUrl, token);
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public async Task Disconnect()
        {
            // Only an open socket is closed. In any other state, including before any Connect,
            // this does nothing.
            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
            {
                await _webSocket.Close();
            }
        }

        /// <summary>
        /// 发送文本消息
        /// </summary>
        public async Task SendText(string message)
        {
            // When the socket is absent or not open, the message is dropped with a warning, not
            // queued.
            if (_webSocket == null || _webSocket.State != WebSocketState.Open)
            {
                Debug.LogWarning("WebSocket 未连接");
                return;
            }

            await _webSocket.SendText(message);
        }

        #region Event Handlers

        private void OnOpen()
        {
            Debug.Log("✅ WebSocket 已连接");
            _isConnected = true;
            _reconnectAttempts = 0;
            // Clearing the backoff here means a later drop starts again from the first attempt and
            // the shortest delay.
            _reconnectDelay = DEFAULT_RECONNECT_DELAY;

            OnWebSocketConnected?.Invoke();
        }

        private void OnClose(WebSocketCloseCode code)
        {
            Debug.LogWarning($"⚠ WebSocket 关闭: {code}");
            _isConnected = false;

            // Subscribers hear of the disconnect before any reconnect is scheduled. A Normal close
            // code never triggers a reconnect.
            OnWebSocketDisconnected?.Invoke();

            // 连接意外断开时自动重连（正常关闭时不重连）
            if (code != WebSocketCloseCode.Normal && _reconnectAttempts < MAX_RECONNECT_ATTEMPTS)
            {
                // A coroutine needs a MonoBehaviour host, so the first active one found in the
                // scene runs it. If none is found, no reconnect happens and nothing is logged.
                var coroutineHost = UnityEngine.Object.FindObjectOfType<MonoBehaviour>();
                if (coroutineHost != null)
                {
                    coroutineHost.StartCoroutine(AttemptReconnect());
                }
            }
            else if (code != WebSocketCloseCode.Normal)
            {
                // Reached when an abnormal close arrives after MAX_RECONNECT_ATTEMPTS reconnects
                // with no open in between.
                Debug.LogError("❌ 重连失败，已达到最大尝试次数");
            }
        }

        private void OnError(string error)
        {
            Debug.LogError($"❌ WebSocket 错误: {error}");
            OnWebSocketError?.Invoke(error);
        }

        private void OnMessage(byte[] bytes)
        {
            // Every frame is decoded as UTF-8 text, whatever it carries.
            var message = Encoding.UTF8.GetString(bytes);
            Debug.Log($"📩 收到消息: {message}");
            OnMessageReceived?.Invoke(message);
        }

        #endregion

        #region 重连

        private IEnumerator AttemptReconnect()
        {
            _reconnectAttempts++;
            // Count and delay rise before the wait, and the log shows the values used for this
            // attempt.
            _reconnectDelay *= 2;

            Debug.LogWarning($"⚠ 尝试重连 ({_reconnectAttempts}/{MAX_RECONNECT_ATTEMPTS})，延迟 {_reconnectDelay} 秒");

            yield return new WaitForSeconds(_reconnectDelay);

            // An open that happened during the wait cancels this attempt. Connect is not awaited;
            // if its task faults, the base exception's message goes to OnError on the captured
            // synchronization context and so reaches OnWebSocketError.
            if (!_isConnected)
            {
                Debug.Log($"🔄 正在重连...");
                Connect(_currentServerUrl, _currentToken).ContinueWith(t => OnError(t.Exception.GetBaseException().Message),
                    System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }

        #endregion

        #region 状态查询

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => _isConnected;

        /// <summary>
        /// 获取当前连接状态
        /// </summary>
        public WebSocketState State => _webSocket?.State ?? WebSocketState.Closed;

        /// <summary>
        /// 分发消息队列
        /// </summary>
        public void DispatchMessageQueue()
        {
            // Does nothing before the first Connect, because the socket is still null.
            _webSocket?.DispatchMessageQueue();
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Cleanup()
        {
            if (_webSocket != null)
            {
                _webSocket.OnOpen -= OnOpen;
                _webSocket.OnError -= OnError;
                _webSocket.OnClose -= OnClose;
                _webSocket.OnMessage -= OnMessage;
            }

            // Setting the public events to null drops every outside subscriber. The socket is not
            // closed here; that is left to Disconnect.
            OnWebSocketConnected = null;
            OnWebSocketDisconnected = null;
            OnWebSocketError = null;
            OnMessageReceived = null;
        }

        #endregion
    }
}
