/*
 * Plain serializable data for a battle: each character, its skills, timed effects and reachable
 * offsets, plus a submitted action, its result and turn bookkeeping. CharacterBattleData holds the
 * rules the battle loop relies on: team side from a string, liveness from health plus a death
 * flag, clamped damage and healing, and a counter of extra turns. EffectData counts down a current
 * duration, and an effect is active only while that count is above zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Summon3D.Core
{
    [Serializable]
    public class CharacterStats
    {
        public int speed;
        public int health;
        public int attack;
        public int defense;
        public int _maxSpeed;
        public int _maxHealth;
        public int _maxAttack;
        public int _maxDefense;
    }

    [Serializable]
    public class CharacterPosition
    {
        public int x;
        public int y;
    }

    [Serializable]
    public class CharacterBattleData
    {
        public string heroID;
        public string displayName;
        public string team;
        public CharacterPosition position;
        /// <summary>
        /// The flat position and stat fields are NonSerialized, so Unity's serializer and
        /// JsonUtility neither save nor load them. The battle controller reads these, so they must
        /// be set in code, apart from position, currentStats and baseStats.
        /// </summary>
        [NonSerialized] public int positionX;
        [NonSerialized] public int positionY;
        public CharacterStats currentStats;
        public CharacterStats baseStats;
        [NonSerialized] public int currentSpeed;
        [NonSerialized] public int currentHealth;
        [NonSerialized] public int currentAttack;
        [NonSerialized] public int currentDefense;
        [NonSerialized] public int maxSpeed;
        [NonSerialized] public int maxHealth;
        [NonSerialized] public int maxAttack;
        [NonSerialized] public int maxDefense;
        public float actionValue;
        public float nextActionGlobalValue;
        public int extraTurnCount;
        public bool isDead;
        public List<SkillData> skills = new List<SkillData>();
        public List<EffectData> effects = new List<EffectData>();
        public List<PositionOffset> attackRange = new List<PositionOffset>();
        public List<PositionOffset> moveRange = new List<PositionOffset>();

        public TeamSide GetTeamSide()
        {
            // Null or empty gives None; the comparison ignores case, and any other value counts as
            // Right: "Left" gives Left, "blue" gives Right.
            if (string.IsNullOrEmpty(team)) return TeamSide.None;
            return team.ToLower() == "left" ? TeamSide.Left : TeamSide.Right;
        }

        /// <summary>
        /// Both conditions matter: ApplyDamage sets isDead at zero health, and Heal raises health
        /// without clearing isDead, so a healed dead character stays not alive.
        /// </summary>
        public bool isAlive => currentHealth > 0 && !isDead;

        public bool CanAct()
        {
            return isAlive && currentSpeed > 0;
        }

        /// <summary>
        /// True if any effect named 跳过回合 still has duration left; the battle controller ticks these
        /// down when it skips the turn.
        /// </summary>
        public bool ShouldSkipTurn()
        {
            foreach (var effect in effects)
            {
                if (effect.effectName == "跳过回合" && effect.IsActive())
                {
                    return true;
                }
            }
            return false;
        }

        public void GrantExtraTurn(int count = 1)
        {
            extraTurnCount += count;
        }

        public bool HasExtraTurn()
        {
            return extraTurnCount > 0;
        }

        /// <summary>
        /// Uses up one extra turn if any remain and reports whether it did; at zero it changes
        /// nothing and returns false.
        /// </summary>
        public bool ConsumeExtraTurn()
        {
            if (extraTurnCount > 0)
            {
                extraTurnCount--;
                return true;
            }
            return false;
        }

        public void ApplyDamage(int damage)
        {
            // Health never ends below zero: 30 health taking 45 damage ends at 0 with isDead set.
            currentHealth -= damage;
            if (currentHealth <= 0)
            {
                currentHealth = 0;
                isDead = true;
            }
        }

        public void Heal(int amount)
        {
            currentHealth += amount;
            // Capped at maxHealth: 95 of 100 healed by 20 ends at 100.
            if (currentHealth > maxHealth)
            {
                currentHealth = maxHealth;
            }
        }
    }

    [Serializable]
    public class SkillData
    {
        public string skillName;
        public string description;
        public List<string> skillTypes;
    }

    [Serializable]
    public class EffectData
    {
        public string effectName;
        public string description;
        public EffectType type;
        public List<EffectTrigger> triggerOn = new List<EffectTrigger>();
        public Dictionary<string, int> statModifiers = new Dictionary<string, int>();
        public int duration;
        public int currentDuration;
        public string durationType;

        public void ReduceDuration()
        {
            // Stops at zero, so ticking an expired effect leaves it at zero.
            if (currentDuration > 0)
            {
                currentDuration--;
            }
        }

        public bool IsActive() => currentDuration > 0;
    }

    [Serializable]
    public class PositionOffset
    {
        public int offsetX;
        public int offsetY;
    }

    [Serializable]
    public class ActionData
    {
        public string characterId;
        public ActionType actionType;
        public int targetX;
        public int targetY;
        public int skillIndex;
        public int skipCount;
    }

    [Serializable]
    public class ActionResult
    {
        public bool success;
        public string message;
        public int damageDealt;
        public DamageType damageType;
        /// <summary>
        /// Lists start empty rather than null, so action handlers can add to them directly.
        /// </summary>
        public List<string> affectedCharacters = new List<string>();
        public List<EffectData> appliedEffects = new List<EffectData>();
    }

    [Serializable]
    public class TurnData
    {
        public string currentCharacterId;
        public int turnCount;
        public float globalActionValue;
        public TeamSide priority;
        public bool needsPlayerSelection;
        public List<string> actionCandidates = new List<string>();
    }
}
