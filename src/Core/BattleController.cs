/*
 * Runs one turn-based battle as a chain of coroutines on a scene singleton. StartBattle builds
 * both teams, places them on the grid and draws their health bars. It then repeats turns until the
 * data manager reports the battle over, and finally announces the winner. Each turn is TurnStart,
 * an optional wait for an action, then TurnEnd. currentPhase is the shared state that links them:
 * the turn waits until ProcessAction, started by an outside ExecuteAction call, sets the phase to
 * TurnEnd. Grid cells are addressed by the id x * 3 + y for the map, the health bars and the data
 * manager's coordinates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Summon3D.Map;
using Summon3D.UI;

namespace Summon3D.Core
{
    public class BattleController : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; cleared in OnDestroy only by that same instance.
        /// </summary>
        public static BattleController Instance { get; private set; }

        [Header("战斗组件引用")]
        [SerializeField] private BattleMapController battleMapController;
        [SerializeField] private BattleUIController battleUIController;
        [SerializeField] private BattleDataManager battleDataManager;

        [Header("战斗设置")]
        [SerializeField] private float turnStartDelay = 0.5f;
        [SerializeField] private float actionProcessDelay = 0.3f;
        [SerializeField] private float turnEndDelay = 0.5f;

        /// <summary>
        /// Drives the turn cycle: WaitForAction polls it for TurnEnd, ExecuteAction accepts input
        /// only in WaitingAction, and ProcessTurn reads it to decide whether to wait at all.
        /// </summary>
        private BattlePhase currentPhase;
        private string currentBattleId;
        /// <summary>
        /// Character whose turn it is; null when the data manager had no one to act, and TurnEnd
        /// still logs and raises OnTurnEnd with that null.
        /// </summary>
        private CharacterBattleData currentActiveCharacter;
        private bool isPlayerTurn;

        /// <summary>
        /// Raised in this order within a turn: OnTurnStart, OnWaitingAction, OnActionExecuted (only
        /// once an action is submitted), then OnTurnEnd; a skipped turn or a turn with no character
        /// raises only OnTurnEnd.
        /// </summary>
        public event Action<CharacterBattleData> OnTurnStart;
        public event Action<CharacterBattleData> OnWaitingAction;
        public event Action<ActionData, ActionResult> OnActionExecuted;
        public event Action<CharacterBattleData> OnTurnEnd;
        public event Action<TeamSide> OnBattleEnd;
        public event Action OnBattleInitialized;

        private void Awake()
        {
            // A second controller destroys its own GameObject and returns early, so it never looks
            // up components.
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
                return;
            }

            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Only unassigned references are searched for; if no such object exists in the scene
            // the field stays null.
            if (battleMapController == null)
            {
                battleMapController = FindObjectOfType<BattleMapController>();
            }

            if (battleUIController == null)
            {
                battleUIController = FindObjectOfType<BattleUIController>();
            }

            if (battleDataManager == null)
            {
                battleDataManager = FindObjectOfType<BattleDataManager>();
            }
        }

        /// <summary>
        /// Returns at once; the battle runs as a coroutine on this component, so deactivating or
        /// destroying its GameObject stops the battle.
        /// </summary>
        public void StartBattle(string battleId, string[] leftTeamIds, string[] rightTeamIds)
        {
            StartCoroutine(BattleFlow(battleId, leftTeamIds, rightTeamIds));
        }

        private IEnumerator BattleFlow(string battleId, string[] leftTeamIds, string[] rightTeamIds)
        {
            currentBattleId = battleId;

            // Each setup step finishes before the next starts, so the map and UI read characters
            // the data manager already holds.
            yield return StartCoroutine(InitializeBattleData(leftTeamIds, rightTeamIds));

            yield return StartCoroutine(InitializeBattleMap());

            yield return StartCoroutine(InitializeBattleUI());

            OnBattleInitialized?.Invoke();

            // Checked before every turn, including the first; the loop ends as soon as the state
            // leaves InProgress or CheckBattleEnd returns true, and EndBattle then runs once.
            while (battleDataManager.GetBattleState() == BattleState.InProgress && !battleDataManager.CheckBattleEnd())
            {
                yield return StartCoroutine(ProcessTurn());
            }

            yield return StartCoroutine(EndBattle());
        }

        /// <summary>
        /// Fetches characters one at a time, waiting for each before the next, so each list keeps
        /// the order of its ids. Entries whose fetch yields null are dropped, and the data manager
        /// gets both teams only after all fetches finish.
        /// </summary>
        private IEnumerator InitializeBattleData(string[] leftTeamIds, string[] rightTeamIds)
        {
            List<CharacterBattleData> leftTeam = new List<CharacterBattleData>();
            List<CharacterBattleData> rightTeam = new List<CharacterBattleData>();

            foreach (var characterId in leftTeamIds)
            {
                yield return StartCoroutine(FetchCharacterData(characterId, TeamSide.Left, (charData) =>
                {
                    if (charData != null)
                    {
                        leftTeam.Add(charData);
                    }
                }));
            }

            foreach (var characterId in rightTeamIds)
            {
                yield return StartCoroutine(FetchCharacterData(characterId, TeamSide.Right, (charData) =>
                {
                    if (charData != null)
                    {
                        rightTeam.Add(charData);
                    }
                }));
            }

            battleDataManager.InitializeBattle(currentBattleId, leftTeam, rightTeam);

            yield return null;
        }

        private IEnumerator FetchCharacterData(string characterId, TeamSide teamSide, System.Action<CharacterBattleData> onComplete)
        {
            // Builds the character from its id alone: the id doubles as display name, the team
            // string is "left" or "right" to match GetTeamSide, and every current stat starts
            // equal to its max.
            var charData = new CharacterBattleData
            {
                heroID = characterId,
                displayName = characterId,
                team = teamSide == TeamSide.Left ? "left" : "right",
                currentSpeed = 10,
                currentHealth = 100,
                currentAttack = 20,
                currentDefense = 10,
                maxSpeed = 10,
                maxHealth = 100,
                maxAttack = 20,
                maxDefense = 10
            };

            // The callback fires only after this 0.1 s delay, so each id adds at least 0.1 s to
            // setup; three ids per side take at least 0.6 s.
            yield return new WaitForSeconds(0.1f);

            onComplete?.Invoke(charData);
        }

        /// <summary>
        /// Sends the id lists to the map, then fills fixed slots in the order the data manager
        /// returns characters. Left characters take cells 0 to 8 and right ones cells 9 to 14; any
        /// characters past those counts get no cell.
        /// </summary>
        private IEnumerator InitializeBattleMap()
        {
            if (battleMapController == null) yield break;

            List<CharacterBattleData> allCharacters = battleDataManager.GetAllCharacters();

            List<string> leftTeamCharacters = new List<string>();
            List<string> rightTeamCharacters = new List<string>();

            foreach (var character in allCharacters)
            {
                if (character.GetTeamSide() == TeamSide.Left)
                {
                    leftTeamCharacters.Add(character.heroID);
                }
                else if (character.GetTeamSide() == TeamSide.Right)
                {
                    rightTeamCharacters.Add(character.heroID);
                }
            }

            battleMapController.InitializeBattle(leftTeamCharacters.ToArray(), rightTeamCharacters.ToArray());

            int leftTeamIndex = 0;
            int rightTeamIndex = 0;
            int[] leftTeamPositions = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
            int[] rightTeamPositions = { 9, 10, 11, 12, 13, 14 };

            foreach (var character in allCharacters)
            {
                if (character.GetTeamSide() == TeamSide.Left && leftTeamIndex < leftTeamPositions.Length)
                {
                    int posIndex = leftTeamPositions[leftTeamIndex];
                    battleMapController.SetPositionCharacter(posIndex, character.heroID, Map.TeamType.Left);
                    // A cell id splits into x = id / 3 and y = id % 3, the inverse of x * 3 + y
                    // used elsewhere: cell 7 gives x 2, y 1, and cell 13 gives x 4, y 1.
                    int x = posIndex / 3;
                    int y = posIndex % 3;
                    battleDataManager.UpdateCharacterPosition(character.heroID, x, y);
                    leftTeamIndex++;
                }
                else if (character.GetTeamSide() == TeamSide.Right && rightTeamIndex < rightTeamPositions.Length)
                {
                    int posIndex = rightTeamPositions[rightTeamIndex];
                    battleMapController.SetPositionCharacter(posIndex, character.heroID, Map.TeamType.Right);
                    int x = posIndex / 3;
                    int y = posIndex % 3;
                    battleDataManager.UpdateCharacterPosition(character.heroID, x, y);
                    rightTeamIndex++;
                }
            }

            yield return null;
        }

        private IEnumerator InitializeBattleUI()
        {
            if (battleUIController == null) yield break;

            List<CharacterBattleData> allCharacters = battleDataManager.GetAllCharacters();

            foreach (var character in allCharacters)
            {
                // Health bars are keyed by cell id, computed here from the character's stored
                // coordinates.
                int posId = character.positionX * 3 + character.positionY;
                battleUIController.SetHealthBar(posId, character.currentHealth, character.maxHealth, 0f, true);
            }

            yield return null;
        }

        private IEnumerator ProcessTurn()
        {
            yield return StartCoroutine(TurnStart());

            // 没有可行动的角色或跳过回合时不等待行动
            if (currentPhase == BattlePhase.TurnStart)
            {
                // WaitForAction yields until the phase becomes TurnEnd, which during the wait
                // happens only at the end of ProcessAction, so the turn stays open until
                // ExecuteAction is called.
                yield return StartCoroutine(WaitForAction());
            }

            yield return StartCoroutine(TurnEnd());
        }

        private IEnumerator TurnStart()
        {
            currentPhase = BattlePhase.TurnStart;

            // The data manager decides turn order; this controller only consumes the next
            // character it returns.
            currentActiveCharacter = battleDataManager.GetNextActionCharacter();

            if (currentActiveCharacter == null)
            {
                Debug.LogError("[BattleController] 没有可行动的角色");
                currentPhase = BattlePhase.TurnEnd;
                yield break;
            }

            Debug.Log($"[BattleController] 回合开始: {currentActiveCharacter.displayName}");

            // A character with an active 跳过回合 effect loses the turn: the data manager is told of
            // one skipped turn, each such effect ticks down by one, and the phase jumps to TurnEnd
            // so no action is awaited. With currentDuration 2, the character loses this turn and
            // the next one it is given, then acts.
            if (currentActiveCharacter.ShouldSkipTurn())
            {
                Debug.Log($"[BattleController] {currentActiveCharacter.displayName} 跳过回合");
                battleDataManager.SkipTurn(currentActiveCharacter.heroID, 1);
                currentActiveCharacter.effects.ForEach(e => { if (e.effectName == "跳过回合") e.ReduceDuration(); });
                currentPhase = BattlePhase.TurnEnd;
                yield break;
            }

            OnTurnStart?.Invoke(currentActiveCharacter);

            HighlightCurrentCharacter();

            yield return new WaitForSeconds(turnStartDelay);
        }

        private IEnumerator WaitForAction()
        {
            currentPhase = BattlePhase.WaitingAction;

            OnWaitingAction?.Invoke(currentActiveCharacter);

            // WaitUntil checks the phase once per frame.
            yield return new WaitUntil(() => currentPhase == BattlePhase.TurnEnd);
        }

        private IEnumerator TurnEnd()
        {
            currentPhase = BattlePhase.TurnEnd;

            Debug.Log($"[BattleController] 回合结束: {currentActiveCharacter?.displayName}");

            OnTurnEnd?.Invoke(currentActiveCharacter);

            ClearHighlight();

            yield return new WaitForSeconds(turnEndDelay);
        }

        /// <summary>
        /// Ignored with a warning unless the turn is waiting for input. StartCoroutine runs
        /// ProcessAction up to its first yield, which switches the phase to Processing at once, so
        /// a second call during the same action is also rejected.
        /// </summary>
        public void ExecuteAction(ActionData action)
        {
            if (currentPhase != BattlePhase.WaitingAction)
            {
                Debug.LogWarning("[BattleController] 当前不是行动阶段");
                return;
            }

            StartCoroutine(ProcessAction(action));
        }

        private IEnumerator ProcessAction(ActionData action)
        {
            currentPhase = BattlePhase.Processing;

            Debug.Log($"[BattleController] 执行行动: {action.actionType}");

            // Stays null for an action type no case handles, so OnActionExecuted listeners can
            // receive a null result.
            ActionResult result = null;

            switch (action.actionType)
            {
                case ActionType.Move:
                    yield return StartCoroutine(ProcessMoveAction(action, (r) => result = r));
                    break;
                case ActionType.Attack:
                    yield return StartCoroutine(ProcessAttackAction(action, (r) => result = r));
                    break;
                case ActionType.Skill:
                    yield return StartCoroutine(ProcessSkillAction(action, (r) => result = r));
                    break;
                case ActionType.Skip:
                    yield return StartCoroutine(ProcessSkipAction(action, (r) => result = r));
                    break;
            }

            // The data manager records the action only when the handler reported success; a
            // rejected attack still raises OnActionExecuted and ends the turn.
            if (result != null && result.success)
            {
                battleDataManager.ProcessAction(currentActiveCharacter.heroID, action);
            }

            OnActionExecuted?.Invoke(action, result);

            yield return StartCoroutine(UpdateUIAfterAction(action, result));

            yield return new WaitForSeconds(actionProcessDelay);

            // Setting TurnEnd last releases WaitForAction, so the turn ends only after the UI
            // refresh and the delay above.
            currentPhase = BattlePhase.TurnEnd;
        }

        private IEnumerator ProcessMoveAction(ActionData action, System.Action<ActionResult> onComplete)
        {
            ActionResult result = new ActionResult { success = true };

            // Both cell ids are computed before the data manager update, so fromPosId uses the
            // coordinates as they were before the move; this handler always reports success.
            int fromPosId = currentActiveCharacter.positionX * 3 + currentActiveCharacter.positionY;
            int toPosId = action.targetX * 3 + action.targetY;

            battleDataManager.UpdateCharacterPosition(currentActiveCharacter.heroID, action.targetX, action.targetY);

            battleMapController.ClearPositionCharacter(fromPosId);
            battleMapController.SetPositionCharacter(toPosId, currentActiveCharacter.heroID, currentActiveCharacter.GetTeamSide() == TeamSide.Left ? Map.TeamType.Left : Map.TeamType.Right);

            yield return StartCoroutine(SmoothMoveCharacter(fromPosId, toPosId));

            onComplete?.Invoke(result);
        }

        /// <summary>
        /// Looks for a living character standing on the target cell. The attack lands only if that
        /// character's team side differs from the attacker's; otherwise the result fails with a
        /// message and no damage.
        /// </summary>
        private IEnumerator ProcessAttackAction(ActionData action, System.Action<ActionResult> onComplete)
        {
            ActionResult result = new ActionResult { success = true };

            int targetPosId = action.targetX * 3 + action.targetY;

            CharacterBattleData targetChar = battleDataManager.GetAllCharacters().Find(c =>
                c.positionX == action.targetX && c.positionY == action.targetY && c.isAlive);

            if (targetChar != null && targetChar.GetTeamSide() != currentActiveCharacter.GetTeamSide())
            {
                var damage = CalculateDamage(currentActiveCharacter, targetChar);
                result.damageDealt = damage;
                result.affectedCharacters.Add(targetChar.heroID);

                // Damage is applied before the animation, so health is already reduced while it
                // plays; the bar is redrawn after it.
                targetChar.ApplyDamage(damage);

                yield return StartCoroutine(PlayAttackAnimation(currentActiveCharacter, targetChar));

                battleUIController.SetHealthBar(targetPosId, targetChar.currentHealth, targetChar.maxHealth, 0f, true);

                // ApplyDamage marks the target dead at zero health, and this then frees its map
                // cell and hides its bar.
                if (!targetChar.isAlive)
                {
                    yield return StartCoroutine(HandleCharacterDeath(targetChar));
                }
            }
            else
            {
                result.success = false;
                result.message = "无效的目标";
            }

            onComplete?.Invoke(result);
        }

        private IEnumerator ProcessSkillAction(ActionData action, System.Action<ActionResult> onComplete)
        {
            ActionResult result = new ActionResult { success = true };

            Debug.Log($"[BattleController] 使用技能: {action.skillIndex}");

            yield return new WaitForSeconds(0.5f);

            onComplete?.Invoke(result);
        }

        private IEnumerator ProcessSkipAction(ActionData action, System.Action<ActionResult> onComplete)
        {
            ActionResult result = new ActionResult { success = true };

            // Unlike a skip caused by an effect, the count here comes from the action, and the
            // rest of the turn still runs: OnActionExecuted, the UI refresh and the delays.
            battleDataManager.SkipTurn(currentActiveCharacter.heroID, action.skipCount);

            Debug.Log($"[BattleController] {currentActiveCharacter.displayName} 跳过 {action.skipCount} 回合");

            yield return new WaitForSeconds(0.3f);

            onComplete?.Invoke(result);
        }

        /// <summary>
        /// Attack minus defense, floored at 1, then scaled by a random factor from 0.9 to 1.1 and
        /// rounded. For example, 20 attack against 10 defense gives 10 and then 9 to 11, while a
        /// base of 1 stays 1 because 0.9 and 1.1 both round to 1.
        /// </summary>
        private int CalculateDamage(CharacterBattleData attacker, CharacterBattleData defender)
        {
            int damage = attacker.currentAttack - defender.currentDefense;

            if (damage < 1)
            {
                damage = 1;
            }

            float randomFactor = UnityEngine.Random.Range(0.9f, 1.1f);
            damage = Mathf.RoundToInt(damage * randomFactor);

            return damage;
        }

        /// <summary>
        /// Computes the active character's cell id and logs it; nothing on the map or UI is changed
        /// here.
        /// </summary>
        private void HighlightCurrentCharacter()
        {
            if (currentActiveCharacter == null) return;

            int posId = currentActiveCharacter.positionX * 3 + currentActiveCharacter.positionY;

            Debug.Log($"[BattleController] 高亮角色: {currentActiveCharacter.displayName} 位置: {posId}");
        }

        private void ClearHighlight()
        {
        }

        /// <summary>
        /// Lowers the destination cell with a 0.3 s argument and waits the same 0.3 s before
        /// returning to the move handler.
        /// </summary>
        private IEnumerator SmoothMoveCharacter(int fromPosId, int toPosId)
        {
            battleMapController.SmoothSetPositionLevel(toPosId, Map.PositionLevel.Lower, 0.3f);
            yield return new WaitForSeconds(0.3f);
        }

        private IEnumerator PlayAttackAnimation(CharacterBattleData attacker, CharacterBattleData target)
        {
            Debug.Log($"[BattleController] {attacker.displayName} 攻击 {target.displayName}");
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Runs once the target is dead: clears its map cell, hides its bar, then pauses 0.5 s.
        /// </summary>
        private IEnumerator HandleCharacterDeath(CharacterBattleData character)
        {
            Debug.Log($"[BattleController] {character.displayName} 死亡");

            int posId = character.positionX * 3 + character.positionY;
            battleMapController.ClearPositionCharacter(posId);
            battleUIController.HideHealthBar(posId);

            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>
        /// Redraws every character's bar from the data manager's list, so health changes made
        /// during the action show.
        /// </summary>
        private IEnumerator UpdateUIAfterAction(ActionData action, ActionResult result)
        {
            List<CharacterBattleData> allCharacters = battleDataManager.GetAllCharacters();

            foreach (var character in allCharacters)
            {
                int posId = character.positionX * 3 + character.positionY;
                battleUIController.SetHealthBar(posId, character.currentHealth, character.maxHealth, 0f, true);
            }

            yield return null;
        }

        private IEnumerator EndBattle()
        {
            // Setting BattleEnd first means ExecuteAction calls from here on are rejected; the
            // winner then comes from the data manager and OnBattleEnd fires before a 1 s pause.
            currentPhase = BattlePhase.BattleEnd;

            TeamSide winnerSide = battleDataManager.GetWinner();

            Debug.Log($"[BattleController] 战斗结束，获胜方: {winnerSide}");

            OnBattleEnd?.Invoke(winnerSide);

            yield return new WaitForSeconds(1f);
        }

        public CharacterBattleData GetCurrentCharacter()
        {
            return currentActiveCharacter;
        }

        public BattlePhase GetCurrentPhase()
        {
            return currentPhase;
        }

        public bool IsPlayerTurn()
        {
            return isPlayerTurn;
        }

        public CharacterBattleData GetCharacterData(string heroID)
        {
            // Null-conditional: returns null instead of throwing when no data manager was found.
            return battleDataManager?.GetCharacter(heroID);
        }

        public List<CharacterBattleData> GetAliveCharacters(TeamSide team)
        {
            return battleDataManager?.GetAliveCharacters(team);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
