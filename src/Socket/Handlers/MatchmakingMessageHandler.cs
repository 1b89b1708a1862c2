/*
 * Dispatches matchmaking messages by their parsed type, calling back into the WebSocketManager
 * given at construction. A 'match_found' message takes the main path: the battle id is extracted
 * and stored on the manager, the payload is mapped to MatchFoundData, the initial ban/pick state
 * goes to BPManager, listeners get TriggerMatchFound, and half a second later a battle-room join
 * starts. Joined and left raise manager events, left also clearing the queue id; cancelled is only
 * logged.
 */
using System;
using Summon3D.Socket.Messages;
using UnityEngine;
using Summon3D.Socket.Handlers;
using Summon3D.Core.DataModels;
using Summon3D.Battle;
using Summon3D.Core;
using Summon3D.Utils;
using System.Collections;
using System.Linq;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 匹配消息处理器
/// </summary>
    public class MatchmakingMessageHandler : WebSocketMessageHandler
    {
        private WebSocketManager _manager;
        
        public MatchmakingMessageHandler(WebSocketManager manager)
        {
            _manager = manager;
        }
        
        public override bool HandleMessage(string json)
        {
            try
            {
                Debug.Log($"[MatchmakingMessageHandler] 收到消息: {json}");
            var baseMsg = JsonUtility.FromJson<GenericMessage>(json);

            if (baseMsg == null)
            {
                Debug.LogError($"[MatchmakingMessageHandler] 无法解析消息，baseMsg 为 null");
                return false;
            }

            Debug.Log($"[MatchmakingMessageHandler] 消息类型: {baseMsg.type}");

            // These type names use underscores ('matchmaking_joined', 'matchmaking_left', ...),
            // not the colon form the factory registers; only 'match_found' is known to both.
            switch (baseMsg.type)
            {
                case "matchmaking_joined":
                    HandleMatchmakingJoined(json);
                    return true;
                case "match_found":
                    Debug.Log($"[MatchmakingMessageHandler] 处理 match_found 消息");
                    HandleMatchmakingFound(json);
                    return true;
                case "matchmaking_cancelled":
                    HandleMatchmakingCancelled(json);
                    return true;
                case "matchmaking_left":
                    HandleMatchmakingLeft(json);
                    return true;
                default:
                    return false;
            }
            }
            catch (System.Exception e)
            {
                // Exceptions escaping a dispatch, such as from the joined or left events, are
                // logged with their stack and reported as unhandled.
                Debug.LogError($"[MatchmakingMessageHandler] 处理消息异常: {e.Message}");
                Debug.LogError($"[MatchmakingMessageHandler] 异常堆栈: {e.StackTrace}");
                return false;
            }
        }
        
        private void HandleMatchmakingJoined(string json)
        {
            Debug.Log($"🎯 已加入匹配");
            _manager.TriggerMatchmakingJoined();
        }
        
        private void HandleMatchmakingFound(string json)
        {
            try
            {
                // The id is read first at the top level, then as data.battleId, so flat and nested
                // payloads both work; if both are missing or empty, an error is logged and the
                // method stops before any state or event changes.
                Debug.Log($"[MatchmakingMessageHandler] 开始解析 match_found 消息，原始JSON: {json}");

                // 首先直接从JSON中提取battleId
                string battleId = JsonParser.GetString(json, "battleId");
                if (string.IsNullOrEmpty(battleId))
                {
                    // 如果直接提取失败，尝试从嵌套结构中提取
                    battleId = JsonParser.GetNestedString(json, "data", "battleId");
                }

                if (string.IsNullOrEmpty(battleId))
                {
                    Debug.LogError($"[MatchmakingMessageHandler] 无法从JSON中提取battleId");
                    return;
                }

                Debug.Log($"[MatchmakingMessageHandler] 提取到 battleId: {battleId}");
                // Stored before the full parse, so the id stays on the manager even if a later
                // step fails or throws.
                _manager.CurrentBattleId = battleId;

                // 尝试完整解析数据
                var foundMsg = JsonUtility.FromJson<MatchFoundMessage>(json);

                // A second, typed parse with JsonUtility; when data is absent, the match still
                // counts as found, with only the battle id filled in.
                MatchFoundData matchFoundData;
                if (foundMsg?.data != null)
                {
                    Debug.Log($"[MatchmakingMessageHandler] 完整解析成功，battleId: {foundMsg.data.battleId}");
                    var socketData = foundMsg.data;
                    // Each user becomes a PlayerData whose role is the first preferred role, e.g.
                    // ["a","b"] gives "a", while a null or empty array gives ""; null users give
                    // an empty array, opponent level is always 0, and BP state is extracted only
                    // on this path.
                    matchFoundData = new MatchFoundData
                    {
                        battleId = socketData.battleId,
                        team = new TeamData
                        {
                            teamId = socketData.team,
                            players = socketData.users?.Select(u => new PlayerData
                            {
                                userId = u.userId,
                                username = u.username,
                                role = (u.preferredRoles?.Length > 0) ? u.preferredRoles[0] : ""
                            }).ToArray() ?? new PlayerData[0]
                        },
                        opponent = socketData.opponent != null ? new OpponentData
                        {
                            userId = socketData.opponent.userId,
                            username = socketData.opponent.username,
                            level = 0
                        } : null
                    };

                    // 从match_found消息中提取BP初始状态（包含完整的角色列表）
                    ExtractBPInitialState(foundMsg);
                }
                else
                {
                    Debug.Log($"[MatchmakingMessageHandler] 完整解析失败，使用简化数据");
                    // 完整解析失败，使用简化数据
                    matchFoundData = new MatchFoundData
                    {
                        battleId = battleId
                    };
                }

                Debug.Log($"🎮 匹配成功，战斗ID: {_manager.CurrentBattleId}");
                // Listeners receive the data before the join coroutine starts; the id passed to
                // the coroutine is read back from the manager.
                _manager.TriggerMatchFound(matchFoundData);

                // 使用独立的传送到战斗房间协程，传递battleId参数
                _manager.StartCoroutine(JoinBattleRoomAfterMatchFound(_manager.CurrentBattleId));
            }
            catch (Exception e)
            {
                // Parse failures are logged with the raw message and reported through both the
                // plain error event and the coded 'MATCH_PARSING_ERROR' event.
                var errorMessage = $"解析匹配数据异常: {e.Message}";
                Debug.LogError($"[MatchmakingMessageHandler] {errorMessage}");
                Debug.LogError($"[MatchmakingMessageHandler] 原始消息: {json}");
                Debug.LogError($"[MatchmakingMessageHandler] 异常堆栈: {e.StackTrace}");
                _manager.TriggerWebSocketError(errorMessage);
                _manager.TriggerDetailedError("MATCH_PARSING_ERROR", errorMessage);
            }
        }

        /// <summary>
        /// Converts the typed room and game state into BPStateData for BPManager. It requires data,
        /// room and gameState, and otherwise logs and returns; its own exceptions are logged and
        /// swallowed, so the match-found flow continues.
        /// </summary>
        private void ExtractBPInitialState(MatchFoundMessage matchFoundMessage)
        {
            try
            {
                if (matchFoundMessage == null || matchFoundMessage.data == null || matchFoundMessage.data.room == null || matchFoundMessage.data.room.gameState == null)
                {
                    Debug.LogError("[MatchmakingMessageHandler] 匹配消息数据不完整");
                    return;
                }

                var roomData = matchFoundMessage.data.room;
                var gameState = roomData.gameState;

                Debug.Log($"[MatchmakingMessageHandler] 从match_found消息中提取BP初始状态");
                Debug.Log($"[MatchmakingMessageHandler] 战斗ID: {roomData.battleId}");
                // A missing pickedCharacters object, or a missing side within it, becomes an empty
                // array, so BPStateData never holds a null side.
                Debug.Log($"[MatchmakingMessageHandler] 可用角色数量: {roomData.availableCharacters?.Length ?? 0}");

                // 转换为BP状态数据格式
                var pickedChars = gameState.pickedCharacters == null ? new PickedCharacters
                {
                    left = new string[0],
                    right = new string[0]
                } : new PickedCharacters
                {
                    left = gameState.pickedCharacters.left ?? new string[0],
                    right = gameState.pickedCharacters.right ?? new string[0]
                };

                // The room's availableCharacters fills both allCharacters and availableCharacters;
                // missing ban or pick orders default to six turns: left, right, right, left, left,
                // right.
                var bpStateData = new BPStateData
                {
                    allCharacters = roomData.availableCharacters ?? new string[0],
                    banOrder = gameState.banOrder ?? new string[] { "left", "right", "right", "left", "left", "right" },
                    pickOrder = gameState.pickOrder ?? new string[] { "left", "right", "right", "left", "left", "right" },
                    availableCharacters = roomData.availableCharacters ?? new string[0],
                    bannedCharacters = gameState.bannedCharacters ?? new string[0],
                    pickedCharacters = pickedChars
                };

                // 直接触发BP状态更新事件
                if (BPManager.Instance != null)
                {
                    // Without a BPManager instance, the built state is dropped without a log.
                    BPManager.Instance.HandleBPStateUpdate(bpStateData);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[MatchmakingMessageHandler] 提取BP初始状态异常: {e.Message}");
            }
        }

        /// <summary>
        /// Waits 0.5 seconds, then starts SafeJoinBattleRoom as a separate coroutine on the manager
        /// rather than yielding it, so this coroutine ends at once.
        /// </summary>
        private IEnumerator JoinBattleRoomAfterMatchFound(string battleId)
        {

            // 等待0.5秒确保角色预加载已经开始
            yield return new WaitForSeconds(0.5f);
            _manager.StartCoroutine(_manager.SafeJoinBattleRoom(battleId));
        }
        
        /// <summary>
        /// Only logs; the queue id and the manager's events are left untouched.
        /// </summary>
        private void HandleMatchmakingCancelled(string json)
        {
            Debug.Log($"🚫 匹配已取消");
        }
        
        private void HandleMatchmakingLeft(string json)
        {
            // The queue id is cleared before the left event fires, so listeners already see it as
            // null.
            _manager.CurrentQueueId = null;
            _manager.TriggerMatchmakingLeft();
            Debug.Log($"🚫 已离开匹配队列");
        }
    }
}
