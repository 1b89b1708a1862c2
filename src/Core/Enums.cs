/*
 * Shared battle enums covering turn phases, action kinds, effect categories and the moments when
 * effects fire, damage kinds, team sides and overall battle states.
 */
namespace Summon3D.Core
{
    public enum BattlePhase
    {
        Idle,
        TurnStart,
        WaitingAction,
        Processing,
        TurnEnd,
        BattleEnd,
    }

    public enum ActionType
    {
        Move,
        Attack,
        Skill,
        Skip,
    }

    public enum EffectType
    {
        Positive,
        Negative,
        Special,
    }

    public enum EffectTrigger
    {
        StartOfTurn,
        EndOfTurn,
        RoundStart,
        RoundEnd,
        BeforeAttack,
        AfterAttack,
        BeforeSkill,
        AfterSkill,
        TakeDamage,
        DealDamage,
        Move,
        TerrainEffect,
    }

    public enum DamageType
    {
        Pierce,
        Normal,
        Dot,
        True,
        Additional,
    }

    public enum TeamSide
    {
        /// <summary>
        /// None is the first member, so it is the default value of any TeamSide field that is never
        /// assigned.
        /// </summary>
        None,
        Left,
        Right,
    }

    public enum BattleState
    {
        Idle,
        Preparing,
        InProgress,
        Ended,
    }
}
