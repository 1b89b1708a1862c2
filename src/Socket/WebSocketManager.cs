/*
 * Keeps one WebSocket front end alive across scene loads and links it to the game through events.
 * Awake claims the static Instance, creates the connection manager and an ordered chain of message
 * handlers, and then subscribes to the connection's callbacks. Outgoing requests are built as
 * typed message objects, turned into JSON in Send and passed to the connection manager's SendText.
 * Incoming text is drained in Update and offered to each handler in turn until one claims it.
 * Handlers then call the public Trigger methods to raise this class's events. The server address
 * is only pushed into the connection manager in Start, so this class gives it no address before
 * then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Summon3D.Core;
using Summon3D.Core.DataModels;
using Summon3D.Battle;
using Summon3D.Socket.Handlers;
using Summon3D.Socket.Messages;

namespace Summon3D
{
    /// <summary>
    /// WebSocket管理器
    /// 职责：
    /// - 管理WebSocket连接生命周期
    /// - 协调消息处理器
    /// - 提供事件分发
    /// - 协程管理
    /// </summary>
    public class WebSocketManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake. Later duplicates destroy their own GameObject,
        /// and this is cleared only when that same instance is destroyed.
        /// </summary>
        public static WebSocketManager Instance { get; private set; }

        /// <summary>
        /// Fallback address, used only when no ServerConfig instance exists at the moment
        /// UpdateServerUrl runs. The two-argument Connect passes its own URL to the connection
        /// manager instead.
        /// </summary>
        [Header("Server Config")]
        [Tooltip("WebSocket 服务器 URL (如果 ServerConfig 不存在则使用此值)")]
        public string serverUrl = "wss://203.0.113.10:3000/ws";
        
        // 管理器引用
        private Summon3D.Socket.WebSocketConnectionManager _connectionManager;
        
        // 消息处理器列表
        private List<Summon3D.Socket.Handlers.WebSocketMessageHandler> _messageHandlers;
        
        // 当前状态
        private string _currentBattleId;
        private string _currentQueueId;
        
        /// <summary>
        /// SendSorting reads this as the battle to address. This class never assigns it itself, so
        /// it holds whatever was last set from outside through the setter, including null.
        /// </summary>
        public string CurrentBattleId 
        { 
            get => _currentBattleId; 
            set => _currentBattleId = value; 
        }
        
        public string CurrentQueueId 
        { 
            get => _currentQueueId; 
            set => _currentQueueId = value; 
        }
        
        /// <summary>
        /// Reads false both when the connection is down and before Awake has created the connection
        /// manager.
        /// </summary>
        public bool IsConnected => _connectionManager?.IsConnected ?? false;

        // 事件回调
        public event System.Action OnWebSocketConnected;
        public event System.Action OnWebSocketDisconnected;
        public event System.Action<string> OnWebSocketError;
        /// <summary>
        /// From here on, each event is raised only through its Trigger method, which message
        /// handlers call after reading a server message. OnWebSocketError is also raised by the
        /// connection callback and by the message dispatch catch.
        /// </summary>
        public event System.Action<MatchFoundData> OnMatchFound;
        public event System.Action OnMatchmakingJoined;
        public event System.Action OnMatchmakingLeft;
        public event System.Action<string> OnBattleRoomJoined;
        public event System.Action<string> OnBattleRoomLeft;
        /// <summary>
        /// Carries an error kind and a message. OnMessageReceivedHandler raises it with the kind
        /// MESSAGE_HANDLER_ERROR when a handler throws.
        /// </summary>
        public event System.Action<string, string> OnDetailedError;
        public event System.Action<SortingCompletedData> OnSortingCompleted;
        public event System.Action<BattleStartedData> OnBattleStarted;

        private void Awake()
        {
            // Keeps a single live instance. A second copy, such as one placed in a later scene,
            // removes its whole GameObject and returns before it creates a connection manager or
            // handlers of its own.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Keeps the one connection and its subscribers across scene changes.
            // OnMessageReceivedHandler tries the handler list built next in the order shown, so a
            // message claimed by an earlier handler never reaches later ones. Connection events
            // are subscribed last, once that list exists.
            DontDestroyOnLoad(gameObject);
            
            // 初始化管理器
            _connectionManager = new Summon3D.Socket.WebSocketConnectionManager();
            
            // 初始化消息处理器
            _messageHandlers = new List<Summon3D.Socket.Handlers.WebSocketMessageHandler>
            {
                new ConnectionMessageHandler(this),
                new MatchmakingMessageHandler(this),
                new BPMessageHandler(this),
                new BattleMessageHandler(this),
                new ErrorMessageHandler(this)
            };
            
            // 注册事件
            RegisterConnectionEvents();
        }

        private void Start()
        {
            // Running in Start means every object's Awake has finished before
            // ServerConfig.Instance is read. UpdateServerUrl is public, so it can be called again
            // later to read ServerConfig again.
            UpdateServerUrl();
        }
        
        /// <summary>
        /// 更新服务器 URL
        /// </summary>
        public void UpdateServerUrl()
        {
            string url = serverUrl;
            
            // 如果 ServerConfig 存在，使用其配置的地址
            if (ServerConfig.Instance != null)
            {
                url = ServerConfig.Instance.GetWebSocketUrl();
                Debug.Log($"[WebSocketManager] 使用 ServerConfig 配置的地址: {url}");
            }
            else
            {
                Debug.LogWarning($"[WebSocketManager] ServerConfig 不存在，使用默认地址: {url}");
            }
            
            // 更新连接管理器的 URL
            if (_connectionManager != null)
            {
                _connectionManager.ServerUrl = url;
            }
        }

        /// <summary>
        /// 注册连接事件
        /// </summary>
        private void RegisterConnectionEvents()
        {
            if (_connectionManager != null)
            {
                // Called once, from Awake. Calling it a second time would add each callback again,
                // and every event would then arrive twice.
                _connectionManager.OnWebSocketConnected += OnWebSocketConnectedHandler;
                _connectionManager.OnWebSocketDisconnected += OnWebSocketDisconnectedHandler;
                _connectionManager.OnWebSocketError += OnWebSocketErrorHandler;
                _connectionManager.OnMessageReceived += OnMessageReceivedHandler;
            }
        }

        /// <summary>
        /// 注销连接事件
        /// </summary>
        private void UnregisterConnectionEvents()
        {
            if (_connectionManager != null)
            {
                // Runs from both OnDestroy and Cleanup. Removing a delegate that is not subscribed
                // has no effect in C#, so calling it twice does no harm.
                _connectionManager.OnWebSocketConnected -= OnWebSocketConnectedHandler;
                _connectionManager.OnWebSocketDisconnected -= OnWebSocketDisconnectedHandler;
                _connectionManager.OnWebSocketError -= OnWebSocketErrorHandler;
                _connectionManager.OnMessageReceived -= OnMessageReceivedHandler;
            }
        }

        private void Update()
        {
            // 处理消息队列
            if (_connectionManager != null)
            {
                // Unity calls Update on the main thread once per frame, and it does not call
                // Update while this component is disabled or its GameObject is inactive. Queued
                // messages wait until the next Update call drains them here.
                _connectionManager.DispatchMessageQueue();
            }
        }

        private async void OnApplicationQuit()
        {
            if (_connectionManager != null)
            {
                // The connection manager's Cleanup runs only after the Disconnect task finishes,
                // and on the connection manager this class calls it only here, when the
                // application quits.
                await _connectionManager.Disconnect();
                _connectionManager.Cleanup();
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                // Only the registered instance unsubscribes. A duplicate destroyed in Awake never
                // subscribed, so it skips this block. The connection manager itself is left alive.
                UnregisterConnectionEvents();
                // 不在这里调用 Cleanup()，Cleanup() 只在应用程序退出时调用
                Instance = null;
            }
        }

        // ==================== 公共接口 ====================
        
        /// <summary>
        /// 连接到WebSocket服务器
        /// </summary>
        public async Task Connect(string token)
        {
            // Before Awake has run, the connection manager is null, and this returns a completed
            // task without connecting or reporting anything. Connect(string, string), Disconnect
            // and the other wrappers behave the same way.
            if (_connectionManager != null)
            {
                await _connectionManager.Connect(token);
            }
        }

        /// <summary>
        /// 连接到WebSocket服务器（带URL）
        /// </summary>
        public async Task Connect(string serverUrl, string token)
        {
            if (_connectionManager != null)
            {
                // The parameter hides the serverUrl field, so the URL given here goes straight to
                // the connection manager and the field is left unchanged.
                await _connectionManager.Connect(serverUrl, token);
            }
        }

        /// <summary>
        /// 断开WebSocket连接
        /// </summary>
        public async Task Disconnect()
        {
            if (_connectionManager != null)
            {
                await _connectionManager.Disconnect();
            }
        }

        /// <summary>
        /// 发送消息
        /// </summary>
        public async Task Send(object payload)
        {
            // Unlike the other wrappers, a missing connection manager is logged here rather than
            // ignored silently.
            if (_connectionManager == null)
            {
                Debug.LogWarning("WebSocketConnectionManager 未初始化");
                return;
            }

            try
            {
                // 使用 UnityEngine.JsonUtility 进行序列化
                string json = UnityEngine.JsonUtility.ToJson(payload);
                // JsonUtility.ToJson writes only serializable fields of the payload, so data held
                // in properties or dictionaries does not appear in the JSON.
                Debug.Log($"[WebSocket] 发送消息: {json}");
                await _connectionManager.SendText(json);
            }
            catch (Exception e)
            {
                Debug.LogError($"[WebSocket] 序列化消息异常: {e.Message}");
                // The try also covers SendText, so a send failure gets the same log line and is
                // rethrown to the caller. SendWebSocketReady catches it, and SafeJoinBattleRoom
                // logs it from the task.
                throw;
            }
        }


        /// <summary>
        /// 发送加入战斗房间消息
        /// 用于匹配成功后，进入战斗场景时请求加入战斗房间
        /// </summary>
        public async Task SendJoinBattle(string battleId)
        {
            // battleId is not checked here, and it is sent as given.
            var message = new JoinBattleMessage
            {
                data = new JoinBattleData
                {
                    battleId = battleId
                }
            };

            await Send(message);
        }

        /// <summary>
        /// 发送WebSocket就绪消息
        /// 告知服务器客户端已准备好接收消息
        /// </summary>
        public async Task SendWebSocketReady()
        {
            // Any failure is logged and absorbed here, so a caller awaiting this method never sees
            // an exception.
            try
            {
                Debug.Log($"[WebSocket] 发送websocket_ready消息");
                
                // The timestamp is UTC Unix time in milliseconds. For example, a moment 1.5
                // seconds after the epoch gives 1500.
                var message = new WebSocketReadyMessage
                {
                    timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                
                await Send(message);
                Debug.Log($"[WebSocket] websocket_ready消息已发送");
            }
            catch (Exception e)
            {
                Debug.LogError($"[WebSocket] 发送websocket_ready消息异常: {e.Message}");
            }
        }
        
        /// <summary>
        /// 提交BP动作
        /// </summary>
        public async Task SendBPAction(string battleId, string team, string action, string characterId)
        {
            var message = new BPActionSendMessage
            {
                data = new BPActionSendData
                {
                    battleId = battleId,
                    team = team,
                    action = action,
                    characterId = characterId
                }
            };

            await Send(message);
        }

        /// <summary>
        /// 提交角色排序
        /// </summary>
        public async Task SubmitCharacterOrder(string battleId, string team, string[] characterOrder)
        {
            var message = new SubmitCharacterOrderMessage
            {
                data = new SubmitCharacterOrderData
                {
                    battleId = battleId,
                    team = team,
                    characterOrder = characterOrder
                }
            };

            await Send(message);
        }

        /// <summary>
        /// 加入匹配队列
        /// </summary>
        public async Task JoinMatchmaking(string queueId)
        {
            var message = new JoinMatchmakingMessage
            {
                data = new JoinMatchmakingData { queueId = queueId }
            };

            await Send(message);
        }

        /// <summary>
        /// 离开匹配队列
        /// </summary>
        public async Task LeaveMatchmaking(string queueId)
        {
            var message = new LeaveMatchmakingMessage
            {
                data = new LeaveMatchmakingData { queueId = queueId }
            };

            await Send(message);
        }

        // ==================== 发送方法 ====================

        /// <summary>
        /// 发送角色排序数据
        /// </summary>
        public async Task SendSorting(SortingData sortingData)
        {
            if (sortingData == null)
            {
                UnityEngine.Debug.LogError("[WebSocketManager] SendSorting: sortingData为null");
                return;
            }

            string battleId = CurrentBattleId;
            // Falls back to "left" both when BPManager has no instance and when its MyTeam is
            // null.
            string team = BPManager.Instance?.MyTeam ?? "left";

            // Builds the same message as SubmitCharacterOrder. Only the source of battleId and
            // team is different.
            var message = new SubmitCharacterOrderMessage
            {
                data = new SubmitCharacterOrderData
                {
                    battleId = battleId,
                    team = team,
                    characterOrder = sortingData.characterOrder
                }
            };

            await Send(message);
        }

        /// <summary>
        /// 发送战斗就绪信号
        /// </summary>
        public async Task SendReadyForBattle(ReadyForBattleData readyData)
        {
            // A null readyData is logged and nothing is sent. From a non-null one, only battleId
            // and team are copied into the outgoing data.
            if (readyData == null)
            {
                UnityEngine.Debug.LogError("[WebSocketManager] SendReadyForBattle: readyData为null");
                return;
            }

            var message = new ReadyForBattleMessage
            {
                data = new SocketReadyForBattleData
                {
                    battleId = readyData.battleId,
                    team = readyData.team
                }
            };

            await Send(message);
        }

        /// <summary>
        /// 发送加入战斗房间消息（异步版本，用于协程）
        /// </summary>
        public async Task JoinBattleRoom(string battleId)
        {
            await SendJoinBattle(battleId);
        }

        /// <summary>
        /// 安全加入战斗房间（带异常处理的协程版本）
        /// </summary>
        public IEnumerator SafeJoinBattleRoom(string battleId)
        {
            // The send starts right away, before the first yield. The coroutine then checks
            // IsCompleted once per frame.
            var task = JoinBattleRoom(battleId);

            // 等待任务完成
            yield return new WaitUntil(() => task.IsCompleted);

            // 检查异常
            if (task.Exception != null)
            {
                // A faulted task is only logged, and the coroutine ends normally either way. A
                // cancelled task has no Exception, so nothing is logged for it.
                UnityEngine.Debug.LogError($"加入战斗房间失败: {task.Exception.Message}");
            }
        }

        // 发送获取角色详情请求
        public async Task SendRequestCharacterDetails(string battleId, string characterId)
        {
            // Both ids are required. If either is null or empty, the error is logged and nothing
            // is sent.
            if (string.IsNullOrEmpty(battleId) || string.IsNullOrEmpty(characterId))
            {
                UnityEngine.Debug.LogError("[WebSocketManager] SendRequestCharacterDetails: battleId或characterId为空");
                return;
            }

            var message = new RequestCharacterDetailsMessage
            {
                data = new RequestCharacterDetailsData
                {
                    battleId = battleId,
                    characterId = characterId
                }
            };

            await Send(message);
            // Logged only after Send completes. If Send throws, this log is skipped and the
            // exception reaches the caller.
            UnityEngine.Debug.Log($"[WebSocketManager] 发送请求角色详细信息: battleId={battleId}, characterId={characterId}");
        }

        // 发送获取角色标记信息请求
        public async Task SendRequestCharacterMarkers(string battleId, string characterId)
        {
            // Same checks and the same order of steps as SendRequestCharacterDetails, with a
            // different message type.
            if (string.IsNullOrEmpty(battleId) || string.IsNullOrEmpty(characterId))
            {
                UnityEngine.Debug.LogError("[WebSocketManager] SendRequestCharacterMarkers: battleId或characterId为空");
                return;
            }

            var message = new RequestCharacterMarkersMessage
            {
                data = new RequestCharacterMarkersData
                {
                    battleId = battleId,
                    characterId = characterId
                }
            };

            await Send(message);
            UnityEngine.Debug.Log($"[WebSocketManager] 发送请求角色标记信息: battleId={battleId}, characterId={characterId}");
        }

        // ==================== 私有回调方法 ====================

        private void OnWebSocketConnectedHandler()
        {
            Debug.Log("✅ WebSocket 已连接");
            // Each connection callback logs the event and passes it on to this class's
            // subscribers. With no subscribers, ?.Invoke does nothing.
            OnWebSocketConnected?.Invoke();
        }

        private void OnWebSocketDisconnectedHandler()
        {
            Debug.LogWarning("⚠ WebSocket 断开连接");
            OnWebSocketDisconnected?.Invoke();
        }

        private void OnWebSocketErrorHandler(string error)
        {
            Debug.LogError($"❌ WebSocket 错误: {error}");
            OnWebSocketError?.Invoke(error);
        }

        /// <summary>
        /// 处理接收到的WebSocket消息
        /// </summary>
        private void OnMessageReceivedHandler(string json)
        {
            // An exception from any handler, or from a subscriber that a handler triggers, ends
            // the loop at once and skips the remaining handlers. It is then reported through
            // OnWebSocketError and OnDetailedError and does not propagate into
            // DispatchMessageQueue.
            try
            {
                Debug.Log($"[WebSocketManager] 收到原始消息: {json}");
                
                // 尝试每个处理器
                foreach (var handler in _messageHandlers)
                {
                    Debug.Log($"[WebSocketManager] 尝试使用 {handler.GetType().Name} 处理消息");
                    // HandleMessage returns true to claim the message. The first claim ends the
                    // search, so when several handlers could match, the list order set in Awake
                    // decides which one gets the message.
                    if (handler.HandleMessage(json))
                    {
                        Debug.Log($"[WebSocketManager] 消息已处理");
                        return; // 已处理，停止检查其他处理器
                    }
                }
                
                // Reached when no handler returns true. The message is logged and then dropped.
                Debug.LogWarning($"[WebSocketManager] 未找到消息处理器: {json}");
            }
            catch (Exception ex)
            {
                string error = $"处理消息异常: {ex.Message}";
                Debug.LogError($"[WebSocketManager] {error}");
                Debug.LogError($"[WebSocketManager] 异常堆栈: {ex.StackTrace}");
                OnWebSocketError?.Invoke(error);
                OnDetailedError?.Invoke("MESSAGE_HANDLER_ERROR", error);
            }
        }

        // ==================== 事件触发方法（供消息处理器调用）====================

        public void TriggerMatchFound(MatchFoundData data)
        {
            // Message handlers receive this manager in their constructors and call these Trigger
            // methods. Each one only forwards to its event, so when a handler calls it from
            // HandleMessage, the subscribers run inside that call.
            OnMatchFound?.Invoke(data);
        }

        public void TriggerMatchmakingJoined()
        {
            OnMatchmakingJoined?.Invoke();
        }

        public void TriggerMatchmakingLeft()
        {
            OnMatchmakingLeft?.Invoke();
        }

        public void TriggerBattleRoomJoined(string battleId)
        {
            OnBattleRoomJoined?.Invoke(battleId);
        }

        public void TriggerBattleRoomLeft(string battleId)
        {
            OnBattleRoomLeft?.Invoke(battleId);
        }

        public void TriggerWebSocketError(string error)
        {
            // Raises the same event as transport errors, so subscribers cannot tell whether an
            // error came from a handler or from the connection.
            OnWebSocketError?.Invoke(error);
        }

        public void TriggerDetailedError(string errorType, string errorMessage)
        {
            OnDetailedError?.Invoke(errorType, errorMessage);
        }

        // ==================== 事件触发方法 ====================

        /// <summary>
        /// 触发排序完成事件
        /// </summary>
        public void TriggerSortingCompleted(SortingCompletedData data)
        {
            OnSortingCompleted?.Invoke(data);
        }

        /// <summary>
        /// 触发战斗开始事件
        /// </summary>
        public void TriggerBattleStarted(BattleStartedData data)
        {
            OnBattleStarted?.Invoke(data);
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        public void Cleanup()
        {
            // Unsubscribes from the connection manager, cleans it up and drops every outside
            // subscriber. It neither disconnects, nulls the connection manager nor clears
            // Instance. OnApplicationQuit cleans up the connection manager without going through
            // this method.
            UnregisterConnectionEvents();

            if (_connectionManager != null)
            {
                _connectionManager.Cleanup();
            }

            // 清除事件订阅
            OnWebSocketConnected = null;
            OnWebSocketDisconnected = null;
            OnWebSocketError = null;
            OnMatchFound = null;
            OnMatchmakingJoined = null;
            OnMatchmakingLeft = null;
            OnBattleRoomJoined = null;
            OnBattleRoomLeft = null;
            OnDetailedError = null;
            OnSortingCompleted = null;
            OnBattleStarted = null;
        }
    }
}
