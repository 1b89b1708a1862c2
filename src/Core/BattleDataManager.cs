/*
 * Holds the state of one battle in a singleton: two team lists plus a heroID dictionary pointing
 * at the same CharacterBattleData objects, the round counter, a global action value, the priority
 * side and action histories. InitializeBattle or UpdateTeams fills the teams and copies stats into
 * flat fields. GetActionCandidates and GetNextActionCharacter then pick whoever has the lowest
 * scheduled action value. ProcessAction advances the global value to that actor's value, starts a
 * new round every 100 units, ticks round effects and reschedules the actor by 10000/speed.
 * CheckBattleEnd records a winner, and priority only changes when a caller invokes RotatePriority.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Summon3D.Core
{
    /// <summary>
    /// 战斗数据管理器 - 管理战斗中的所有数据和逻辑
    /// </summary>
    public class BattleDataManager : Singleton<BattleDataManager>
    {
        [Header("战斗基本信息")]
        [SerializeField] private string battleId;                 // 战斗ID
        /// <summary>
        /// Moves to Idle in ClearBattleData, to Preparing and then InProgress inside
        /// InitializeBattle, and to Ended through EndBattle.
        /// </summary>
        [SerializeField] private BattleState battleState;          // 战斗状态
        [SerializeField] private TeamSide winner;                  // 获胜方

        /// <summary>
        /// Starts at 1 and only rises, in ProcessAction, where it is set to floor(globalActionValue
        /// / 100) + 1 whenever that is larger.
        /// </summary>
        [SerializeField] private int currentRound = 1;             // 当前回合
        [Header("回合系统数据")]
        [SerializeField] private float globalActionValue;          // 全局行动值
        /// <summary>
        /// Tie-breaker between sides when candidates from both teams are equally due; reset to Left
        /// at every initialization and clear.
        /// </summary>
        [SerializeField] private TeamSide priority = TeamSide.Left; // 优先方
        /// <summary>
        /// Compared with &gt;= in CheckBattleEnd, so with 50 the battle is decided by health as
        /// soon as currentRound reaches 50.
        /// </summary>
        [SerializeField] private int maxRounds = 50;              // 最大回合数

        [Header("角色数据")]
        [SerializeField] private List<CharacterBattleData> leftTeam = new List<CharacterBattleData>(); // 左队角色
        [SerializeField] private List<CharacterBattleData> rightTeam = new List<CharacterBattleData>(); // 右队角色

        [Header("行动历史")]
        [SerializeField] private List<ActionData> actionHistory = new List<ActionData>();           // 行动历史
        [SerializeField] private List<ActionResult> actionResults = new List<ActionResult>();         // 行动结果历史

        [Header("地图数据")]
        [SerializeField] private int mapWidth = 5;                // 地图宽度
        [SerializeField] private int mapHeight = 3;               // 地图高度

        /// <summary>
        /// Keyed by heroID; a duplicate heroID overwrites the earlier entry while both objects stay
        /// in the team lists.
        /// </summary>
        private Dictionary<string, CharacterBattleData> characterDict = new Dictionary<string, CharacterBattleData>();
        
        /// <summary>
        /// 获取地图宽度
        /// </summary>
        public int GetMapWidth()
        {
            return mapWidth;
        }
        
        /// <summary>
        /// 获取地图高度
        /// </summary>
        public int GetMapHeight()
        {
            return mapHeight;
        }

        /// <summary>
        /// Only defers to the Singleton base class.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// 初始化战斗
        /// </summary>
        public void InitializeBattle(string id, List<CharacterBattleData> leftTeamChars, List<CharacterBattleData> rightTeamChars)
        {
            // Unlike UpdateTeams, null team lists or null entries are not skipped here, and every
            // character gets action value 0, so all start equally due.
            battleId = id;
            battleState = BattleState.Preparing;
            winner = TeamSide.None;
            globalActionValue = 0;
            currentRound = 1;
            // Together with action value 0 for everyone, this makes the first tie resolve in
            // favour of a left character when both sides are tied.
            priority = TeamSide.Left; // 确保战斗开始时总是左方优先

            // 清空数据
            leftTeam.Clear();
            rightTeam.Clear();
            // Clearing the dictionary first stops heroes from an earlier battle from being found
            // by GetCharacter or ProcessAction.
            characterDict.Clear();
            actionHistory.Clear();
            actionResults.Clear();

            // 初始化左队
            foreach (var character in leftTeamChars)
            {
                character.team = "left";
                // 初始化下次行动值为0 (表示可以立即行动)
                character.nextActionGlobalValue = 0;
                // Copies currentStats, baseStats and position into the flat fields that turn order
                // and lookups read, such as currentSpeed and positionX.
                SyncCharacterStats(character);
                leftTeam.Add(character);
                // The dictionary is what ProcessAction, SkipTurn and the effect methods use to
                // resolve a heroID.
                characterDict[character.heroID] = character;
            }

            // 初始化右队
            foreach (var character in rightTeamChars)
            {
                character.team = "right";
                // 初始化下次行动值为0 (表示可以立即行动)
                character.nextActionGlobalValue = 0;
                SyncCharacterStats(character);
                rightTeam.Add(character);
                characterDict[character.heroID] = character;
            }

            // The state becomes InProgress only after both teams are in place.
            battleState = BattleState.InProgress;

            Debug.Log($"[BattleDataManager] 战斗 {battleId} 初始化完成");
        }

        /// <summary>
        /// 结束战斗
        /// </summary>
        public void EndBattle(TeamSide winningTeam)
        {
            // Only records the outcome; nothing here stops further calls to ProcessAction.
            battleState = BattleState.Ended;
            winner = winningTeam;

            Debug.Log($"[BattleDataManager] 战斗结束，获胜方: {winner}");
        }

        /// <summary>
        /// 清空战斗数据
        /// </summary>
        public void ClearBattleData()
        {
            // Resets battle fields to their starting values but leaves mapWidth, mapHeight and
            // maxRounds as they are.
            battleId = string.Empty;
            battleState = BattleState.Idle;
            winner = TeamSide.None;
            globalActionValue = 0;
            currentRound = 1;
            priority = TeamSide.Left;

            // 清空角色数据
            leftTeam.Clear();
            rightTeam.Clear();
            characterDict.Clear();

            // 清空历史记录
            actionHistory.Clear();
            actionResults.Clear();

            Debug.Log("[BattleDataManager] 战斗数据已清空");
        }

        /// <summary>
        /// 更新队伍数据（登场中途增员/换箱子）
        /// 保留已登场角色的运行时数据，更新全部角色
        /// </summary>
        public void UpdateTeams(List<CharacterBattleData> leftTeamChars, List<CharacterBattleData> rightTeamChars)
        {
            // Rebuilds the teams from scratch without touching the round, the global action value
            // or the priority. Characters keep their existing nextActionGlobalValue, so their
            // place in the schedule survives.
            leftTeam.Clear();
            rightTeam.Clear();
            characterDict.Clear();

            if (leftTeamChars != null)
            {
                foreach (var character in leftTeamChars)
                {
                    // Null entries and characters flagged isDead are dropped, so they vanish from
                    // the lists and the dictionary and no longer count in CheckBattleEnd or
                    // GetCharacter.
                    if (character != null && !character.isDead)
                    {
                        character.team = "left";
                        // Re-syncing overwrites currentHealth and the other current values with
                        // those held in currentStats at this moment.
                        SyncCharacterStats(character);
                        leftTeam.Add(character);
                        characterDict[character.heroID] = character;
                    }
                }
            }

            if (rightTeamChars != null)
            {
                foreach (var character in rightTeamChars)
                {
                    if (character != null && !character.isDead)
                    {
                        character.team = "right";
                        SyncCharacterStats(character);
                        rightTeam.Add(character);
                        characterDict[character.heroID] = character;
                    }
                }
            }

            Debug.Log($"[BattleDataManager] 队伍数据已更新 - 左队:{leftTeam.Count}人, 右队:{rightTeam.Count}人");
        }

        /// <summary>确保CharacterBattleData与最新属性同步（登场时currentStats已更新）</summary>
        private void SyncCharacterStats(CharacterBattleData character)
        {
            // Each block runs only if its source object exists; otherwise the flat fields keep
            // their previous values.
            if (character.currentStats != null)
            {
                character.currentSpeed = character.currentStats.speed;
                character.currentHealth = character.currentStats.health;
                character.currentAttack = character.currentStats.attack;
                character.currentDefense = character.currentStats.defense;
            }
            if (character.baseStats != null)
            {
                // Maximum values come from the underscore-prefixed fields of baseStats.
                character.maxSpeed = character.baseStats._maxSpeed;
                character.maxHealth = character.baseStats._maxHealth;
                character.maxAttack = character.baseStats._maxAttack;
                character.maxDefense = character.baseStats._maxDefense;
            }
            // 位置同步
            if (character.position != null)
            {
                // positionX and positionY mirror position; UpdateCharacterPosition keeps both in
                // step afterwards.
                character.positionX = character.position.x;
                character.positionY = character.position.y;
            }
        }

        /// <summary>
        /// 获取战斗状态
        /// </summary>
        public BattleState GetBattleState()
        {
            return battleState;
        }

        /// <summary>
        /// 检查战斗是否结束
        /// </summary>
        public bool CheckBattleEnd()
        {
            // 检查左队是否全部死亡
            bool isLeftTeamDead = true;
            // The flag starts true, so an empty team counts as wiped out.
            foreach (var character in leftTeam)
            {
                if (character.isAlive)
                {
                    isLeftTeamDead = false;
                    break;
                }
            }

            // 检查右队是否全部死亡
            bool isRightTeamDead = true;
            foreach (var character in rightTeam)
            {
                if (character.isAlive)
                {
                    isRightTeamDead = false;
                    break;
                }
            }

            // 检查是否达到最大回合数
            bool isMaxRound = currentRound >= maxRounds;

            // The left wipe is tested first, so if both teams are down, or both are empty, Right
            // is declared the winner.
            if (isLeftTeamDead)
            {
                EndBattle(TeamSide.Right);
                return true;
            }
            else if (isRightTeamDead)
            {
                EndBattle(TeamSide.Left);
                return true;
            }
            else if (isMaxRound)
            {
                // 达到最大回合数，比较剩余血量
                int leftTotalHealth = 0;
                int rightTotalHealth = 0;

                foreach (var character in leftTeam)
                {
                    leftTotalHealth += character.currentHealth;
                }

                foreach (var character in rightTeam)
                {
                    rightTotalHealth += character.currentHealth;
                }

                // A tie in total health goes to Left, e.g. 120 against 120 makes Left the winner.
                // Health is summed over every listed character, dead or alive.
                EndBattle(leftTotalHealth >= rightTotalHealth ? TeamSide.Left : TeamSide.Right);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 获取可行动角色列表
        /// </summary>
        public List<CharacterBattleData> GetActionCandidates()
        {
            // Only alive characters with positive speed qualify, collected left team first and
            // then right team.
            List<CharacterBattleData> candidates = new List<CharacterBattleData>();

            // 收集所有存活且速度大于0的角色
            foreach (var character in leftTeam)
            {
                if (character.isAlive && character.currentSpeed > 0)
                {
                    candidates.Add(character);
                }
            }

            foreach (var character in rightTeam)
            {
                if (character.isAlive && character.currentSpeed > 0)
                {
                    candidates.Add(character);
                }
            }

            // 优先检查是否有连续行动的角色 (最高优先级,绕过行动值判断)
            var extraTurnHolders = candidates.FindAll(c => c.HasExtraTurn());
            if (extraTurnHolders.Count > 0)
            {
                // 如果有连续行动的角色,直接返回他们
                // 避免这些角色被误判为速度最大的角色候选人
                return extraTurnHolders;
            }

            // 排序规则：
            // 1. 行动值低的优先行动 (时间到点小优先)
            // 2. 行动值相同时，速度低的优先行动 (速度低的角色优先)
            // 3. 速度也相同时，按优先方优先

            // 如果没有候选人,直接返回空列表
            if (candidates.Count == 0)
            {
                return candidates;
            }

            // 找出行动值最小的角色
            float minActionValue = candidates[0].nextActionGlobalValue;
            foreach (var character in candidates)
            {
                if (character.nextActionGlobalValue < minActionValue)
                {
                    minActionValue = character.nextActionGlobalValue;
                }
            }

            // 找出所有行动值相同的角色
            var sameValueCharacters = candidates.FindAll(c => Mathf.Approximately(c.nextActionGlobalValue, minActionValue));

            // 在这些角色中选择速度最小的
            sameValueCharacters.Sort((a, b) => {
                // Example: A at 100 with speed 120, B at 100 with speed 80 and C at 150. The
                // minimum is 100, so A and B remain; sorting by speed puts B first, and only B is
                // returned.
                return a.currentSpeed.CompareTo(b.currentSpeed);
            });

            // After a non-empty candidate list, this set always contains at least the character
            // holding the minimum value.
            if (sameValueCharacters.Count > 0)
            {
                int minSpeed = sameValueCharacters[0].currentSpeed;
                return sameValueCharacters.FindAll(c => c.currentSpeed == minSpeed);
            }

            // 如果没有行动值也没有速度,返回原始列表(理论上不应该到达这里)
            return candidates;
        }

        /// <summary>
        /// 获取下一个行动的角色
        /// </summary>
        public CharacterBattleData GetNextActionCharacter()
        {
            // Returns null when no one can act, for example when everyone is dead or has zero
            // speed.
            var candidates = GetActionCandidates();
            if (candidates.Count == 0)
            {
                return null;
            } 

            // A single candidate is returned without looking at priority.
            if (candidates.Count == 1)
            {
                return candidates[0];
            }

            // 检查是否有双方角色同时存在
            bool hasLeft = false;
            bool hasRight = false;

            foreach (var candidate in candidates)
            {
                if (candidate.GetTeamSide() == TeamSide.Left)
                {
                    hasLeft = true;
                }
                if (candidate.GetTeamSide() == TeamSide.Right)
                {
                    hasRight = true;
                }
            }

            // 如果双方都有角色,考虑优先方
            if (hasLeft && hasRight)
            {
                // Returns the first candidate of the priority side in list order, so left-team
                // order decides among left candidates.
                foreach (var candidate in candidates)
                {
                    if (candidate.GetTeamSide() == priority)
                    {
                        return candidate;
                    }
                }
            }

            // 如果只有一方或者优先方没有角色,选择第一个
            return candidates[0];
        }

        /// <summary>
        /// 处理行动
        /// </summary>
        public ActionResult ProcessAction(string characterId, ActionData action)
        {
            // An unknown characterId returns a failed result and changes no state.
            if (!characterDict.TryGetValue(characterId, out var character))
            {
                return new ActionResult { success = false, message = "角色不存在" };
            }

            // 更新全局行动值
            globalActionValue = character.nextActionGlobalValue;

            // 更新回合数
            int newRound = Mathf.FloorToInt(globalActionValue / 100f) + 1;
            // Example: a value of 250 gives round 3. A jump from round 1 straight to round 3 calls
            // OnRoundStart only once, so round effects tick only once for that jump.
            if (newRound > currentRound)
            {
                currentRound = newRound;
                OnRoundStart();
            }

            // 记录行动
            actionHistory.Add(action);

            // The action is recorded but not evaluated here; the result always reports success for
            // a known character.
            ActionResult result = new ActionResult { success = true };

            // 计算下次行动值
            CalculateNextActionValue(character);

            // 记录行动结果
            actionResults.Add(result);

            // The actor has already been rescheduled when the result comes back, so a following
            // GetNextActionCharacter sees the new order.
            return result;
        }

        /// <summary>
        /// 计算下次行动值
        /// </summary>
        private void CalculateNextActionValue(CharacterBattleData character)
        {
            // Example: speed 100 gives a delay of 100, which is one full round, while speed 200
            // gives 50, so that character acts twice per round.
            if (character.currentSpeed > 0)
            {
                // 10000/速度（一轮为100行动值）
                float actionDelay = 10000f / character.currentSpeed;
                character.nextActionGlobalValue = globalActionValue + actionDelay;
            }
            else
            {
                // float.MaxValue places the character last; GetActionCandidates also excludes
                // speed 0 or below.
                character.nextActionGlobalValue = float.MaxValue;
            }
        }

        /// <summary>
        /// 角色跳过回合
        /// </summary>
        public void SkipTurn(string characterId, int skipCount = 1)
        {
            // The effect is marked "turn", which UpdateRoundEffects does not tick. The reschedule
            // is one speed-based delay from the current global value, whatever skipCount is.
            if (characterDict.TryGetValue(characterId, out var character))
            {
                // 添加跳过回合效果
                var effect = new EffectData
                {
                    effectName = "跳过回合",
                    description = $"跳过 {skipCount} 个回合",
                    type = EffectType.Special,
                    duration = skipCount,
                    currentDuration = skipCount,
                    durationType = "turn"
                };
                // Unknown characterId values are ignored silently.
                character.effects.Add(effect);

                // 跳过回合也会更新行动值 (相当于增加延迟)
                CalculateNextActionValue(character);
            }
        }

        /// <summary>
        /// 轮开始触发 - 更新轮数相关的效果
        /// </summary>
        void OnRoundStart()
        {
            // Runs from ProcessAction only when the round number rises, and only living characters
            // have their effects updated.
            Debug.Log($"[BattleDataManager] 第 {currentRound} 轮开始");

            // 更新效果持续时间（按轮计数的）
            foreach (var character in leftTeam)
            {
                if (character.isAlive)
                {
                    UpdateRoundEffects(character);
                }
            }

            foreach (var character in rightTeam)
            {
                if (character.isAlive)
                {
                    UpdateRoundEffects(character);
                }
            }
        }

        /// <summary>
        /// 更新轮数相关的效果持续时间
        /// </summary>
        private void UpdateRoundEffects(CharacterBattleData character)
        {
            // Iterating backwards lets RemoveAt drop expired effects without skipping the entry
            // that shifts into the removed slot.
            for (int i = character.effects.Count - 1; i >= 0; i--)
            {
                var effect = character.effects[i];
                // Only effects marked "round" are updated; other duration types are left alone.
                if (effect.durationType == "round")
                {
                    effect.ReduceDuration();
                    if (!effect.IsActive())
                    {
                        character.effects.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// 根据ID获取角色
        /// </summary>
        public CharacterBattleData GetCharacter(string heroID)
        {
            // Returns null when the ID is not present.
            characterDict.TryGetValue(heroID, out var character);
            return character;
        }

        /// <summary>
        /// 根据位置获取角色
        /// </summary>
        public CharacterBattleData GetCharacterAtPosition(int x, int y)
        {
            // Dead characters are ignored, and if a left and a right character share a cell, the
            // left one is returned.
            foreach (var character in leftTeam)
            {
                if (character.positionX == x && character.positionY == y && character.isAlive)
                {
                    return character;
                }
            }

            foreach (var character in rightTeam)
            {
                if (character.positionX == x && character.positionY == y && character.isAlive)
                {
                    return character;
                }
            }

            return null;
        }

        /// <summary>
        /// 获取左队角色列表
        /// </summary>
        public List<CharacterBattleData> GetLeftTeam()
        {
            // A new list is returned, so adding or removing entries does not touch the team, but
            // the character objects are shared.
            return new List<CharacterBattleData>(leftTeam);
        }

        /// <summary>
        /// 获取右队角色列表
        /// </summary>
        public List<CharacterBattleData> GetRightTeam()
        {
            return new List<CharacterBattleData>(rightTeam);
        }

        /// <summary>
        /// 获取所有角色列表
        /// </summary>
        public List<CharacterBattleData> GetAllCharacters()
        {
            // Includes dead characters, left team first.
            List<CharacterBattleData> allCharacters = new List<CharacterBattleData>();
            allCharacters.AddRange(leftTeam);
            allCharacters.AddRange(rightTeam);
            return allCharacters;
        }

        /// <summary>
        /// 获取存活角色列表
        /// </summary>
        public List<CharacterBattleData> GetAliveCharacters(TeamSide team)
        {
            List<CharacterBattleData> aliveCharacters = new List<CharacterBattleData>();

            // TeamSide.None selects both teams.
            if (team == TeamSide.Left || team == TeamSide.None)
            {
                foreach (var character in leftTeam)
                {
                    if (character.isAlive)
                    {
                        aliveCharacters.Add(character);
                    }
                }
            }

            if (team == TeamSide.Right || team == TeamSide.None)
            {
                foreach (var character in rightTeam)
                {
                    if (character.isAlive)
                    {
                        aliveCharacters.Add(character);
                    }
                }
            }

            return aliveCharacters;
        }

        /// <summary>
        /// 地牢模式位移后更新角色位置
        /// </summary>
        public void UpdateCharacterPosition(string heroID, int x, int y)
        {
            // Writes both the flat fields and the position object so later SyncCharacterStats
            // calls read the new cell.
            if (characterDict.TryGetValue(heroID, out var character))
            {
                character.positionX = x;
                character.positionY = y;

                // 同时更新position结构体
                if (character.position != null)
                {
                    character.position.x = x;
                    character.position.y = y;
                }
                else
                {
                    // A missing position object is created so the two representations agree.
                    character.position = new CharacterPosition { x = x, y = y };
                }

                Debug.Log($"[BattleDataManager] 更新角色位置: {heroID} -> ({x}, {y})");
            }
            else
            {
                Debug.LogWarning($"[BattleDataManager] 更新角色位置失败: 找不到角色 {heroID}");
            }
        }

        /// <summary>
        /// 添加效果到角色
        /// </summary>
        public void AddEffectToCharacter(string heroID, EffectData effect)
        {
            // The effect is added as given; an unknown heroID is ignored.
            if (characterDict.TryGetValue(heroID, out var character))
            {
                character.effects.Add(effect);
            }
        }

        /// <summary>
        /// 移除角色的效果
        /// </summary>
        public void RemoveEffectFromCharacter(string heroID, EffectData effect)
        {
            if (characterDict.TryGetValue(heroID, out var character))
            {
                // Removes only the first matching entry, and nothing happens if the effect is
                // absent.
                character.effects.Remove(effect);
            }
        }

        /// <summary>
        /// 获取回合数据
        /// </summary>
        public TurnData GetTurnData()
        {
            // GetNextActionCharacter already builds the candidate list, so the candidates are
            // computed twice here. needsPlayerSelection is true whenever more than one character
            // is equally due.
            var currentCharacter = GetNextActionCharacter();
            var candidates = GetActionCandidates();

            return new TurnData
            {
                currentCharacterId = currentCharacter?.heroID,
                turnCount = currentRound,
                globalActionValue = globalActionValue,
                priority = priority,
                actionCandidates = candidates.ConvertAll(c => c.heroID),
                needsPlayerSelection = candidates.Count > 1
            };
        }

        /// <summary>
        /// 获取战斗ID
        /// </summary>
        public string GetBattleId()
        {
            return battleId;
        }

        /// <summary>
        /// 设置战斗ID
        /// </summary>
        public void SetBattleId(string id)
        {
            // Changes only the ID; the other battle state is untouched.
            battleId = id;
            Debug.Log($"[BattleDataManager] 设置战斗ID: {id}");
        }

        /// <summary>
        /// 获取获胜方
        /// </summary>
        public TeamSide GetWinner()
        {
            return winner;
        }

        /// <summary>
        /// 获取当前回合
        /// </summary>
        public int GetCurrentRound()
        {
            return currentRound;
        }

        /// <summary>
        /// 获取全局行动值
        /// </summary>
        public float GetGlobalActionValue()
        {
            return globalActionValue;
        }

        /// <summary>
        /// 获取优先方
        /// </summary>
        public TeamSide GetPriority()
        {
            return priority;
        }

        /// <summary>
        /// 轮换优先方 - 每个角色行动后切换优先方
        /// </summary>
        public void RotatePriority()
        {
            // Any value other than Left, including None, becomes Left.
            priority = priority == TeamSide.Left ? TeamSide.Right : TeamSide.Left;
        }

        /// <summary>
        /// 更新战斗状态 (从网络接收)
        /// </summary>
        public void UpdateBattleState(object battleStateData)
        {
            // Null input returns early; otherwise the data is only logged and no field of this
            // manager changes.
            if (battleStateData == null)
            {
                return;
            }

            Debug.Log($"[BattleDataManager] 更新战斗状态: 数据已接收");
        }

        /// <summary>
        /// Only defers to the Singleton base class.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
