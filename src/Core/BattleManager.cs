/*
 * Runs the client side of a battle that the server controls. ProcessServerMessage reads the type
 * of each raw JSON message, cuts the data payload out as text and passes it to a per-type handler
 * that parses it with JsonUtility. Handlers write teams, the battle ID, health and positions into
 * BattleDataManager. They also drive BattleUIManager: map heights, action selection, the action
 * bar, health bars and panels. Player choices and acknowledgements go back through
 * WebSocketManager as typed request objects. Cells of the 5 by 3 map are numbered x * 3 + y, and
 * that numbering links the data side to the UI side in both directions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Summon3D.Map;
using Summon3D.UI;

namespace Summon3D.Core
{
    /// <summary>
    /// Singleton holding the state that lasts between messages. The two flags below are set back to
    /// false only in HandleBattleEnd, so a second battle in the same instance relies on that
    /// handler having run.
    /// </summary>
    public class BattleManager : Singleton<BattleManager>
    {
        /// <summary>
        /// These manager references are filled in Awake and again in Start. EnsureBattleDataManager
        /// and EnsureBattleUIManager fetch them again while they are null, because the other
        /// singletons may not exist yet when this one wakes.
        /// </summary>
        private BattleDataManager battleDataManager;
        private BattleUIManager battleUIManager;
        /// <summary>
        /// Set only by HandleTurnStart. HandleValidPositions, HandleActionSelectionResult and
        /// SetCurrentAction act for this character, and nothing clears it between turns.
        /// </summary>
        private CharacterBattleData currentActiveCharacter;
        /// <summary>
        /// Action given to SetCurrentAction. It is set back to null once HandleActionExecuted has
        /// processed an executed or failed action.
        /// </summary>
        private ActionData currentAction;
        /// <summary>
        /// Only the first in_progress snapshot starts BattleLoop, because this flag must be false
        /// for that to happen.
        /// </summary>
        private bool isBattleStarted = false;
        /// <summary>
        /// Makes the map characters, health bars and battle UI be built once per battle.
        /// </summary>
        private bool isMapInitialized = false;

        /// <summary>
        /// Attack from the latest attack_info message. OnAttackAnimationFinished matches finished
        /// animations against its attackId, and HandleAttackAnimationFinished clears it.
        /// </summary>
        private AttackInfoData currentAttackInfo;
        /// <summary>
        /// Raised with each parsed attack_info payload, before the target's health is changed
        /// locally.
        /// </summary>
        public event Action<AttackInfoData> OnAttackInfoReceived;
        /// <summary>
        /// Raised with the attackId from an attack_animation_finished message, just before
        /// currentAttackInfo is cleared.
        /// </summary>
        public event Action<string> OnAttackAnimationFinishedEvent;

        /// <summary>
        /// Result object inside action_executed. HandleAttackAction takes finalDamage and the
        /// health figures in targetInfo. ParseAttackResult also logs baseDamage and damageType.
        /// </summary>
        [Serializable] private class AttackResultData
        {
            public int baseDamage;
            public int finalDamage;
            public string damageType;
            public string[] damageProperties;
            public BonusData attackerBonus;
            public BonusData defenderReduction;
            public TargetInfoData targetInfo;
        }

        [Serializable] private class BonusData
        {
            public int value;
            public float percentage;
        }

        /// <summary>
        /// Target health before and after the hit, as the server reports it. HandleAttackAction
        /// treats a healthBefore and healthAfter that are both zero or below as missing data.
        /// </summary>
        [Serializable] private class TargetInfoData
        {
            public string heroID;
            public int healthBefore;
            public int healthAfter;
            public int maxHealth;
            public int damageDealt;
        }

        /// <summary>
        /// Flat attack figures built by ParseAttackResult. Fields stay zero or null when the source
        /// lacks them.
        /// </summary>
        private class AttackResult
        {
            public int damage;
            public string targetId;
            public int targetRemainingHealth;
            public int targetMaxHealth;
            public int healthBefore;
        }

        /// <summary>
        /// Envelope of every server message. Only type is read from it; ExtractDataJson cuts the
        /// payload text out of the raw message separately.
        /// </summary>
        [System.Serializable]
        private class ServerMessage
        {
            public string type;
            public string data;
        }

        /// <summary>
        /// battle_state payload with its fields nested under state. When state is absent,
        /// HandleBattleStateUpdate parses the same text as StateData, so both shapes are accepted.
        /// </summary>
        [System.Serializable]
        private class BattleStateData
        {
            public StateData state;
            public string winner;
            public MapState mapState;
            public ActionState actionState;
            public TeamsState teams;
        }

        /// <summary>
        /// Fields of a battle_state. battleState is compared against the literal in_progress to
        /// start the loop and build the map.
        /// </summary>
        [System.Serializable]
        private class StateData
        {
            public string battleState;
            public string winner;
            public MapState mapState;
            public ActionState actionState;
            public TeamsState teams;
        }

        /// <summary>
        /// Left and right team lists. HandleBattleStateUpdate uses them only when both are present.
        /// </summary>
        [System.Serializable]
        private class TeamsState
        {
            public List<CharacterBattleData> left;
            public List<CharacterBattleData> right;
        }

        [System.Serializable]
        private class MapState
        {
            public int width;
            public int height;
            public List<MapCell> cells;
        }

        [System.Serializable]
        private class MapCell
        {
            public int x;
            public int y;
            public string characterId;
            public string terrainType;
        }

        [System.Serializable]
        private class ActionState
        {
            public float globalActionValue;
            public int currentRound;
            public string priority;
        }

        /// <summary>
        /// turn_start payload. HandleTurnStart reads battleId and character.
        /// </summary>
        [System.Serializable]
        private class TurnStartData
        {
            public string battleId;
            public CharacterBattleData character;
            public List<CharacterCandidate> candidates;
            public bool needsPlayerSelection;
            public int turnCount;
        }

        /// <summary>
        /// winner is compared against left in the fallback end screen. SaveBattleResult stores both
        /// fields as strings.
        /// </summary>
        [System.Serializable]
        private class BattleEndData
        {
            public string winner;
            public string battleState;
        }

        /// <summary>
        /// Outgoing execute_action request built by ExecuteAction.
        /// </summary>
        [System.Serializable]
        private class ExecuteActionRequest
        {
            public string type;
            public ExecuteActionData data;
        }

        [System.Serializable]
        private class ExecuteActionData
        {
            public string battleId;
            public string characterId;
            public ActionDetail action;
        }

        /// <summary>
        /// Wire form of an action, used in execute_action requests and in action_executed replies.
        /// type is a lowercase word such as move, attack, skill or skip.
        /// </summary>
        [System.Serializable]
        private class ActionDetail
        {
            public string type;
            public int targetX;
            public int targetY;
            public int skillIndex;
            public int skipCount;
        }

        /// <summary>
        /// action_executed payload. A null result makes HandleActionExecuted report a failure and
        /// stop.
        /// </summary>
        [System.Serializable]
        private class ActionExecutedData
        {
            public string battleId;
            public string characterId;
            public ActionDetail action;
            public AttackResultData result;
        }

        /// <summary>
        /// turn_end payload. Only characterId is read, for a log line.
        /// </summary>
        [System.Serializable]
        private class TurnEndData
        {
            public string battleId;
            public string characterId;
            public ActionData action;
            public int turnCount;
            public int damage;
            public object skillResult;
        }

        /// <summary>
        /// action_bar_updated payload. Each character's nextActionValue minus globalActionValue
        /// gives the remaining value that UpdateActionBarUI sorts by.
        /// </summary>
        [System.Serializable]
        private class ActionBarData
        {
            public string battleId;
            public float globalActionValue;
            public string priority;
            public ActionBarCharacter[] characters;
            public int currentTurn;
        }

        /// <summary>
        /// One action-bar entry from the server. team is left, and any other string is treated as
        /// the right side.
        /// </summary>
        [System.Serializable]
        private class ActionBarCharacter
        {
            public string heroID;
            public string displayName;
            public string team;
            public int speed;
            public float actionValue;
            public float nextActionValue;
            public int turns;
            public Position position;
        }

        /// <summary>
        /// Grid coordinate as the server sends it. It must be public because the public classes
        /// CharacterMarkersData and Markers expose it in public fields.
        /// </summary>
        [System.Serializable]
        public class Position
        {
            public int x;
            public int y;
        }

        [System.Serializable]
        private class SelectActionCharacterData
        {
            public string battleId;
            public CharacterCandidate[] candidates;
        }

        [System.Serializable]
        private class WaitingForSelectionData
        {
            public string battleId;
            public string message;
            public string selectingTeam;
        }

        /// <summary>
        /// valid_positions payload. HandleValidPositions converts movePositions and attackPositions
        /// into cell ids.
        /// </summary>
        [System.Serializable]
        private class ValidPositionsData
        {
            public string battleId;
            public string characterId;
            public Position[] movePositions;
            public Position[] attackPositions;
            public Target[] targets;
        }

        [System.Serializable]
        private class Target
        {
            public string heroID;
            public string displayName;
            public Position position;
        }

        /// <summary>
        /// character_details payload. A non-empty error makes HandleCharacterDetails ignore
        /// character.
        /// </summary>
        [System.Serializable]
        private class CharacterDetailsData
        {
            public string battleId;
            public CharacterBattleData character;
            public string error;
        }

        /// <summary>
        /// character_markers payload, passed whole to BattleUIManager.OnCharacterMarkersReceived,
        /// which is why it is public.
        /// </summary>
        [System.Serializable]
        public class CharacterMarkersData
        {
            public string battleId;
            public string characterId;
            public Position characterPosition;
            public int mapWidth;
            public int mapHeight;
            public Markers markers;
            public string team;
        }

        /// <summary>
        /// Four coordinate lists, one per marker shape. This class only carries them to the UI.
        /// </summary>
        [System.Serializable]
        public class Markers
        {
            public Position[] square;
            public Position[] triangle;
            public Position[] cross;
            public Position[] star;
        }

        [System.Serializable]
        private class BattleStartedData
        {
            public string battleId;
            public string message;
        }

        [System.Serializable]
        private class ActionErrorData
        {
            public string battleId;
            public string error;
        }

        /// <summary>
        /// Reply to select_character. success decides between hiding the selection panel and
        /// showing the error.
        /// </summary>
        [System.Serializable]
        private class ActionCharacterSelectedData
        {
            public string battleId;
            public string characterId;
            public bool success;
            public string error;
        }

        /// <summary>
        /// Outgoing request envelopes. Each pairs a type string with a data object and is passed as
        /// an object to WebSocketManager.Send.
        /// </summary>
        [System.Serializable]
        private class SelectCharacterRequest
        {
            public string type;
            public SelectCharacterRequestData data;
        }

        [System.Serializable]
        private class SelectCharacterRequestData
        {
            public string battleId;
            public string characterId;
        }

        /// <summary>
        /// Sent after an opposing character's action has been shown locally. team holds the local
        /// player's side.
        /// </summary>
        [System.Serializable]
        private class EnemyActionCompletedRequest
        {
            public string type;
            public EnemyActionCompletedData data;
        }

        [System.Serializable]
        private class EnemyActionCompletedData
        {
            public string battleId;
            public string characterId;
            public string team;
        }

        /// <summary>
        /// Acknowledgement sent when the UI reports that the animation for currentAttackInfo has
        /// finished.
        /// </summary>
        [System.Serializable]
        private class AttackAnimationCompleteRequest
        {
            public string type;
            public AttackAnimationCompleteData data;
        }

        [System.Serializable]
        private class AttackAnimationCompleteData
        {
            public string battleId;
            public string attackId;
            public string sourceId;
            public string targetId;
        }

        /// <summary>
        /// Takes the other managers as early as possible. Either may still be null here; Start and
        /// the Ensure helpers fetch them again.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            battleDataManager = BattleDataManager.Instance;
            battleUIManager = BattleUIManager.Instance;
        }

        /// <summary>
        /// Second chance for managers whose singletons did not exist yet during Awake.
        /// </summary>
        private void Start()
        {
            if (battleUIManager == null)
            {
                battleUIManager = BattleUIManager.Instance;
            }
            if (battleDataManager == null)
            {
                battleDataManager = BattleDataManager.Instance;
            }
        }

        /// <summary>
        /// Fetches the UI singleton if the cached reference is null, then reports whether one is
        /// available. Handlers call it before UI work they cannot skip.
        /// </summary>
        private bool EnsureBattleUIManager()
        {
            if (battleUIManager == null)
            {
                battleUIManager = BattleUIManager.Instance;
            }
            return battleUIManager != null;
        }

        /// <summary>
        /// Same lazy fetch as EnsureBattleUIManager, for the data manager.
        /// </summary>
        private bool EnsureBattleDataManager()
        {
            if (battleDataManager == null)
            {
                battleDataManager = BattleDataManager.Instance;
            }
            return battleDataManager != null;
        }

        /// <summary>
        /// Entry point for raw server text. The type is parsed with JsonUtility and the payload is
        /// cut out as text, then the message is dispatched by exact type string. Any exception from
        /// parsing or from a handler is caught and logged here, so one bad message does not stop
        /// later ones. Types not listed are logged and ignored.
        /// </summary>
        public void ProcessServerMessage(string message)
        {
            try
            {
                // Text that is not valid JSON makes FromJson throw, and the catch below handles
                // it.
                ServerMessage serverMessage = JsonUtility.FromJson<ServerMessage>(message);
                string dataJson = ExtractDataJson(message);

                switch (serverMessage.type)
                {
                    case "battle_state":
                        HandleBattleStateUpdate(dataJson);
                        break;
                    case "action_executed":
                        HandleActionExecuted(dataJson);
                        break;
                    case "turn_start":
                        HandleTurnStart(dataJson);
                        break;
                    case "turn_end":
                        HandleTurnEnd(dataJson);
                        break;
                    case "battle_end":
                        HandleBattleEnd(dataJson);
                        break;
                    case "action_bar_updated":
                        HandleActionBarUpdated(dataJson);
                        break;
                    case "select_action_character":
                        HandleSelectActionCharacter(dataJson);
                        break;
                    case "waiting_for_selection":
                        HandleWaitingForSelection(dataJson);
                        break;
                    case "valid_positions":
                        HandleValidPositions(dataJson);
                        break;
                    case "character_details":
                        HandleCharacterDetails(dataJson);
                        break;
                    case "character_markers":
                        HandleCharacterMarkers(dataJson);
                        break;
                    case "battle_started":
                        HandleBattleStarted(dataJson);
                        break;
                    case "action_error":
                        HandleActionError(dataJson);
                        break;
                    case "attack_info":
                        HandleAttackInfo(dataJson);
                        break;
                    case "attack_animation_finished":
                        HandleAttackAnimationFinished(dataJson);
                        break;
                    case "action_character_selected":
                        HandleActionCharacterSelected(dataJson);
                        break;
                    default:
                        Debug.Log("[BattleManager] 未知消息类型: " + serverMessage.type);
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[BattleManager] 处理消息失败: " + e.Message);
            }
        }

        /// <summary>
        /// Cuts out the value of the first "data": key found in the raw text by hand. An object
        /// value comes back with its braces. A string value comes back unquoted, with escaped
        /// quotes, newlines and tabs turned back. Any other value, or no key at all, yields an
        /// empty object, so handlers still get text that parses.
        /// </summary>
        private string ExtractDataJson(string message)
        {
            int dataIndex = message.IndexOf("\"data\":");
            if (dataIndex < 0)
            {
                return "{}";
            }

            // 7 is the length of the matched text "data":, so startIndex lands just past the
            // colon.
            int startIndex = dataIndex + 7;

            while (startIndex < message.Length && char.IsWhiteSpace(message[startIndex]))
            {
                startIndex++;
            }

            // Nothing after the key also yields an empty object.
            if (startIndex >= message.Length)
            {
                return "{}";
            }

            // Counts braces to find the matching close. For a payload of {"a":{"b":1}} the count
            // goes 1, 2, 1, 0, and the substring ends at the brace that brings it to zero. Braces
            // are counted wherever they appear in the text. If the count never reaches zero, the
            // rest of the message is returned.
            if (message[startIndex] == '{')
            {
                int braceCount = 1;
                int endIndex = startIndex + 1;

                while (endIndex < message.Length && braceCount > 0)
                {
                    if (message[endIndex] == '{') braceCount++;
                    else if (message[endIndex] == '}') braceCount--;
                    endIndex++;
                }

                return message.Substring(startIndex, endIndex - startIndex);
            }
            else if (message[startIndex] == '"')
            {
                // A backslash skips the character after it, so an escaped quote does not end the
                // string. Without a closing quote the result is an empty object.
                int endQuote = startIndex + 1;
                while (endQuote < message.Length && message[endQuote] != '"') endQuote += message[endQuote] == '\\' ? 2 : 1;
                if (endQuote >= message.Length)
                {
                    return "{}";
                }
                // A payload sent as a quoted JSON string comes back as plain JSON text with its
                // inner quotes unescaped, ready for JsonUtility in the handler.
                return message.Substring(startIndex + 1, endQuote - startIndex - 1)
                    .Replace("\\\"", "\"")
                    .Replace("\\n", "\n")
                    .Replace("\\t", "\t");
            }

            // Numbers, arrays, true, false and null as the data value all end here.
            return "{}";
        }

        /// <summary>
        /// Applies a battle_state snapshot. It merges the teams into battleDataManager, then stores
        /// the state. On in_progress it also starts BattleLoop and, once per battle, builds the map
        /// characters, health bars and battle UI.
        /// </summary>
        private void HandleBattleStateUpdate(string data)
        {
            // Math.Min caps the substring length, so a payload shorter than 100 characters does
            // not throw.
            Debug.Log("[BattleManager] HandleBattleStateUpdate - 接收数据: " + data.Substring(0, Math.Min(100, data.Length)) + "...");

            BattleStateData battleStateData = JsonUtility.FromJson<BattleStateData>(data);
            if (battleStateData == null)
            {
                Debug.LogError("[BattleManager] HandleBattleStateUpdate - 解析battleState失败");
                return;
            }
            Debug.Log("[BattleManager] battleState解析成功，state为null: " + (battleStateData.state == null));

            if (!EnsureBattleDataManager())
            {
                Debug.LogError("[BattleManager] HandleBattleStateUpdate - battleDataManager为null，无法更新战斗状态");
                return;
            }

            StateData stateData = battleStateData.state;
            if (stateData == null)
            {
                Debug.LogError("[BattleManager] HandleBattleStateUpdate - state为null，尝试直接解析");
                // The payload may carry the state fields at the top level instead of under state,
                // so the same text is parsed again as StateData.
                stateData = JsonUtility.FromJson<StateData>(data);
                if (stateData == null)
                {
                    Debug.LogError("[BattleManager] 直接解析StateData也失败");
                    return;
                }
            }

            // Teams are changed only when both lists arrived. A snapshot missing either one keeps
            // the teams already stored.
            if (stateData.teams?.left != null && stateData.teams?.right != null)
            {
                // With no battle ID yet, the teams seed a new battle under a local ID of battle_
                // followed by the current tick count. A later turn_start or
                // select_action_character carrying the server's ID replaces it through
                // SetBattleId.
                if (string.IsNullOrEmpty(battleDataManager.GetBattleId()))
                {
                    battleDataManager.InitializeBattle(
                        "battle_" + DateTime.Now.Ticks.ToString(),
                        stateData.teams.left,
                        stateData.teams.right
                    );
                    Debug.Log("[BattleManager] 战斗数据已初始化 - 左队:" + stateData.teams.left.Count + "人, 右队:" + stateData.teams.right.Count + "人");
                }
                else
                {
                    battleDataManager.UpdateTeams(stateData.teams.left, stateData.teams.right);
                    Debug.Log("[BattleManager] 战斗数据已更新 - 左队:" + stateData.teams.left.Count + "人, 右队:" + stateData.teams.right.Count + "人");
                }
            }

            // The state is stored even when the teams were skipped, so BattleLoop and
            // GetBattleState see the newest battleState.
            battleDataManager.UpdateBattleState(stateData);

            // Checking isBattleStarted keeps repeated in_progress snapshots from starting more
            // loops.
            if (stateData.battleState == "in_progress" && !isBattleStarted)
            {
                isBattleStarted = true;
                StartCoroutine(BattleLoop());
            }

            // If the UI manager is still missing, setup is retried once after half a second and
            // the method returns. isMapInitialized stays false on that path, so the next
            // in_progress snapshot enters this block again.
            if (stateData.battleState == "in_progress" && !isMapInitialized)
            {
                if (!EnsureBattleUIManager())
                {
                    Debug.LogWarning("[BattleManager] battleUIManager为null，延迟初始化角色显示");
                    StartCoroutine(DelayedInitializeBattleUI());
                    return;
                }
                // Characters are placed on the map before health bars are made for them, using the
                // teams just merged above.
                InitializeMapCharacters();
                isMapInitialized = true;
                battleUIManager.InitializeHealthBars(battleDataManager.GetAllCharacters());
                battleUIManager.ShowBattleUI();
            }
        }

        /// <summary>
        /// Shows a parsed ActionResult and drops the pending action.
        /// </summary>
        private void HandleActionResult(string data)
        {
            ActionResult result = JsonUtility.FromJson<ActionResult>(data);
            battleUIManager.ShowActionResult(result);
            currentAction = null;
        }

        /// <summary>
        /// Begins the turn of the character in the payload. It adopts the server's battle ID and
        /// stores the active character. It then refreshes the turn UI and the action bar, and
        /// either lets the local player choose an action or shows the opposing character's range.
        /// </summary>
        private void HandleTurnStart(string data)
        {
            Debug.Log("[BattleManager] HandleTurnStart - 开始处理turn_start消息");
            Debug.Log("[BattleManager] HandleTurnStart - 接收到的数据: " + data);

            TurnStartData turnData = JsonUtility.FromJson<TurnStartData>(data);
            if (turnData == null)
            {
                Debug.LogError("[BattleManager] HandleTurnStart - 解析turnData失败");
                return;
            }
            Debug.Log($"[BattleManager] HandleTurnStart - turnData解析成功，battleId: {turnData.battleId}, needsPlayerSelection: {turnData.needsPlayerSelection}");

            // 更新 battleId（如果有新的）
            if (!string.IsNullOrEmpty(turnData.battleId))
            {
                // The server's ID takes precedence over any ID already stored, including the
                // battle_ prefixed one made locally in HandleBattleStateUpdate.
                string currentBattleId = battleDataManager.GetBattleId();
                if (currentBattleId != turnData.battleId)
                {
                    Debug.Log($"[BattleManager] HandleTurnStart - 更新战斗ID: {currentBattleId} -> {turnData.battleId}");
                    battleDataManager.SetBattleId(turnData.battleId);
                }
            }

            // The character is stored before the null check, so a turn_start without a character
            // leaves currentActiveCharacter null.
            currentActiveCharacter = turnData.character;
            if (currentActiveCharacter == null)
            {
                Debug.LogError("[BattleManager] HandleTurnStart - currentActiveCharacter为null");
                return;
            }

            // 判断是我方回合还是敌方回合
            string myTeam = Battle.BPManager.Instance?.MyTeam ?? "left";
            bool isMyTurn = (currentActiveCharacter.team ?? "left") == myTeam;
            TeamSide activeTeamSide = currentActiveCharacter.GetTeamSide();
            Debug.Log($"[BattleManager] HandleTurnStart - 回合开始: {currentActiveCharacter.displayName} ({currentActiveCharacter.heroID}), 队伍: {activeTeamSide} (原始值: {currentActiveCharacter.team})");
            Debug.Log($"[BattleManager] HandleTurnStart - 本地队伍: {myTeam}, 是否我方回合: {isMyTurn}");
            Debug.Log($"[BattleManager] HandleTurnStart - 角色位置: ({currentActiveCharacter.position?.x}, {currentActiveCharacter.position?.y})");
            Debug.Log($"[BattleManager] HandleTurnStart - moveRange: {(currentActiveCharacter.moveRange == null ? "null" : currentActiveCharacter.moveRange.Count + " 个")}, attackRange: {(currentActiveCharacter.attackRange == null ? "null" : currentActiveCharacter.attackRange.Count + " 个")}");

            // This check runs after the active character is stored, so a missing UI manager still
            // leaves the new character in place for later messages.
            if (!EnsureBattleUIManager())
            {
                Debug.LogError("[BattleManager] HandleTurnStart - battleUIManager为null，无法更新UI");
                return;
            }
            Debug.Log("[BattleManager] HandleTurnStart - battleUIManager已初始化");

            // 更新 UI 显示
            Debug.Log("[BattleManager] HandleTurnStart - 调用UpdateCurrentCharacterUI");
            battleUIManager.UpdateCurrentCharacterUI(currentActiveCharacter);
            Debug.Log("[BattleManager] HandleTurnStart - 调用UpdateTurnStatusPanel");
            battleUIManager.UpdateTurnStatusPanel(currentActiveCharacter);
            Debug.Log("[BattleManager] HandleTurnStart - 调用UpdateActionBarForTurnStart");
            // Rebuilds the action bar from local data with this character marked as the current
            // turn.
            UpdateActionBarForTurnStart(currentActiveCharacter.heroID);

            if (isMyTurn)
            {
                // 我方回合，进入行动选择
                Debug.Log("[BattleManager] HandleTurnStart - 我方回合，调用StartActionSelectionFromTurnStart");
                StartActionSelectionFromTurnStart(currentActiveCharacter);
            }
            else
            {
                // 敌方回合，显示敌方行动范围
                Debug.Log("[BattleManager] HandleTurnStart - 敌方回合，显示敌方行动范围");
                StartEnemyTurn(currentActiveCharacter);
            }

            Debug.Log("[BattleManager] HandleTurnStart - 处理完成");
        }

        /// <summary>
        /// 确保角色所在位置高度正确：自身Upper，其他位置Middle（移动范围和攻击范围）
        /// </summary>
        private void EnsureCharacterHeight(CharacterBattleData character, List<int> moveablePositions, List<int> attackablePositions)
        {
            if (character?.position == null || battleUIManager == null)
            {
                return;
            }

            int currentPositionId = GetPositionId(character.position.x, character.position.y);
            Debug.Log($"[BattleManager] EnsureCharacterHeight - 确保角色 {character.heroID} 位置高度正确");
            Debug.Log($"[BattleManager] EnsureCharacterHeight - 当前位置: {currentPositionId}, 可移动: [{string.Join(", ", moveablePositions)}], 可攻击: [{string.Join(", ", attackablePositions)}]");

            var mapController = battleUIManager.BattleMapController;
            if (mapController == null)
            {
                Debug.LogError("[BattleManager] EnsureCharacterHeight - 找不到BattleMapController，请检查BattleUIManager中是否正确赋值");
                return;
            }

            mapController.SmoothSetPositionLevel(currentPositionId, PositionLevel.Upper, 0.3f);
            Debug.Log($"[BattleManager] EnsureCharacterHeight - 设置自身位置 {currentPositionId} 为Upper");

            foreach (int posId in moveablePositions)
            {
                if (posId != currentPositionId)
                {
                    mapController.SmoothSetPositionLevel(posId, PositionLevel.Middle, 0.3f);
                    Debug.Log($"[BattleManager] EnsureCharacterHeight - 设置可移动位置 {posId} 为Middle");
                }
            }

            foreach (int posId in attackablePositions)
            {
                if (posId != currentPositionId && !moveablePositions.Contains(posId))
                {
                    mapController.SmoothSetPositionLevel(posId, PositionLevel.Middle, 0.3f);
                    Debug.Log($"[BattleManager] EnsureCharacterHeight - 设置可攻击位置 {posId} 为Middle");
                }
            }

            // 15 is the number of cells in the 5 by 3 grid, the ids 0 to 14 that GetPositionId
            // produces.
            for (int posId = 0; posId < 15; posId++)
            {
                if (posId != currentPositionId && !moveablePositions.Contains(posId) && !attackablePositions.Contains(posId))
                {
                    mapController.SetPositionLevel(posId, PositionLevel.Lower);
                }
            }

            Debug.Log($"[BattleManager] EnsureCharacterHeight - 位置高度设置完成");
        }

        /// <summary>
        /// Works out which cells the local player may pick from the character's relative moveRange
        /// and attackRange offsets. It sets the map heights, then starts UI selection with a
        /// callback that turns the pick into an execute_action request.
        /// </summary>
        private void StartActionSelectionFromTurnStart(CharacterBattleData character)
        {
            Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 开始处理角色: {character?.heroID}");

            if (character == null)
            {
                Debug.LogError("[BattleManager] StartActionSelectionFromTurnStart - character为null");
                return;
            }

            if (character.position == null)
            {
                Debug.LogError($"[BattleManager] StartActionSelectionFromTurnStart - 角色 {character.heroID} 的position为null");
                return;
            }

            int currentX = character.position.x;
            int currentY = character.position.y;
            // The character's own cell is the selection origin and the cell raised to Upper.
            int currentPositionId = GetPositionId(currentX, currentY);

            Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 角色: {character.heroID}, 当前坐标: ({currentX}, {currentY}), positionId: {currentPositionId}");
            Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - moveRange数量: {character.moveRange?.Count ?? 0}, attackRange数量: {character.attackRange?.Count ?? 0}");

            List<int> moveablePositions = new List<int>();
            List<int> attackablePositions = new List<int>();

            if (character.moveRange != null)
            {
                Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 开始计算可移动位置，moveRange条目数: {character.moveRange.Count}");
                foreach (var offset in character.moveRange)
                {
                    // Offsets are relative to the current cell. A character at (2,1) with offset
                    // (1,0) targets (3,1), which is cell 10. Offset (3,0) gives (5,1), which fails
                    // x < 5 and is dropped.
                    int targetX = currentX + offset.offsetX;
                    int targetY = currentY + offset.offsetY;
                    Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - moveRange offset: ({offset.offsetX}, {offset.offsetY}) -> 目标坐标: ({targetX}, {targetY})");
                    if (targetX >= 0 && targetX < 5 && targetY >= 0 && targetY < 3)
                    {
                        int positionId = GetPositionId(targetX, targetY);

                        // 检查目标位置是否有其他单位，如果有则排除
                        bool hasOccupant = false;
                        // A move cell is kept only if no other living character stands there,
                        // judged by each character's positionX and positionY. The mover itself is
                        // excluded, so an offset of (0,0) would keep its own cell.
                        var allChars = battleDataManager.GetAllCharacters();
                        foreach (var c in allChars)
                        {
                            if (c != null && c.heroID != character.heroID && c.isAlive && GetPositionId(c.positionX, c.positionY) == positionId)
                            {
                                hasOccupant = true;
                                Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 位置 {positionId} 被单位 {c.heroID} 占用，不能移动到此位置");
                                break;
                            }
                        }

                        if (!hasOccupant)
                        {
                            moveablePositions.Add(positionId);
                            Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 添加可移动位置: {positionId}");
                        }
                    }
                    else
                    {
                        Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 目标坐标 ({targetX}, {targetY}) 超出边界，忽略");
                    }
                }
            }
            else
            {
                Debug.LogWarning($"[BattleManager] StartActionSelectionFromTurnStart - 角色 {character.heroID} 的moveRange为null");
            }

            if (character.attackRange != null)
            {
                Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 开始计算可攻击位置，attackRange条目数: {character.attackRange.Count}");
                foreach (var offset in character.attackRange)
                {
                    int targetX = currentX + offset.offsetX;
                    int targetY = currentY + offset.offsetY;
                    Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - attackRange offset: ({offset.offsetX}, {offset.offsetY}) -> 目标坐标: ({targetX}, {targetY})");
                    if (targetX >= 0 && targetX < 5 && targetY >= 0 && targetY < 3)
                    {
                        int positionId = GetPositionId(targetX, targetY);

                        // 检查目标位置是否有敌方单位，如果有则添加到可攻击列表
                        bool hasEnemy = false;
                        var allChars = battleDataManager.GetAllCharacters();
                        foreach (var c in allChars)
                        {
                            // A cell becomes attackable only when a living character of the other
                            // team side stands on it. Empty cells and allies are left out, so this
                            // list holds only cells with a target.
                            if (c != null && c.heroID != character.heroID && c.isAlive && GetPositionId(c.positionX, c.positionY) == positionId)
                            {
                                if (c.GetTeamSide() != character.GetTeamSide())
                                {
                                    hasEnemy = true;
                                    Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 位置 {positionId} 有敌方单位 {c.heroID}，添加为可攻击位置");
                                    break;
                                }
                            }
                        }

                        if (hasEnemy)
                        {
                            attackablePositions.Add(positionId);
                            Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 添加可攻击位置: {positionId}");
                        }
                        else
                        {
                            Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 位置 {positionId} 没有敌方目标，不添加为可攻击位置");
                        }
                    }
                    else
                    {
                        Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 目标坐标 ({targetX}, {targetY}) 超出边界，忽略");
                    }
                }
            }
            else
            {
                Debug.LogWarning($"[BattleManager] StartActionSelectionFromTurnStart - 角色 {character.heroID} 的attackRange为null");
            }

            Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 计算完成 - 当前位置: {currentPositionId}, 可移动: {moveablePositions.Count}个 [{string.Join(", ", moveablePositions)}], 可攻击: {attackablePositions.Count}个 [{string.Join(", ", attackablePositions)}]");

            // Heights are set from the same lists that are then passed to the UI.
            EnsureCharacterHeight(character, moveablePositions, attackablePositions);

            Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 调用battleUIManager.StartActionSelection");
            // The callback receives the chosen cell and the UI's own action type.
            // HandleActionSelectionResult turns both into an ActionData.
            battleUIManager.StartActionSelection(
                currentPositionId,
                moveablePositions,
                attackablePositions,
                (selectedPositionId, actionType) =>
                {
                    Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 行动选择回调 - 选中位置: {selectedPositionId}, 行动类型: {actionType}");
                    HandleActionSelectionResult(selectedPositionId, actionType);
                }
            );

            Debug.Log($"[BattleManager] StartActionSelectionFromTurnStart - 处理完成");
        }

        /// <summary>
        /// Shows the range of an opposing character during its turn. Unlike the local-player path,
        /// cells are only bounds-checked, with no occupant or enemy filter, and no selection
        /// callback is set. The move itself arrives later as action_executed.
        /// </summary>
        private void StartEnemyTurn(CharacterBattleData character)
        {
            Debug.Log($"[BattleManager] StartEnemyTurn - 开始处理敌方角色: {character?.heroID}");

            if (character == null)
            {
                Debug.LogError("[BattleManager] StartEnemyTurn - character为null");
                return;
            }

            if (character.position == null)
            {
                Debug.LogError($"[BattleManager] StartEnemyTurn - 角色 {character.heroID} 的position为null");
                return;
            }

            int currentX = character.position.x;
            int currentY = character.position.y;
            int currentPositionId = GetPositionId(currentX, currentY);

            Debug.Log($"[BattleManager] StartEnemyTurn - 敌方角色: {character.heroID}, 当前坐标: ({currentX}, {currentY}), positionId: {currentPositionId}");

            List<int> moveablePositions = new List<int>();
            List<int> attackablePositions = new List<int>();

            if (character.moveRange != null)
            {
                Debug.Log($"[BattleManager] StartEnemyTurn - 开始计算可移动位置，moveRange条目数: {character.moveRange.Count}");
                foreach (var offset in character.moveRange)
                {
                    int targetX = currentX + offset.offsetX;
                    int targetY = currentY + offset.offsetY;
                    if (targetX >= 0 && targetX < 5 && targetY >= 0 && targetY < 3)
                    {
                        int positionId = GetPositionId(targetX, targetY);
                        moveablePositions.Add(positionId);
                        Debug.Log($"[BattleManager] StartEnemyTurn - 添加可移动位置: {positionId}");
                    }
                }
            }

            if (character.attackRange != null)
            {
                Debug.Log($"[BattleManager] StartEnemyTurn - 开始计算可攻击位置，attackRange条目数: {character.attackRange.Count}");
                foreach (var offset in character.attackRange)
                {
                    int targetX = currentX + offset.offsetX;
                    int targetY = currentY + offset.offsetY;
                    if (targetX >= 0 && targetX < 5 && targetY >= 0 && targetY < 3)
                    {
                        int positionId = GetPositionId(targetX, targetY);
                        attackablePositions.Add(positionId);
                        Debug.Log($"[BattleManager] StartEnemyTurn - 添加可攻击位置: {positionId}");
                    }
                }
            }

            Debug.Log($"[BattleManager] StartEnemyTurn - 计算完成 - 当前位置: {currentPositionId}, 可移动: {moveablePositions.Count}个, 可攻击: {attackablePositions.Count}个");

            EnsureCharacterHeight(character, moveablePositions, attackablePositions);

            Debug.Log($"[BattleManager] StartEnemyTurn - 调用battleUIManager.ShowEnemyActionRange");
            battleUIManager.ShowEnemyActionRange(
                currentPositionId,
                moveablePositions,
                attackablePositions
            );

            Debug.Log($"[BattleManager] StartEnemyTurn - 等待服务器发送敌方行动结果");
        }

        /// <summary>
        /// Rebuilds the action bar from local team data at turn start. Dead characters are left
        /// out, and zero-speed characters appear only on their own turn. Every entry carries the
        /// same global action value and priority read from battleDataManager.
        /// </summary>
        private void UpdateActionBarForTurnStart(string currentHeroID)
        {
            if (battleUIManager == null || battleDataManager == null)
            {
                return;
            }

            List<CharacterBattleData> leftTeam = battleDataManager.GetLeftTeam();
            List<CharacterBattleData> rightTeam = battleDataManager.GetRightTeam();

            List<ActionBarItemData> actionBarCharacters = new List<ActionBarItemData>();

            if (leftTeam != null)
            {
                foreach (var character in leftTeam)
                {
                    if (character != null && !character.isDead)
                    {
                        bool isCurrentTurn = character.heroID == currentHeroID;
                        if (character.currentSpeed > 0 || isCurrentTurn)
                        {
                            // A missing CharacterAvatarManager leaves the sprite null instead of
                            // throwing.
                            Sprite avatar = CharacterAvatarManager.Instance?.GetAvatar(character.heroID);
                            actionBarCharacters.Add(new ActionBarItemData
                            {
                                heroID = character.heroID,
                                displayName = character.displayName,
                                team = TeamSide.Left,
                                actionValue = character.nextActionGlobalValue,
                                currentGlobalValue = battleDataManager.GetGlobalActionValue(),
                                currentSpeed = character.currentSpeed,
                                priority = battleDataManager.GetPriority(),
                                isCurrentTurn = isCurrentTurn,
                                characterSprite = avatar
                            });
                        }
                    }
                }
            }

            if (rightTeam != null)
            {
                foreach (var character in rightTeam)
                {
                    if (character != null && !character.isDead)
                    {
                        bool isCurrentTurn = character.heroID == currentHeroID;
                        if (character.currentSpeed > 0 || isCurrentTurn)
                        {
                            Sprite avatar = CharacterAvatarManager.Instance?.GetAvatar(character.heroID);
                            actionBarCharacters.Add(new ActionBarItemData
                            {
                                heroID = character.heroID,
                                displayName = character.displayName,
                                team = TeamSide.Right,
                                actionValue = character.nextActionGlobalValue,
                                currentGlobalValue = battleDataManager.GetGlobalActionValue(),
                                currentSpeed = character.currentSpeed,
                                priority = battleDataManager.GetPriority(),
                                isCurrentTurn = isCurrentTurn,
                                characterSprite = avatar
                            });
                        }
                    }
                }
            }

            Debug.Log($"[BattleManager] 行动条排序前:");
            for (int i = 0; i < actionBarCharacters.Count; i++)
            {
                var c = actionBarCharacters[i];
                float remainingGlobal = c.actionValue - c.currentGlobalValue;
                Debug.Log($"[BattleManager] [{i}] {c.displayName}: 剩余行动值={remainingGlobal:F3}, 速度={c.currentSpeed}, 队伍={c.team}, 优先权={c.priority}, 当前回合={c.isCurrentTurn}");
            }

            // Order: the current character first, then the smallest remaining value (actionValue
            // minus the global value), then the lower speed, and on a full tie between teams the
            // team named by priority. Example with a global value of 80: A at 120 and B at 95
            // leave 40 and 15, so B comes first. At equal remaining value, speed 100 sorts before
            // speed 120.
            actionBarCharacters.Sort((a, b) =>
            {
                if (a.isCurrentTurn && !b.isCurrentTurn) return -1;
                if (!a.isCurrentTurn && b.isCurrentTurn) return 1;

                float remainingGlobalA = a.actionValue - a.currentGlobalValue;
                float remainingGlobalB = b.actionValue - b.currentGlobalValue;
                int compareRemaining = remainingGlobalA.CompareTo(remainingGlobalB);
                if (compareRemaining != 0) return compareRemaining;

                int compareSpeed = a.currentSpeed.CompareTo(b.currentSpeed);
                if (compareSpeed != 0) return compareSpeed;

                // All entries share one priority, so reading it from a alone still gives opposite
                // answers for (a, b) and (b, a), which the sort relies on.
                if (a.team == b.team) return 0;
                if (a.priority == TeamSide.Left)
                    return a.team == TeamSide.Left ? -1 : 1;
                else
                    return a.team == TeamSide.Right ? -1 : 1;
            });

            Debug.Log($"[BattleManager] 行动条排序后:");
            for (int i = 0; i < actionBarCharacters.Count; i++)
            {
                var c = actionBarCharacters[i];
                float remainingGlobal = c.actionValue - c.currentGlobalValue;
                Debug.Log($"[BattleManager] [{i}] {c.displayName}: 剩余行动值={remainingGlobal:F3}, 速度={c.currentSpeed}, 队伍={c.team}");
            }

            battleUIManager.ShowActionBar(actionBarCharacters);
            Debug.Log($"[BattleManager] 行动条已更新，当前回合角色: {currentHeroID}");
        }

        /// <summary>
        /// Ends the battle. It records the outcome in PlayerPrefs, resets the per-battle flags and
        /// clears the battle data. It then loads the result scene, or shows the end UI in place
        /// when GameSceneManager is missing.
        /// </summary>
        private void HandleBattleEnd(string data)
        {
            // The outcome is saved before ClearBattleData runs, because SaveBattleResult reads the
            // battle ID from battleDataManager.
            BattleEndData battleEndData = JsonUtility.FromJson<BattleEndData>(data);

            // 保存战斗结果
            SaveBattleResult(battleEndData);

            // 停止战斗循环
            isBattleStarted = false;
            // Clearing both flags lets a following in_progress snapshot start BattleLoop and build
            // the map again. The running BattleLoop is not stopped here; it exits on its own check
            // of the stored state.
            isMapInitialized = false;

            // 清理战斗数据
            if (EnsureBattleDataManager())
            {
                battleDataManager.ClearBattleData();
            }

            // 跳转到结算场景
            Debug.Log("[BattleManager] 战斗结束，准备加载结算场景...");
            if (GameSceneManager.Instance != null)
            {
                GameSceneManager.Instance.LoadResultScene();
            }
            else
            {
                // In this fallback, a winner of left maps to the left side and any other value,
                // null included, maps to the right.
                Debug.LogError("[BattleManager] GameSceneManager.Instance 为 null，无法加载结算场景");
                // 如果 GameSceneManager 不可用，显示结束界面
                battleUIManager.ShowBattleEndUI(battleEndData.winner == "left" ? TeamSide.Left : TeamSide.Right);
            }
        }

        /// <summary>
        /// 保存战斗结果到 PlayerPrefs
        /// </summary>
        private void SaveBattleResult(BattleEndData battleEndData)
        {
            // Missing values are stored as unknown, ended or an empty string, so all three keys
            // are written in every case. Save then writes them out.
            PlayerPrefs.SetString("BattleResult_Winner", battleEndData.winner ?? "unknown");
            PlayerPrefs.SetString("BattleResult_State", battleEndData.battleState ?? "ended");
            PlayerPrefs.SetString("BattleResult_BattleId", battleDataManager?.GetBattleId() ?? "");
            PlayerPrefs.Save();
            Debug.Log($"[BattleManager] 战斗结果已保存 - 获胜方: {battleEndData.winner}, 状态: {battleEndData.battleState}");
        }

        /// <summary>
        /// Applies an action the server has carried out. First the enemy range and map heights are
        /// cleared. Attack damage is then written to local data, and UpdateMapAfterAction moves the
        /// character or handles deaths using that updated data. Last, an acknowledgement is
        /// scheduled for opposing characters' actions.
        /// </summary>
        private void HandleActionExecuted(string data)
        {
            Debug.Log("[BattleManager] HandleActionExecuted - 开始处理行动执行结果");

            ActionExecutedData executedData = JsonUtility.FromJson<ActionExecutedData>(data);
            if (executedData == null || executedData.action == null)
            {
                Debug.LogError("[BattleManager] HandleActionExecuted - 解析行动数据失败");
                return;
            }

            // The wire type is mapped to ActionType. A null detail was already rejected above, so
            // this returns null only if that check is removed.
            ActionData action = ConvertActionDetailToActionData(executedData.action);
            if (action == null)
            {
                Debug.LogError("[BattleManager] HandleActionExecuted - 转换行动数据失败");
                return;
            }

            string characterId = executedData.characterId;
            // The detail carries no character ID, so it is copied from the envelope.
            // HandleAttackAction and UpdateMapAfterAction look the actor up by it.
            action.characterId = characterId;

            Debug.Log($"[BattleManager] HandleActionExecuted - 行动类型: {action.actionType}, 角色: {characterId}, 目标: ({action.targetX}, {action.targetY})");

            // A missing result counts as a failure. The error is shown and the method stops before
            // any map, health or acknowledgement work.
            if (executedData.result == null)
            {
                Debug.LogError($"[BattleManager] HandleActionExecuted - 行动执行失败: {action.actionType}，result 为 null");
                ActionResult errorResult = new ActionResult
                {
                    success = false,
                    message = $"行动执行失败: {action.actionType}",
                    affectedCharacters = new List<string> { characterId }
                };
                battleUIManager.ShowActionResult(errorResult);
                currentAction = null;
                return;
            }

            // 清除敌方行动范围显示
            CharacterBattleData character = battleDataManager.GetCharacter(characterId);
            // Only opposing characters had their range drawn by StartEnemyTurn, so only their
            // actions clear it. A character not found locally skips this.
            if (character != null)
            {
                string myTeam = Battle.BPManager.Instance?.MyTeam ?? "left";
                if (character.team != myTeam)
                {
                    Debug.Log($"[BattleManager] HandleActionExecuted - 敌方行动，清除行动范围显示");
                    battleUIManager.ClearEnemyActionRange();
                }
            }

            // 重置所有位置为 Lower
            Debug.Log($"[BattleManager] HandleActionExecuted - 将所有位置重置为 Lower");
            // Every cell goes back to Lower, undoing the heights EnsureCharacterHeight set at turn
            // start.
            battleUIManager.ResetAllPositionsToLower();

            // 如果是攻击行动，播放攻击动画并更新血条
            if (action.actionType == ActionType.Attack)
            {
                Debug.Log($"[BattleManager] HandleActionExecuted - 处理攻击逻辑");
                HandleAttackAction(action, executedData.result);
            }

            ActionResult result = new ActionResult
            {
                success = true,
                message = $"行动执行成功: {action.actionType}",
                affectedCharacters = new List<string> { characterId }
            };

            battleUIManager.ShowActionResult(result);
            // Runs after HandleAttackAction so the death pass sees the isDead flag set there.
            UpdateMapAfterAction(action);
            currentAction = null;

            // Attacks wait 1 second and other actions half a second. Only actions by the other
            // team are acknowledged.
            StartCoroutine(SendActionCompletedAfterAnimation(executedData.battleId, characterId, action.actionType));

            Debug.Log("[BattleManager] HandleActionExecuted - 处理完成");
        }

        /// <summary>
        /// Applies one attack to local state and plays it. Damage and health come from the server
        /// result, with local figures used when the health figures are missing. The new health and
        /// death flag are written to the character found at the action's target cell, then the UI
        /// plays the animation and updates or hides the health bar.
        /// </summary>
        private void HandleAttackAction(ActionData action, AttackResultData resultData)
        {
            Debug.Log("╔══════════════════════════════════════════════════════════════╗");
            Debug.Log("║                    【客户端攻击流程开始】                      ║");
            Debug.Log("╚══════════════════════════════════════════════════════════════╝");

            Debug.Log("[ATTACK_FLOW] Step 1: 接收 action_executed 消息");
            Debug.Log($"[ATTACK_FLOW]   - 攻击者ID: {action.characterId}");
            Debug.Log($"[ATTACK_FLOW]   - 目标位置: ({action.targetX}, {action.targetY})");
            Debug.Log($"[ATTACK_FLOW]   - 行动类型: {action.actionType}");

            if (battleUIManager == null)
            {
                Debug.LogError("[ATTACK_FLOW] ERROR: battleUIManager 为 null，无法处理攻击");
                return;
            }

            CharacterBattleData attacker = battleDataManager.GetCharacter(action.characterId);
            if (attacker == null)
            {
                Debug.LogError($"[ATTACK_FLOW] ERROR: 找不到攻击者 {action.characterId}");
                return;
            }

            // The attacker's cell comes from its stored position, which this action has not
            // changed.
            int attackerPositionId = GetPositionId(attacker.positionX, attacker.positionY);
            int targetPositionId = GetPositionId(action.targetX, action.targetY);

            Debug.Log($"[ATTACK_FLOW] Step 2: 定位角色位置");
            Debug.Log($"[ATTACK_FLOW]   - 攻击者位置ID: {attackerPositionId} (坐标: {attacker.positionX}, {attacker.positionY})");
            Debug.Log($"[ATTACK_FLOW]   - 目标位置ID: {targetPositionId} (坐标: {action.targetX}, {action.targetY})");

            Debug.Log($"[ATTACK_FLOW] Step 3: 使用服务器返回的攻击数据");
            int damage = 0;
            int remainingHealth = 0;
            int targetMaxHealth = 0;
            int healthBefore = 0;

            if (resultData != null)
            {
                // finalDamage is used for both the damage number and the local fallback;
                // baseDamage is not.
                damage = resultData.finalDamage;
                healthBefore = resultData.targetInfo?.healthBefore ?? 0;
                remainingHealth = resultData.targetInfo?.healthAfter ?? 0;
                targetMaxHealth = resultData.targetInfo?.maxHealth ?? 0;

                Debug.Log($"[ATTACK_FLOW]   - 解析成功:");
                Debug.Log($"[ATTACK_FLOW]     * 伤害: {damage}");
                Debug.Log($"[ATTACK_FLOW]     * healthBefore: {healthBefore}");
                Debug.Log($"[ATTACK_FLOW]     * healthAfter: {remainingHealth}");
                Debug.Log($"[ATTACK_FLOW]     * maxHealth: {targetMaxHealth}");
            }
            else
            {
                Debug.LogWarning("[ATTACK_FLOW] WARNING: 服务器返回的攻击数据为null");
            }

            // The target is found by the action's cell, not by the heroID in targetInfo.
            CharacterBattleData target = battleDataManager.GetCharacterAtPosition(action.targetX, action.targetY);
            if (target == null)
            {
                Debug.LogError($"[ATTACK_FLOW] ERROR: 找不到目标角色在位置 ({action.targetX}, {action.targetY})");
                return;
            }

            Debug.Log($"[ATTACK_FLOW]   - 找到目标角色: {target.heroID} ({target.displayName})");

            // Both health figures at zero or below are read as absent. Local fallback example:
            // current health 50 and damage 70 give 50 - 70 = -20, clamped to 0, so the target
            // dies. A real kill reported by the server has a positive healthBefore and keeps the
            // server's values.
            if (remainingHealth <= 0 && healthBefore <= 0)
            {
                Debug.LogWarning($"[ATTACK_FLOW] WARNING: 服务器未返回有效血量信息，使用本地计算");
                remainingHealth = target.currentHealth - damage;
                if (remainingHealth < 0) remainingHealth = 0;
                targetMaxHealth = target.maxHealth;
                healthBefore = target.currentHealth;
                Debug.Log($"[ATTACK_FLOW]   - 本地计算结果: {healthBefore} -> {remainingHealth}");
            }

            // A missing maxHealth alone is taken from the character data, whether or not the
            // health figures came from the server.
            if (targetMaxHealth <= 0)
            {
                targetMaxHealth = target.maxHealth;
                Debug.Log($"[ATTACK_FLOW]   - 服务器未返回maxHealth，使用角色数据: {targetMaxHealth}");
            }

            Debug.Log($"[ATTACK_FLOW] Step 4: 更新本地角色数据");
            Debug.Log($"[ATTACK_FLOW]   - 目标: {target.heroID}");
            Debug.Log($"[ATTACK_FLOW]   - 血量变化: {target.currentHealth} -> {remainingHealth}");

            // Health is written here, before the caller's UpdateMapAfterAction runs its death
            // pass.
            target.currentHealth = remainingHealth;

            bool isDead = remainingHealth <= 0;
            if (isDead)
            {
                target.isDead = true;
                Debug.Log($"[ATTACK_FLOW]   - 角色已死亡: {target.heroID}");
            }

            Debug.Log($"[ATTACK_FLOW] Step 5: 调用 UI 显示攻击效果");
            Debug.Log($"[ATTACK_FLOW]   - 播放攻击动画: 位置 {attackerPositionId} -> {targetPositionId}");
            Debug.Log($"[ATTACK_FLOW]   - 显示伤害跳字: {damage}");
            Debug.Log($"[ATTACK_FLOW]   - 更新血条: {remainingHealth}/{targetMaxHealth}");

            battleUIManager.PlayAttackAnimation(attackerPositionId, targetPositionId, damage, remainingHealth, targetMaxHealth);

            if (isDead)
            {
                // A dead target's bar is hidden instead of being drawn at zero.
                battleUIManager.HideHealthBar(targetPositionId);
                Debug.Log($"[ATTACK_FLOW]   - 角色死亡，隐藏血条: 位置 {targetPositionId}");
            }
            else
            {
                battleUIManager.UpdateHealthBar(targetPositionId, remainingHealth, targetMaxHealth, 0, true);
            }

            Debug.Log("╔══════════════════════════════════════════════════════════════╗");
            Debug.Log("║                    【客户端攻击流程完成】                      ║");
            Debug.Log($"║  目标: {target.heroID,-10} 伤害: {damage,-3}  最终血量: {remainingHealth}/{targetMaxHealth,-3}  ║");
            Debug.Log("╚══════════════════════════════════════════════════════════════╝");
        }

        /// <summary>
        /// Turns an arbitrary result object into AttackResult by serializing it with JsonUtility
        /// and parsing the text back as AttackResultData. It returns an AttackResult in every case,
        /// with zero and null fields when the input is null, fails to parse or lacks targetInfo.
        /// </summary>
        private AttackResult ParseAttackResult(object result)
        {
            Debug.Log("[ATTACK_FLOW]   [ParseAttackResult] 开始解析攻击结果...");
            AttackResult attackResult = new AttackResult();

            if (result == null)
            {
                Debug.LogWarning("[ATTACK_FLOW]   [ParseAttackResult] ERROR: 攻击结果为空");
                return attackResult;
            }

            try
            {
                string jsonStr = JsonUtility.ToJson(result);
                Debug.Log($"[ATTACK_FLOW]   [ParseAttackResult] 原始JSON: {jsonStr}");

                AttackResultData resultData = JsonUtility.FromJson<AttackResultData>(jsonStr);
                if (resultData != null)
                {
                    attackResult.damage = resultData.finalDamage;
                    Debug.Log($"[ATTACK_FLOW]   [ParseAttackResult] 解析成功:");
                    Debug.Log($"[ATTACK_FLOW]     - 基础伤害: {resultData.baseDamage}");
                    Debug.Log($"[ATTACK_FLOW]     - 最终伤害: {resultData.finalDamage}");
                    Debug.Log($"[ATTACK_FLOW]     - 伤害类型: {resultData.damageType}");

                    if (resultData.targetInfo != null)
                    {
                        attackResult.targetId = resultData.targetInfo.heroID;
                        attackResult.healthBefore = resultData.targetInfo.healthBefore;
                        attackResult.targetRemainingHealth = resultData.targetInfo.healthAfter;
                        attackResult.targetMaxHealth = resultData.targetInfo.maxHealth;

                        Debug.Log($"[ATTACK_FLOW]   [ParseAttackResult] 目标信息:");
                        Debug.Log($"[ATTACK_FLOW]     - 目标ID: {attackResult.targetId}");
                        Debug.Log($"[ATTACK_FLOW]     - 伤害前血量: {attackResult.healthBefore}");
                        Debug.Log($"[ATTACK_FLOW]     - 伤害后血量: {attackResult.targetRemainingHealth}");
                        Debug.Log($"[ATTACK_FLOW]     - 最大血量: {attackResult.targetMaxHealth}");
                    }
                    else
                    {
                        Debug.LogWarning("[ATTACK_FLOW]   [ParseAttackResult] WARNING: 服务器未返回 targetInfo");
                    }
                }
                else
                {
                    Debug.LogWarning("[ATTACK_FLOW]   [ParseAttackResult] ERROR: 解析结果为null");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ATTACK_FLOW]   [ParseAttackResult] ERROR: 解析失败 - {e.Message}");
            }

            Debug.Log("[ATTACK_FLOW]   [ParseAttackResult] 解析完成");
            return attackResult;
        }

        /// <summary>
        /// Waits a fixed delay, then sends enemy_action_completed if the actor belongs to the other
        /// team. The team check uses the character as stored after the wait. A character no longer
        /// found sends nothing.
        /// </summary>
        private IEnumerator SendActionCompletedAfterAnimation(string battleId, string characterId, ActionType actionType)
        {
            float waitTime = actionType == ActionType.Attack ? 1.0f : 0.5f;

            Debug.Log($"[BattleManager] SendActionCompletedAfterAnimation - 等待 {waitTime} 秒动画播放完成");

            yield return new WaitForSeconds(waitTime);

            CharacterBattleData character = battleDataManager.GetCharacter(characterId);
            if (character != null)
            {
                string myTeam = Battle.BPManager.Instance?.MyTeam ?? "left";
                if (character.team != myTeam)
                {
                    Debug.Log($"[BattleManager] SendActionCompletedAfterAnimation - 发送敌方行动执行完毕消息");
                    SendEnemyActionCompleted(battleId, characterId);
                }
                else
                {
                    Debug.Log($"[BattleManager] SendActionCompletedAfterAnimation - 己方行动，不需要发送执行完毕消息");
                }
            }

            Debug.Log($"[BattleManager] SendActionCompletedAfterAnimation - 执行完毕消息处理完成");
        }

        /// <summary>
        /// Maps the wire type to ActionType without regard to case, so MOVE and move both become
        /// Move. Unknown words become Skip. A null or empty type leaves actionType at the value a
        /// new ActionData has. Coordinates, skillIndex and skipCount are copied as they are.
        /// </summary>
        private ActionData ConvertActionDetailToActionData(ActionDetail detail)
        {
            if (detail == null)
            {
                return null;
            }

            ActionData actionData = new ActionData();

            if (!string.IsNullOrEmpty(detail.type))
            {
                switch (detail.type.ToLower())
                {
                    case "move":
                        actionData.actionType = ActionType.Move;
                        break;
                    case "attack":
                        actionData.actionType = ActionType.Attack;
                        break;
                    case "skill":
                        actionData.actionType = ActionType.Skill;
                        break;
                    case "skip":
                        actionData.actionType = ActionType.Skip;
                        break;
                    default:
                        actionData.actionType = ActionType.Skip;
                        break;
                }
            }

            actionData.targetX = detail.targetX;
            actionData.targetY = detail.targetY;
            actionData.skillIndex = detail.skillIndex;
            actionData.skipCount = detail.skipCount;

            return actionData;
        }

        /// <summary>
        /// Tells the server the client has shown an opposing character's action. The team field
        /// carries the local player's side, not the actor's. Being async void, it returns to its
        /// caller at the first await, and failures of the send are caught and logged here.
        /// </summary>
        private async void SendEnemyActionCompleted(string battleId, string characterId)
        {
            if (WebSocketManager.Instance == null)
            {
                Debug.LogError("[BattleManager] SendEnemyActionCompleted - WebSocketManager未初始化");
                return;
            }

            var request = new EnemyActionCompletedRequest
            {
                type = "enemy_action_completed",
                data = new EnemyActionCompletedData
                {
                    battleId = battleId,
                    characterId = characterId,
                    team = Battle.BPManager.Instance?.MyTeam ?? "left"
                }
            };
            // The JSON text is built only for the log line. Send receives the request object.
            string jsonStr = JsonUtility.ToJson(request);

            Debug.Log($"[BattleManager] SendEnemyActionCompleted - 发送消息: {jsonStr}");

            try
            {
                await WebSocketManager.Instance.Send(request);
                Debug.Log("[BattleManager] SendEnemyActionCompleted - 消息发送成功");
            }
            catch (Exception e)
            {
                Debug.LogError($"[BattleManager] SendEnemyActionCompleted - 发送消息失败: {e.Message}");
            }
        }

        /// <summary>
        /// Reflects an action on the map. A move relocates the character in the UI and then in the
        /// data. Attacks and skills run a death pass, and skips change nothing.
        /// </summary>
        private void UpdateMapAfterAction(ActionData action)
        {
            if (battleUIManager == null || action == null)
            {
                return;
            }

            switch (action.actionType)
            {
                case ActionType.Move:
                    CharacterBattleData character = battleDataManager.GetCharacter(action.characterId);
                    if (character != null)
                    {
                        // The old coordinates are captured before the data update below overwrites
                        // them.
                        int oldX = character.positionX;
                        int oldY = character.positionY;

                        battleUIManager.UpdateCharacterPosition(
                            action.characterId,
                            oldX,
                            oldY,
                            action.targetX,
                            action.targetY
                        );

                        battleDataManager.UpdateCharacterPosition(
                            action.characterId,
                            action.targetX,
                            action.targetY
                        );
                    }
                    break;

                case ActionType.Attack:
                    UpdateDeadCharacters();
                    break;

                case ActionType.Skill:
                    UpdateDeadCharacters();
                    break;
            }
        }

        /// <summary>
        /// Calls HandleCharacterDeath for each character flagged dead, including ones that died in
        /// earlier actions, so it runs again for them on every attack or skill.
        /// </summary>
        private void UpdateDeadCharacters()
        {
            if (battleUIManager == null || battleDataManager == null)
            {
                return;
            }

            List<CharacterBattleData> allCharacters = battleDataManager.GetAllCharacters();
            foreach (var character in allCharacters)
            {
                if (character.isDead)
                {
                    battleUIManager.HandleCharacterDeath(character.heroID);
                }
            }
        }

        /// <summary>
        /// turn_end is only logged; it changes no state.
        /// </summary>
        private void HandleTurnEnd(string data)
        {
            TurnEndData turnData = JsonUtility.FromJson<TurnEndData>(data);
            Debug.Log($"[BattleManager] 回合结束: {turnData.characterId}");
        }

        /// <summary>
        /// Shows the server's action bar. Without a data manager it gives up. Without a UI manager
        /// it keeps the parsed data and tries once more after half a second.
        /// </summary>
        private void HandleActionBarUpdated(string data)
        {
            ActionBarData actionBarData = JsonUtility.FromJson<ActionBarData>(data);
            if (actionBarData?.characters == null)
            {
                Debug.LogWarning("[BattleManager] 行动条数据为空");
                return;
            }

            Debug.Log($"[BattleManager] 行动条更新: {actionBarData.characters.Length} 个角色");

            if (!EnsureBattleDataManager())
            {
                Debug.LogError("[BattleManager] battleDataManager为null，无法更新行动条");
                return;
            }

            if (!EnsureBattleUIManager())
            {
                Debug.LogWarning("[BattleManager] battleUIManager为null，无法更新行动条UI，将在Start后重试");
                StartCoroutine(DelayedUpdateActionBar(actionBarData));
                return;
            }

            UpdateActionBarUI(actionBarData);
        }

        private IEnumerator DelayedUpdateActionBar(ActionBarData actionBarData)
        {
            yield return new WaitForSeconds(0.5f);
            if (EnsureBattleUIManager())
            {
                UpdateActionBarUI(actionBarData);
            }
            else
            {
                Debug.LogError("[BattleManager] 延迟后battleUIManager仍为null，无法更新行动条UI");
            }
        }

        /// <summary>
        /// Converts server entries into ActionBarItemData that share the payload's global value and
        /// priority. A team or priority string other than left becomes the right side, and no entry
        /// is marked as the current turn.
        /// </summary>
        private void UpdateActionBarUI(ActionBarData actionBarData)
        {
            List<ActionBarItemData> actionBarCharacters = new List<ActionBarItemData>();
            foreach (var c in actionBarData.characters)
            {
                if (c != null)
                {
                    TeamSide team = c.team == "left" ? TeamSide.Left : TeamSide.Right;
                    float remainingGlobal = c.nextActionValue - actionBarData.globalActionValue;
                    Sprite avatar = CharacterAvatarManager.Instance?.GetAvatar(c.heroID);
                    actionBarCharacters.Add(new ActionBarItemData
                    {
                        heroID = c.heroID,
                        displayName = c.displayName,
                        team = team,
                        actionValue = c.nextActionValue,
                        currentGlobalValue = actionBarData.globalActionValue,
                        currentSpeed = c.speed,
                        priority = actionBarData.priority == "left" ? TeamSide.Left : TeamSide.Right,
                        isCurrentTurn = false,
                        characterSprite = avatar
                    });
                    Debug.Log($"[BattleManager] 行动条项: {c.displayName}, 队伍: {team}, 速度: {c.speed}, 下次行动值: {c.nextActionValue}, 剩余: {remainingGlobal}, 头像: {(avatar != null ? "有" : "无")}");
                }
            }

            Debug.Log($"[BattleManager] action_bar_updated 排序前:");
            for (int i = 0; i < actionBarCharacters.Count; i++)
            {
                var c = actionBarCharacters[i];
                float remainingGlobal = c.actionValue - c.currentGlobalValue;
                Debug.Log($"[BattleManager] [{i}] {c.displayName}: 剩余行动值={remainingGlobal:F3}, 速度={c.currentSpeed}, 队伍={c.team}, 优先权={c.priority}");
            }

            // Since isCurrentTurn is false here, canAct reduces to speed above zero, so zero-speed
            // entries sink to the end. The rest follows the same order as
            // UpdateActionBarForTurnStart. Example: an entry with speed 0 and 5 remaining sorts
            // after one with speed 90 and 30 remaining.
            actionBarCharacters.Sort((a, b) =>
            {
                bool canActA = (a.currentSpeed > 0 || a.isCurrentTurn);
                bool canActB = (b.currentSpeed > 0 || b.isCurrentTurn);

                if (canActA && !canActB) return -1;
                if (!canActA && canActB) return 1;

                float remainingGlobalA = a.actionValue - a.currentGlobalValue;
                float remainingGlobalB = b.actionValue - b.currentGlobalValue;
                int compareRemaining = remainingGlobalA.CompareTo(remainingGlobalB);
                if (compareRemaining != 0) return compareRemaining;

                int compareSpeed = a.currentSpeed.CompareTo(b.currentSpeed);
                if (compareSpeed != 0) return compareSpeed;

                if (a.team == b.team) return 0;
                if (a.priority == TeamSide.Left)
                    return a.team == TeamSide.Left ? -1 : 1;
                else
                    return a.team == TeamSide.Right ? -1 : 1;
            });

            Debug.Log($"[BattleManager] action_bar_updated 排序后:");
            for (int i = 0; i < actionBarCharacters.Count; i++)
            {
                var c = actionBarCharacters[i];
                float remainingGlobal = c.actionValue - c.currentGlobalValue;
                Debug.Log($"[BattleManager] [{i}] {c.displayName}: 剩余行动值={remainingGlobal:F3}, 速度={c.currentSpeed}, 队伍={c.team}");
            }

            battleUIManager.ShowActionBar(actionBarCharacters);
        }

        /// <summary>
        /// Handles the server asking the local player to choose which character acts. It stores the
        /// battle ID, moves the candidates up the action bar and shows the choice panel. The player
        /// then clicks a candidate's cell, which is mapped back to its heroID and sent as
        /// select_character.
        /// </summary>
        private void HandleSelectActionCharacter(string data)
        {
            Debug.Log("[BattleManager] HandleSelectActionCharacter - 开始处理选择行动角色");
            SelectActionCharacterData selectCharacterData = JsonUtility.FromJson<SelectActionCharacterData>(data);
            if (selectCharacterData == null || selectCharacterData.candidates == null)
            {
                Debug.LogError("[BattleManager] HandleSelectActionCharacter - 解析数据失败");
                return;
            }
            Debug.Log($"[BattleManager] HandleSelectActionCharacter - 候选角色数量: {selectCharacterData.candidates.Length}");
            if (!string.IsNullOrEmpty(selectCharacterData.battleId)) battleDataManager.SetBattleId(selectCharacterData.battleId);

            // 将候选角色移到行动条最前面
            if (UI.ActionBarController.Instance != null)
            {
                Debug.Log($"[BattleManager] 将候选角色移到行动条最前面");
                // Walking the candidates from last to first makes the first candidate the last one
                // brought forward.
                for (int i = selectCharacterData.candidates.Length - 1; i >= 0; i--)
                {
                    var candidate = selectCharacterData.candidates[i];
                    if (!string.IsNullOrEmpty(candidate.heroID))
                    {
                        UI.ActionBarController.Instance.BringCharacterToFront(candidate.heroID);
                    }
                }
            }

            battleUIManager.ShowSelectActionCharacterPanel();

            // Candidates without a position get no cell, so they cannot be chosen by clicking.
            List<int> candidatePositionIds = new List<int>();

            foreach (var candidate in selectCharacterData.candidates)
            {
                if (candidate.position != null)
                {
                    int positionId = GetPositionId(candidate.position.x, candidate.position.y);
                    candidatePositionIds.Add(positionId);
                    Debug.Log($"[BattleManager] HandleSelectActionCharacter - 候选角色: {candidate.heroID}, 位置: ({candidate.position.x}, {candidate.position.y}), positionId: {positionId}");
                }
            }

            battleUIManager.StartCharacterSelectionByPosition(candidatePositionIds, (selectedPositionId) =>
            {
                Debug.Log($"[BattleManager] HandleSelectActionCharacter - 选中位置: {selectedPositionId}");

                string selectedCharacterId = "";

                // The click is matched by cell id. If two candidates share a cell, the first in
                // the list wins.
                foreach (var candidate in selectCharacterData.candidates)
                {
                    if (candidate.position != null)
                    {
                        if (GetPositionId(candidate.position.x, candidate.position.y) == selectedPositionId)
                        {
                            selectedCharacterId = candidate.heroID;
                            break;
                        }
                    }
                }

                // A cell that matches no candidate is logged and nothing is sent.
                if (!string.IsNullOrEmpty(selectedCharacterId))
                {
                    Debug.Log($"[BattleManager] HandleSelectActionCharacter - 选中角色: {selectedCharacterId}");
                    SelectActionCharacter(selectedCharacterId);
                }
                else
                {
                    Debug.LogError("[BattleManager] HandleSelectActionCharacter - 无法找到选中的角色ID");
                }
            });
        }

        /// <summary>
        /// When another team is choosing, the enemy-choosing panel is shown; when the local team
        /// is, the server's message is shown instead. A missing selectingTeam differs from the
        /// local side and so shows the enemy panel.
        /// </summary>
        private void HandleWaitingForSelection(string data)
        {
            WaitingForSelectionData waitingData = JsonUtility.FromJson<WaitingForSelectionData>(data);
            Debug.Log($"[BattleManager] HandleWaitingForSelection - 收到等待选择消息: {waitingData.message}, selectingTeam: {waitingData.selectingTeam}");

            string myTeam = Battle.BPManager.Instance?.MyTeam ?? "left";

            if (waitingData.selectingTeam != myTeam)
            {
                Debug.Log($"[BattleManager] HandleWaitingForSelection - 对方正在选择，显示选择面板");
                battleUIManager.ShowEnemySelectingPanel();
            }
            else
            {
                Debug.Log($"[BattleManager] HandleWaitingForSelection - 我方正在选择，显示等待消息");
                battleUIManager.ShowWaitingMessage(waitingData.message);
            }
        }

        /// <summary>
        /// Starts action selection from cells the server computed, with no local filtering. Nothing
        /// happens unless an earlier turn_start set an active character. The origin cell uses
        /// positionX and positionY, not position.
        /// </summary>
        private void HandleValidPositions(string data)
        {
            ValidPositionsData validPositionsData = JsonUtility.FromJson<ValidPositionsData>(data);

            var moveablePositions = new List<int>();
            var attackablePositions = new List<int>();

            if (validPositionsData.movePositions != null)
            {
                foreach (var pos in validPositionsData.movePositions)
                {
                    moveablePositions.Add(GetPositionId(pos.x, pos.y));
                }
            }

            if (validPositionsData.attackPositions != null)
            {
                foreach (var pos in validPositionsData.attackPositions)
                {
                    attackablePositions.Add(GetPositionId(pos.x, pos.y));
                }
            }

            if (currentActiveCharacter != null)
            {
                int currentPositionId = GetPositionId(currentActiveCharacter.positionX, currentActiveCharacter.positionY);

                battleUIManager.StartActionSelection(
                    currentPositionId,
                    moveablePositions,
                    attackablePositions,
                    (selectedPositionId, actionType) =>
                    {
                        HandleActionSelectionResult(selectedPositionId, actionType);
                    }
                );
            }
        }

        /// <summary>
        /// Turns a clicked cell back into coordinates and sends the action. Cell 10 gives x = 10 /
        /// 3 = 3 and y = 10 % 3 = 1, the inverse of GetPositionId. Map action types other than
        /// Move, Attack and Skip also become Skip.
        /// </summary>
        private void HandleActionSelectionResult(int selectedPositionId, Map.ActionType mapActionType)
        {
            if (currentActiveCharacter == null)
            {
                return;
            }

            int selectedX = selectedPositionId / 3;
            int selectedY = selectedPositionId % 3;

            ActionData action = new ActionData();
            action.characterId = currentActiveCharacter.heroID;
            action.targetX = selectedX;
            action.targetY = selectedY;

            switch (mapActionType)
            {
                case Map.ActionType.Move:
                    action.actionType = ActionType.Move;
                    break;
                case Map.ActionType.Attack:
                    action.actionType = ActionType.Attack;
                    break;
                case Map.ActionType.Skip:
                    action.actionType = ActionType.Skip;
                    break;
                default:
                    action.actionType = ActionType.Skip;
                    break;
            }

            ExecuteAction(currentActiveCharacter.heroID, action);
        }

        /// <summary>
        /// Asks the server for a character's legal cells. valid_positions messages are handled by
        /// HandleValidPositions. The request is an anonymous object, not one of the typed request
        /// classes.
        /// </summary>
        private async void RequestValidPositions(string characterId)
        {
            if (WebSocketManager.Instance == null)
            {
                return;
            }

            var message = new
            {
                type = "request_valid_positions",
                data = new
                {
                    battleId = battleDataManager.GetBattleId(),
                    characterId = characterId
                }
            };

            await WebSocketManager.Instance.Send(message);
        }

        /// <summary>
        /// Merges a server character snapshot into local data and opens the detail panel. A
        /// non-empty error or a missing character stops both steps.
        /// </summary>
        private void HandleCharacterDetails(string data)
        {
            Debug.Log("[BattleManager] HandleCharacterDetails - 开始处理角色详情");
            CharacterDetailsData details = JsonUtility.FromJson<CharacterDetailsData>(data);

            if (details == null)
            {
                Debug.LogError("[BattleManager] HandleCharacterDetails - 解析角色详情数据失败");
                return;
            }

            if (!string.IsNullOrEmpty(details.error))
            {
                Debug.LogError($"[BattleManager] HandleCharacterDetails - 服务器返回错误: {details.error}");
                return;
            }

            if (details.character == null)
            {
                Debug.LogError("[BattleManager] HandleCharacterDetails - 角色数据为空");
                return;
            }

            string heroID = details.character.heroID;
            Debug.Log($"[BattleManager] HandleCharacterDetails - 收到角色详情: {heroID}");

            UpdateCharacterDataFromServer(details.character);

            if (battleUIManager != null)
            {
                battleUIManager.ShowCharacterDetails(details.character);
                Debug.Log($"[BattleManager] HandleCharacterDetails - 已显示角色详情面板: {heroID}");
            }
            else
            {
                Debug.LogWarning("[BattleManager] HandleCharacterDetails - battleUIManager为null，无法显示角色详情");
            }
        }

        /// <summary>
        /// Copies server fields onto the local character with the same heroID. A character not
        /// already known locally is not added. Stat blocks, effects and skills are copied only when
        /// present, while displayName, team and isDead are overwritten even when the server left
        /// them empty or false.
        /// </summary>
        private void UpdateCharacterDataFromServer(CharacterBattleData serverData)
        {
            if (serverData == null)
            {
                return;
            }

            CharacterBattleData localData = battleDataManager.GetCharacter(serverData.heroID);

            if (localData == null)
            {
                Debug.LogWarning($"[BattleManager] UpdateCharacterDataFromServer - 本地找不到角色: {serverData.heroID}");
                return;
            }

            Debug.Log($"[BattleManager] UpdateCharacterDataFromServer - 更新角色数据: {serverData.heroID}");

            // currentStats fills the current values and baseStats the maximum values.
            if (serverData.currentStats != null)
            {
                localData.currentSpeed = serverData.currentStats.speed;
                localData.currentHealth = serverData.currentStats.health;
                localData.currentAttack = serverData.currentStats.attack;
                localData.currentDefense = serverData.currentStats.defense;
                Debug.Log($"[BattleManager] 更新当前属性: HP={localData.currentHealth}, ATK={localData.currentAttack}, DEF={localData.currentDefense}, SPD={localData.currentSpeed}");
            }

            if (serverData.baseStats != null)
            {
                localData.maxSpeed = serverData.baseStats._maxSpeed;
                localData.maxHealth = serverData.baseStats._maxHealth;
                localData.maxAttack = serverData.baseStats._maxAttack;
                localData.maxDefense = serverData.baseStats._maxDefense;
                Debug.Log($"[BattleManager] 更新最大属性: HP={localData.maxHealth}, ATK={localData.maxAttack}, DEF={localData.maxDefense}, SPD={localData.maxSpeed}");
            }

            if (serverData.effects != null)
            {
                localData.effects = serverData.effects;
                Debug.Log($"[BattleManager] UpdateCharacterDataFromServer - 更新效果列表: {serverData.effects.Count}个效果");
            }

            if (serverData.skills != null)
            {
                localData.skills = serverData.skills;
                Debug.Log($"[BattleManager] UpdateCharacterDataFromServer - 更新技能列表: {serverData.skills.Count}个技能");
            }

            localData.displayName = serverData.displayName;
            localData.team = serverData.team;
            localData.isDead = serverData.isDead;

            Debug.Log($"[BattleManager] UpdateCharacterDataFromServer - 角色数据更新完成: {serverData.heroID}");
        }

        /// <summary>
        /// Passes markers straight to the UI. The data side does not store them.
        /// </summary>
        private void HandleCharacterMarkers(string data)
        {
            Debug.Log("[BattleManager] HandleCharacterMarkers - 开始处理角色标记");
            var markersData = JsonUtility.FromJson<CharacterMarkersData>(data);

            if (markersData == null)
            {
                Debug.LogError("[BattleManager] HandleCharacterMarkers - 解析角色标记数据失败");
                return;
            }

            string characterId = markersData.characterId;
            Debug.Log($"[BattleManager] HandleCharacterMarkers - 收到角色标记: {characterId}");

            if (battleUIManager != null)
            {
                battleUIManager.OnCharacterMarkersReceived(characterId, markersData);
            }
            else
            {
                Debug.LogWarning("[BattleManager] HandleCharacterMarkers - battleUIManager为null，无法传递标记信息");
            }
        }

        /// <summary>
        /// Only sets isBattleStarted. HandleBattleStateUpdate starts BattleLoop only while that
        /// flag is false, so if battle_started arrives first, no BattleLoop is started for this
        /// battle.
        /// </summary>
        private void HandleBattleStarted(string data)
        {
            BattleStartedData startedData = JsonUtility.FromJson<BattleStartedData>(data);
            if (startedData == null)
            {
                Debug.LogError("[BattleManager] 解析battle_started数据失败");
                return;
            }

            Debug.Log($"[BattleManager] 战斗开始: {startedData.battleId}, 消息: {startedData.message}");
            isBattleStarted = true;
        }

        /// <summary>
        /// Places both teams' characters on the map from the stored team lists.
        /// </summary>
        private void InitializeMapCharacters()
        {
            if (battleUIManager == null || battleDataManager == null)
            {
                return;
            }

            battleUIManager.UpdateMapCharacters(battleDataManager.GetLeftTeam(), battleDataManager.GetRightTeam());
            Debug.Log("[BattleManager] 地图角色显示已初始化");
        }

        /// <summary>
        /// One retry of the first-snapshot UI setup, half a second later. It does not set
        /// isMapInitialized.
        /// </summary>
        private IEnumerator DelayedInitializeBattleUI()
        {
            yield return new WaitForSeconds(0.5f);
            if (EnsureBattleUIManager())
            {
                InitializeMapCharacters();
                battleUIManager.InitializeHealthBars(battleDataManager.GetAllCharacters());
                battleUIManager.ShowBattleUI();
                Debug.Log("[BattleManager] 延迟初始化战斗UI完成");
            }
            else
            {
                Debug.LogError("[BattleManager] 延迟后battleUIManager仍为null，无法初始化战斗UI");
            }
        }

        /// <summary>
        /// Shows the server's error text as a failed result. currentAction is left as it is.
        /// </summary>
        private void HandleActionError(string data)
        {
            ActionErrorData errorData = JsonUtility.FromJson<ActionErrorData>(data);
            ActionResult result = new ActionResult
            {
                success = false,
                message = errorData.error
            };
            battleUIManager.ShowActionResult(result);
        }

        /// <summary>
        /// Records an attack_info message. It keeps the attack as currentAttackInfo, raises
        /// OnAttackInfoReceived, applies the remaining health and death flag to the target and
        /// updates its bar. It then subscribes to the UI's animation-complete event so the attack
        /// can be acknowledged.
        /// </summary>
        private void HandleAttackInfo(string data)
        {
            AttackInfoData attackInfo = JsonUtility.FromJson<AttackInfoData>(data);

            if (attackInfo == null)
            {
                Debug.LogError("[BattleManager] 解析 attack_info 失败");
                return;
            }

            Debug.Log($"[BattleManager] 收到攻击信息: {attackInfo.sourceName} -> {attackInfo.targetName}, 伤害: {attackInfo.damage}");

            currentAttackInfo = attackInfo;
            OnAttackInfoReceived?.Invoke(attackInfo);

            // The target here is found by ID, unlike HandleAttackAction, which finds it by cell.
            CharacterBattleData target = battleDataManager.GetCharacter(attackInfo.targetId);
            if (target != null)
            {
                target.currentHealth = attackInfo.targetRemainingHealth;

                if (target.currentHealth <= 0)
                {
                    target.isDead = true;
                    Debug.Log($"[BattleManager] 角色死亡: {attackInfo.targetId}");
                }

                // The bar's cell comes from the target's stored position.
                int targetPositionId = GetPositionId(target.positionX, target.positionY);
                battleUIManager.UpdateHealthBar(targetPositionId, attackInfo.targetRemainingHealth, attackInfo.targetMaxHealth, 0f, true);
                Debug.Log($"[BattleManager] 更新血条显示: {attackInfo.targetId} 在位置 {targetPositionId}, 血量: {attackInfo.targetRemainingHealth}/{attackInfo.targetMaxHealth}");
            }
            else
            {
                Debug.LogWarning($"[BattleManager] 找不到目标角色: {attackInfo.targetId}");
            }

            battleUIManager.ShowAttackInfo(attackInfo);

            // Removing before adding keeps a single subscription even when several attack_info
            // messages arrive before an animation completes.
            battleUIManager.OnAttackAnimationComplete -= OnAttackAnimationFinished;
            battleUIManager.OnAttackAnimationComplete += OnAttackAnimationFinished;
        }

        /// <summary>
        /// Completions for other attack IDs are ignored and the handler stays subscribed. A match
        /// unsubscribes and sends the acknowledgement.
        /// </summary>
        private void OnAttackAnimationFinished(string attackId)
        {
            if (currentAttackInfo != null && currentAttackInfo.attackId == attackId)
            {
                Debug.Log($"[BattleManager] 攻击动画完成: {attackId}");
                battleUIManager.OnAttackAnimationComplete -= OnAttackAnimationFinished;
                SendAttackAnimationComplete(attackId);
            }
        }

        /// <summary>
        /// sourceId and targetId are read from currentAttackInfo while the message is built, before
        /// the await.
        /// </summary>
        private async void SendAttackAnimationComplete(string attackId)
        {
            if (WebSocketManager.Instance == null)
            {
                return;
            }

            var message = new AttackAnimationCompleteRequest
            {
                type = "attack_animation_complete",
                data = new AttackAnimationCompleteData
                {
                    battleId = battleDataManager.GetBattleId(),
                    attackId = attackId,
                    sourceId = currentAttackInfo?.sourceId,
                    targetId = currentAttackInfo?.targetId
                }
            };

            await WebSocketManager.Instance.Send(message);
            Debug.Log($"[BattleManager] 发送攻击动画完成确认: {attackId}");
        }

        /// <summary>
        /// Server notice that an attack animation finished. Listeners get the attackId before the
        /// current attack is cleared.
        /// </summary>
        private void HandleAttackAnimationFinished(string data)
        {
            AttackAnimationFinishedData finishedData = JsonUtility.FromJson<AttackAnimationFinishedData>(data);
            if (finishedData == null) return;

            Debug.Log($"[BattleManager] 收到攻击动画完成通知: {finishedData.attackId}");
            OnAttackAnimationFinishedEvent?.Invoke(finishedData.attackId);
            currentAttackInfo = null;
        }

        /// <summary>
        /// A successful selection hides the choice panel. A failure shows the error and leaves the
        /// panel open.
        /// </summary>
        private void HandleActionCharacterSelected(string data)
        {
            Debug.Log("[BattleManager] HandleActionCharacterSelected - 收到角色选择确认");

            ActionCharacterSelectedData selectedData = JsonUtility.FromJson<ActionCharacterSelectedData>(data);

            if (selectedData == null)
            {
                Debug.LogError("[BattleManager] HandleActionCharacterSelected - 解析数据失败");
                return;
            }

            if (selectedData.success)
            {
                Debug.Log($"[BattleManager] HandleActionCharacterSelected - 角色选择成功: {selectedData.characterId}");

                if (battleUIManager != null)
                {
                    battleUIManager.HideSelectActionCharacterPanel();
                }
            }
            else
            {
                Debug.LogError($"[BattleManager] HandleActionCharacterSelected - 角色选择失败: {selectedData.error}");

                if (battleUIManager != null)
                {
                    ActionResult errorResult = new ActionResult
                    {
                        success = false,
                        message = "选择角色失败: " + selectedData.error
                    };
                    battleUIManager.ShowActionResult(errorResult);
                }
            }
        }

        /// <summary>
        /// Sets up the battle locally and shows the UI, then asks the server to start it, sending
        /// only each team's hero IDs. Without a WebSocketManager the local setup still happens but
        /// nothing is sent. leftTeam and rightTeam must not be null, since ConvertAll is called on
        /// them.
        /// </summary>
        public async void StartBattle(string battleId, List<CharacterBattleData> leftTeam, List<CharacterBattleData> rightTeam)
        {
            battleDataManager.InitializeBattle(battleId, leftTeam, rightTeam);
            battleUIManager.ShowBattleUI();

            var battleRequest = new
            {
                type = "start_battle",
                data = new
                {
                    battleId = battleId,
                    leftTeam = leftTeam.ConvertAll(c => c.heroID),
                    rightTeam = rightTeam.ConvertAll(c => c.heroID)
                }
            };

            if (WebSocketManager.Instance != null)
            {
                await WebSocketManager.Instance.Send(battleRequest);
            }
        }

        /// <summary>
        /// Polls the stored battle state every 0.1 seconds and ends once it is no longer
        /// InProgress. It does nothing else on each tick.
        /// </summary>
        private IEnumerator BattleLoop()
        {
            while (battleDataManager.GetBattleState() == BattleState.InProgress)
            {
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Waits one second and finishes.
        /// </summary>
        private IEnumerator WaitForAIAction()
        {
            yield return new WaitForSeconds(1.0f);
        }

        /// <summary>
        /// Sends an execute_action request for characterId. The type is the lowercase enum name,
        /// the same words ConvertActionDetailToActionData reads back. Without a WebSocketManager or
        /// a battle ID nothing is sent. The outcome arrives later as action_executed or
        /// action_error.
        /// </summary>
        public async void ExecuteAction(string characterId, ActionData action)
        {
            if (WebSocketManager.Instance == null)
            {
                Debug.LogError("[BattleManager] WebSocketManager未初始化");
                return;
            }

            string battleId = battleDataManager.GetBattleId();
            if (string.IsNullOrEmpty(battleId))
            {
                Debug.LogError("[BattleManager] ExecuteAction - battleId为空");
                return;
            }

            Debug.Log($"[BattleManager] ExecuteAction - 发送行动请求: characterId={characterId}, actionType={action.actionType}, target=({action.targetX}, {action.targetY})");

            var request = new ExecuteActionRequest
            {
                type = "execute_action",
                data = new ExecuteActionData
                {
                    battleId = battleId,
                    characterId = characterId,
                    action = new ActionDetail
                    {
                        type = action.actionType.ToString().ToLower(),
                        targetX = action.targetX,
                        targetY = action.targetY,
                        skillIndex = action.skillIndex,
                        skipCount = action.skipCount
                    }
                }
            };

            // The JSON text is built only for the log line. Send receives the request object.
            string jsonStr = JsonUtility.ToJson(request);
            Debug.Log($"[BattleManager] ExecuteAction - 发送的JSON: {jsonStr}");

            await WebSocketManager.Instance.Send(request);
        }

        /// <summary>
        /// Stores the action and, when both it and an active character exist, sends it at once for
        /// that character. The action's own characterId is not used for the send.
        /// </summary>
        public void SetCurrentAction(ActionData action)
        {
            currentAction = action;

            if (currentAction != null && currentActiveCharacter != null)
            {
                ExecuteAction(currentActiveCharacter.heroID, currentAction);
            }
        }

        public CharacterBattleData GetCurrentActiveCharacter()
        {
            return currentActiveCharacter;
        }

        /// <summary>
        /// Sends the player's choice from HandleSelectActionCharacter. A missing WebSocketManager,
        /// data manager or battle ID stops it before sending. action_character_selected carries the
        /// server's answer.
        /// </summary>
        public async void SelectActionCharacter(string characterId)
        {
            if (WebSocketManager.Instance == null)
            {
                Debug.LogError("[BattleManager] WebSocketManager未初始化");
                return;
            }

            string battleId = battleDataManager?.GetBattleId();
            if (string.IsNullOrEmpty(battleId))
            {
                Debug.LogError("[BattleManager] SelectActionCharacter - 战斗ID为空，无法发送选择请求");
                return;
            }

            Debug.Log($"[BattleManager] SelectActionCharacter - 发送选择角色请求: {characterId}, 战斗ID: {battleId}");

            var request = new SelectCharacterRequest
            {
                type = "select_character",
                data = new SelectCharacterRequestData
                {
                    battleId = battleId,
                    characterId = characterId
                }
            };

            string jsonStr = JsonUtility.ToJson(request);
            Debug.Log($"[BattleManager] SelectActionCharacter - 发送的JSON: {jsonStr}");

            await WebSocketManager.Instance.Send(request);
            Debug.Log($"[BattleManager] SelectActionCharacter - 选择角色请求已发送: {characterId}");
        }

        /// <summary>
        /// Numbers cells by column, 3 cells per column: (0,0) is 0, (1,0) is 3 and (4,2) is 4 * 3 +
        /// 2 = 14. HandleActionSelectionResult reverses it with / 3 and % 3, which holds only while
        /// y stays between 0 and 2.
        /// </summary>
        private int GetPositionId(int x, int y)
        {
            return x * 3 + y;
        }

        /// <summary>
        /// Only defers to the base singleton's OnDestroy.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
