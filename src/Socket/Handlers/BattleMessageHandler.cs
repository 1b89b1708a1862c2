/*
 * Routes in-battle WebSocket messages by type and, for nearly all of them, hands the unchanged
 * JSON string to BattleManager.ProcessServerMessage, which does the actual parsing. Most per-type
 * methods only add a log line before forwarding. Forwarding is skipped silently when no
 * BattleManager instance exists, except for battle_state, which logs an error. Room join and leave
 * messages instead raise WebSocketManager events using its current battle id, and battle_started
 * both forwards the JSON and raises a started event.
 */
using System;
using UnityEngine;
using Summon3D.Core;
using Summon3D.Core.DataModels;
using Summon3D.Socket.Messages;

namespace Summon3D.Socket.Handlers
{
    /// <summary>
    /// 战斗消息处理器（转发到BattleManager处理）
    /// </summary>
    public class BattleMessageHandler : WebSocketMessageHandler
    {
        /// <summary>
        /// Supplies CurrentBattleId and the room and battle-started events; the battle logic itself
        /// is reached through BattleManager.
        /// </summary>
        private WebSocketManager _manager;

        public BattleMessageHandler(WebSocketManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Returns true for every listed type even when BattleManager is absent; an exception
        /// thrown by ProcessServerMessage is caught below, so such a message returns false despite
        /// its known type.
        /// </summary>
        public override bool HandleMessage(string json)
        {
            try
            {
                // Only the type is read here; the full JSON travels on unchanged.
                GenericMessage message = JsonUtility.FromJson<GenericMessage>(json);

                switch (message.type)
                {
                    case "battle_start":
                        HandleBattleStart(json);
                        return true;

                    case "battle_update":
                        HandleBattleUpdate(json);
                        return true;

                    case "battle_end":
                        HandleBattleEnd(json);
                        return true;

                    case "battle_joined":
                        HandleBattleJoined(json);
                        return true;

                    case "battle_left":
                        HandleBattleLeft(json);
                        return true;

                    case "battle_state":
                        HandleBattleState(json);
                        return true;

                    case "battle_started":
                        HandleBattleStarted(json);
                        return true;

                    case "join_battle_confirmed":
                        HandleJoinBattleConfirmed(json);
                        return true;

                    case "action_bar_updated":
                        HandleActionBarUpdated(json);
                        return true;

                    case "turn_start":
                        HandleTurnStart(json);
                        return true;

                    case "turn_end":
                        HandleTurnEnd(json);
                        return true;

                    case "action_executed":
                        HandleActionExecuted(json);
                        return true;

                    case "waiting_for_selection":
                        HandleWaitingForSelection(json);
                        return true;

                    case "select_action_character":
                        HandleSelectActionCharacter(json);
                        return true;

                    case "character_details":
                        HandleCharacterDetails(json);
                        return true;

                    case "character_markers":
                        HandleCharacterMarkers(json);
                        return true;

                    // These five types have no wrapper method and go straight to BattleManager
                    // without a log line.
                    case "action_error":
                    case "action_character_selected":
                    case "valid_positions":
                    case "attack_info":
                    case "attack_animation_finished":
                        if (BattleManager.Instance != null)
                        {
                            BattleManager.Instance.ProcessServerMessage(json);
                        }
                        return true;

                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BattleMessageHandler] 处理消息异常: {e.Message}");
                return false;
            }
        }

        private void HandleBattleStart(string json)
        {
            Debug.Log("⚔ 战斗开始");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        private void HandleBattleUpdate(string json)
        {
            Debug.Log("🔄 战斗更新");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        private void HandleBattleEnd(string json)
        {
            Debug.Log("🏆 战斗结束");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        private void HandleBattleJoined(string json)
        {
            // The payload is ignored; the id is whatever WebSocketManager's CurrentBattleId holds
            // when the message arrives.
            _manager.TriggerBattleRoomJoined(_manager.CurrentBattleId);
            Debug.Log($"⚔ 已加入战斗房间: {_manager.CurrentBattleId}");
        }

        private void HandleBattleLeft(string json)
        {
            // As with joining, the reported id comes from CurrentBattleId, not from the message.
            _manager.TriggerBattleRoomLeft(_manager.CurrentBattleId);
            Debug.Log($"🏠 已离开战斗房间: {_manager.CurrentBattleId}");
        }

        /// <summary>
        /// 处理服务器下发的战斗状态快照（玩家登录/重连时发送）
        /// </summary>
        private void HandleBattleState(string json)
        {
            Debug.Log($"[BattleMessageHandler] 处理 battle_state 消息");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
            else
            {
                // The only forwarder that logs a missing BattleManager instead of dropping the
                // message silently.
                Debug.LogError($"[BattleMessageHandler] BattleManager.Instance 为 null");
            }
        }

        /// <summary>
        /// 处理战斗开始消息（旧流程兼容）
        /// </summary>
        private void HandleBattleStarted(string json)
        {
            // Forwarding happens outside the try, so an exception from ProcessServerMessage skips
            // the event and makes HandleMessage return false, while a parse failure below is only
            // logged.
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
            
            try
            {
                BattleStartedMessage msg = JsonUtility.FromJson<BattleStartedMessage>(json);
                // The started event is raised only when the payload has data, and carries just
                // battleId and message.
                if (msg?.data != null)
                {
                    BattleStartedData data = new BattleStartedData
                    {
                        battleId = msg.data.battleId,
                        message = msg.data.message
                    };
                    _manager.TriggerBattleStarted(data);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[BattleMessageHandler] 解析战斗开始消息异常: {e.Message}");
            }
        }

        /// <summary>
        /// 处理加入战斗确认
        /// </summary>
        private void HandleJoinBattleConfirmed(string json)
        {
            // Acknowledgement only; nothing is forwarded or raised.
            Debug.Log("✅ 加入战斗确认");
        }

        private void HandleActionBarUpdated(string json)
        {
            Debug.Log("📊 行动条更新");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        private void HandleTurnStart(string json)
        {
            Debug.Log("▶ 回合开始");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        private void HandleTurnEnd(string json)
        {
            Debug.Log("⏹ 回合结束");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        private void HandleActionExecuted(string json)
        {
            Debug.Log("⚔ 行动执行");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        private void HandleWaitingForSelection(string json)
        {
            Debug.Log("⏳ 等待选择");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        private void HandleSelectActionCharacter(string json)
        {
            Debug.Log("🎯 选择行动角色");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        /// <summary>
        /// 处理服务端下发的角色详细属性信息
        /// </summary>
        private void HandleCharacterDetails(string json)
        {
            Debug.Log("📋 收到角色详细信息");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }

        /// <summary>
        /// 处理服务端下发的角色标记信息（当前行动、死亡等状态）
        /// </summary>
        private void HandleCharacterMarkers(string json)
        {
            Debug.Log("🎯 收到角色标记信息");
            if (BattleManager.Instance != null)
            {
                BattleManager.Instance.ProcessServerMessage(json);
            }
        }
    }
}
