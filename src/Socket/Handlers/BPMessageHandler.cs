/*
 * Routes pick/ban, sorting and prepare phase WebSocket messages by their type field and converts
 * each payload into the data models used by BPManager or by WebSocketManager's sorting-completed
 * event. HandleMessage reads only the type, then passes the raw JSON to a per-type method that
 * parses it again into its own message class. Most of those methods replace missing arrays with
 * empty ones and fill default values before forwarding. Each catches its own exceptions, so a
 * recognised type is reported as handled even when its payload fails to convert.
 */
using System;
using UnityEngine;
using Summon3D.Core;
using Summon3D.Core.DataModels;
using Summon3D.Battle;
using Summon3D.Socket.Messages;

namespace Summon3D.Socket.Handlers
{
    /// <summary>
    /// BP消息处理器
    /// </summary>
    public class BPMessageHandler : WebSocketMessageHandler
    {
        /// <summary>
        /// Used only to raise sorting-completed events; pick/ban state goes to the BPManager
        /// singleton instead.
        /// </summary>
        private WebSocketManager _manager;

        public BPMessageHandler(WebSocketManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Returns true for the eleven listed types and false for any other type or when the type
        /// cannot be read, signalling that the message was not consumed here.
        /// </summary>
        public override bool HandleMessage(string json)
        {
            try
            {
                // Only the type is needed at this point; each handler parses the full JSON into
                // its own class.
                GenericMessage message = JsonUtility.FromJson<GenericMessage>(json);

                switch (message.type)
                {
                    case "bp_state":
                        HandleBPState(json);
                        return true;

                    case "bp_state_updated":
                        HandleBPStateUpdated(json);
                        return true;

                    case "action_turn":
                        HandleBPActionTurn(json);
                        return true;

                    case "bp_selection":
                        HandleBPSelection(json);
                        return true;

                    case "bp_action_error":
                        HandleBPActionError(json);
                        return true;

                    case "bp_completed":
                        HandleBPCompleted(json);
                        return true;

                    case "sorting_started":
                        HandleSortingStarted(json);
                        return true;

                    case "character_order_submitted":
                        HandleCharacterOrderSubmitted(json);
                        return true;

                    case "prepare_state":
                        HandlePrepareState(json);
                        return true;

                    case "prepare_completed":
                        HandlePrepareCompleted(json);
                        return true;

                    case "sorting_completed":
                        HandleSortingCompleted(json);
                        return true;

                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 处理消息异常: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// bp_state carries its payload under a data field; it is converted to BPStateData and
        /// passed to BPManager.HandleBPStateUpdate, or dropped without a log when BPManager has no
        /// instance.
        /// </summary>
        private void HandleBPState(string json)
        {
            try
            {
                BPStateMessage msg = JsonUtility.FromJson<BPStateMessage>(json);
                if (BPManager.Instance != null)
                {
                    // 转换BPStateData（需要处理pickedCharacters可能为null的情况）
                    PickedCharacters pickedCharacters;
                    // Both sides end up as arrays, never null, e.g. a payload with left ["a"] and
                    // no right becomes left ["a"], right [].
                    if (msg.data.pickedCharacters != null)
                    {
                        pickedCharacters = new PickedCharacters
                        {
                            left = msg.data.pickedCharacters.left ?? new string[0],
                            right = msg.data.pickedCharacters.right ?? new string[0]
                        };
                    }
                    else
                    {
                        pickedCharacters = new PickedCharacters
                        {
                            left = new string[0],
                            right = new string[0]
                        };
                    }
                    
                    // allCharacters and availableCharacters are both filled from
                    // availableCharacters; when the server omits banOrder or pickOrder, the same
                    // fixed six-step left/right sequence is used for each.
                    BPStateData bpState = new BPStateData
                    {
                        allCharacters = msg.data.availableCharacters ?? new string[0],
                        banOrder = msg.data.banOrder ?? new string[] { "left", "right", "right", "left", "left", "right" },
                        pickOrder = msg.data.pickOrder ?? new string[] { "left", "right", "right", "left", "left", "right" },
                        availableCharacters = msg.data.availableCharacters ?? new string[0],
                        bannedCharacters = msg.data.bannedCharacters ?? new string[0],
                        pickedCharacters = pickedCharacters,
                        currentStep = msg.data.currentStep > 0 ? msg.data.currentStep : 1  // 确保默认为1
                    };

                    // A currentStep of 0 or below is replaced by 1, e.g. 0 gives 1 while 3 stays
                    // 3, so the logged step is at least 1.
                    Debug.Log($"[BPMessageHandler] HandleBPState - currentStep: {bpState.currentStep}");
                    BPManager.Instance.HandleBPStateUpdate(bpState);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 解析BP状态消息异常: {e.Message}");
            }
        }

        /// <summary>
        /// bp_state_updated has its fields at the top level, so it uses its own message class but
        /// the same normalisation as HandleBPState; currentStep is not set here and keeps
        /// BPStateData's default.
        /// </summary>
        private void HandleBPStateUpdated(string json)
        {
            try
            {
                // ⭐ bp_state_updated是扁平结构，没有data字段
                BPStateUpdatedMessage msg = JsonUtility.FromJson<BPStateUpdatedMessage>(json);
                if (BPManager.Instance != null)
                {
                    // 转换BPStateData（需要处理pickedCharacters可能为null的情况）
                    PickedCharacters pickedCharacters;
                    if (msg.pickedCharacters != null)
                    {
                        pickedCharacters = new PickedCharacters
                        {
                            left = msg.pickedCharacters.left ?? new string[0],
                            right = msg.pickedCharacters.right ?? new string[0]
                        };
                    }
                    else
                    {
                        pickedCharacters = new PickedCharacters
                        {
                            left = new string[0],
                            right = new string[0]
                        };
                    }
                    
                    BPStateData bpState = new BPStateData
                    {
                        allCharacters = msg.availableCharacters ?? new string[0],
                        banOrder = msg.banOrder ?? new string[] { "left", "right", "right", "left", "left", "right" },
                        pickOrder = msg.pickOrder ?? new string[] { "left", "right", "right", "left", "left", "right" },
                        availableCharacters = msg.availableCharacters ?? new string[0],
                        bannedCharacters = msg.bannedCharacters ?? new string[0],
                        pickedCharacters = pickedCharacters
                    };

                    BPManager.Instance.HandleBPStateUpdate(bpState);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 解析BP状态更新消息异常: {e.Message}");
            }
        }

        private void HandleBPActionTurn(string json)
        {
            try
            {
                // Only message gets a default text; battleId, team, action and step are copied
                // unchanged.
                ActionTurnMessage msg = JsonUtility.FromJson<ActionTurnMessage>(json);
                if (BPManager.Instance != null)
                {
                    // 转换ActionTurnData
                    ActionTurnData actionTurn = new ActionTurnData
                    {
                        battleId = msg.data.battleId,
                        currentTeam = msg.data.currentTeam,
                        action = msg.data.action,
                        currentStep = msg.data.currentStep,
                        message = msg.data.message ?? "等待行动"
                    };

                    BPManager.Instance.HandleActionTurn(actionTurn);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 解析BP行动回合消息异常: {e.Message}");
            }
        }

        /// <summary>
        /// Logs the raw and parsed payload at each stage and forwards to BPManager only when both
        /// the instance and data exist; otherwise the warning records which of the two was missing.
        /// </summary>
        private void HandleBPSelection(string json)
        {
            try
            {
                // 直接打印原始JSON，确认收到了
                Debug.Log($"[BPMessageHandler] HandleBPSelection - 原始JSON: {json}");
                
                BPSelectionMessage msg = JsonUtility.FromJson<BPSelectionMessage>(json);
                Debug.Log($"[BPMessageHandler] HandleBPSelection - 解析后: type={msg?.type}, data={msg?.data != null}");
                if (msg?.data != null)
                {
                    Debug.Log($"[BPMessageHandler] HandleBPSelection - data字段: battleId={msg.data.battleId}, team={msg.data.team}, action={msg.data.action}, characterId={msg.data.characterId}");
                }
                
                if (BPManager.Instance != null && msg.data != null)
                {
                    // 转换BPSelectionData
                    BPSelectionData selection = new BPSelectionData
                    {
                        battleId = msg.data.battleId,
                        team = msg.data.team,
                        action = msg.data.action,
                        characterId = msg.data.characterId,
                        message = msg.data.message
                    };

                    Debug.Log($"[BPMessageHandler] HandleBPSelection - 转发给BPManager: team={selection.team}, action={selection.action}");
                    BPManager.Instance.HandleBPSelection(selection);
                }
                else
                {
                    Debug.LogWarning($"[BPMessageHandler] HandleBPSelection - 未转发: Instance={BPManager.Instance != null}, data={msg?.data != null}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 解析BP选择结果消息异常: {e.Message}");
            }
        }

        private void HandleBPActionError(string json)
        {
            try
            {
                BPActionErrorMessage msg = JsonUtility.FromJson<BPActionErrorMessage>(json);
                // Only the error text is forwarded; the rest of the payload is discarded.
                if (BPManager.Instance != null && msg.data != null)
                {
                    BPManager.Instance.HandleBPActionError(msg.data.error);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 解析BP行动错误消息异常: {e.Message}");
            }
        }

        /// <summary>
        /// Builds BPCompletedData for BPManager and chooses where the picked characters come from,
        /// since the completion payload can lack them.
        /// </summary>
        private void HandleBPCompleted(string json)
        {
            try
            {
                BPCompletedMessage msg = JsonUtility.FromJson<BPCompletedMessage>(json);
                if (BPManager.Instance != null && msg.data != null)
                {
                    // ⭐ 获取本地保存的完整 BP 状态（包含已选角色）
                    var localBPState = BPManager.Instance.GetBPState();
                    
                    // ⭐ 重点：使用本地 BP 状态的 pickedCharacters，因为 BP 完成消息可能不包含它
                    PickedCharacters pickedChars;
                    // Message picks win when at least one side is non-empty: left ["a"] with right
                    // missing gives left ["a"], right []. Two empty or missing sides fall through
                    // to the local state, and with no local picks both sides become empty arrays.
                    if (msg.data.pickedCharacters != null && 
                        (msg.data.pickedCharacters.left?.Length > 0 || msg.data.pickedCharacters.right?.Length > 0))
                    {
                        // 如果消息中有数据且不为空，使用消息中的数据
                        pickedChars = new PickedCharacters
                        {
                            left = msg.data.pickedCharacters.left ?? new string[0],
                            right = msg.data.pickedCharacters.right ?? new string[0]
                        };
                    }
                    else if (localBPState?.pickedCharacters != null)
                    {
                        // 如果消息中没有数据，使用本地保存的 BP 状态
                        pickedChars = localBPState.pickedCharacters;
                    }
                    else
                    {
                        // 最后的回退
                        pickedChars = new PickedCharacters { left = new string[0], right = new string[0] };
                    }
                    
                    // 转换BPCompletedData
                    BPCompletedData bpCompleted = new BPCompletedData
                    {
                        battleId = msg.data.battleId,
                        bannedCharacters = msg.data.bannedCharacters ?? new string[0],
                        pickedCharacters = pickedChars
                    };

                    BPManager.Instance.HandleBPCompleted(bpCompleted);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 解析BP完成消息异常: {e.Message}");
            }
        }

        private void HandleSortingStarted(string json)
        {
            try
            {
                // Forwarded only when data exists; just battleId and message are kept.
                SortingStartedMessage msg = JsonUtility.FromJson<SortingStartedMessage>(json);
                if (BPManager.Instance != null && msg.data != null)
                {
                    // 转换SortingStartedData
                    SortingStartedData sortingStarted = new SortingStartedData
                    {
                        battleId = msg.data.battleId,
                        message = msg.data.message
                    };

                    BPManager.Instance.HandleSortingStarted(sortingStarted);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 解析排序阶段开始消息异常: {e.Message}");
            }
        }

        /// <summary>
        /// 处理角色排序已提交消息（确认响应）
        /// 服务端用此消息确认收到客户端的角色排序提交
        /// </summary>
        private void HandleCharacterOrderSubmitted(string json)
        {
            // Only logged; the JSON is not parsed, yet HandleMessage still reports the type as
            // handled.
            Debug.Log($"[BPMessageHandler] 处理 character_order_submitted - 角色排序已提交");
        }

        /// <summary>
        /// 处理准备状态更新消息
        /// 服务端在两边都提交后发送此消息，通知双方显示准备状态
        /// </summary>
        private void HandlePrepareState(string json)
        {
            // Also log-only; no state changes on this message.
            Debug.Log($"[BPMessageHandler] 处理 prepare_state - 准备状态更新");
        }

        /// <summary>
        /// 处理双方准备完成消息
        /// 服务端检查排序和连消分配都完成后发送此消息
        /// </summary>
        private void HandlePrepareCompleted(string json)
        {
            try
            {
                // prepare_completed has battleId at the top level; it becomes SortingCompletedData
                // with a fixed message and no left or right order, and goes out through the same
                // TriggerSortingCompleted as sorting_completed, bypassing BPManager.
                PrepareCompletedMessage msg = JsonUtility.FromJson<PrepareCompletedMessage>(json);
                
                // 转换为SortingCompletedData，复用现有的处理流程
                SortingCompletedData data = new SortingCompletedData
                {
                    battleId = msg.battleId,
                    message = "双方排序完成"
                };
                
                // 通过WebSocketManager触发事件
                _manager.TriggerSortingCompleted(data);
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 解析准备完成消息异常: {e.Message}");
            }
        }

        private void HandleSortingCompleted(string json)
        {
            try
            {
                Debug.Log($"[BPMessageHandler] HandleSortingCompleted - 原始JSON: {json}");
                SortingCompletedMessage msg = JsonUtility.FromJson<SortingCompletedMessage>(json);
                
                // ⭐ 诊断：检查解析后的数据
                if (msg.data != null)
                {
                    // sorting_completed nests its payload under data and, unlike
                    // prepare_completed, carries both side orders; leftOrder and rightOrder are
                    // passed on as parsed, so they may be null, and the log shows 0 for a missing
                    // array.
                    Debug.Log($"[BPMessageHandler] HandleSortingCompleted - 解析成功: battleId={msg.data.battleId}, leftOrder长度={msg.data.leftOrder?.Length ?? 0}, rightOrder长度={msg.data.rightOrder?.Length ?? 0}");
                    
                    // 转换SortingCompletedData
                    SortingCompletedData sortingCompleted = new SortingCompletedData
                    {
                        battleId = msg.data.battleId,
                        message = msg.data.message,
                        leftOrder = msg.data.leftOrder,
                        rightOrder = msg.data.rightOrder
                    };

                    // 通过WebSocketManager触发事件
                    _manager.TriggerSortingCompleted(sortingCompleted);
                }
                else
                {
                    // Without data no event is raised, though the type still counts as handled.
                    Debug.LogWarning($"[BPMessageHandler] HandleSortingCompleted - data为null");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BPMessageHandler] 解析排序完成消息异常: {e.Message}");
            }
        }
    }
}
