using System;
using System.Collections.Generic;

namespace Summon3D.Core
{
    // ==================== 攻击信息数据 ====================
    /// <summary>
    /// 攻击信息数据（对应 server.go 中的 AttackInfoData）
    /// 后端根据此数据执行动作，前端只展示动画
    /// </summary>
    [Serializable]
    public class AttackInfoData
    {
        // 攻击标识
        public string attackId;           // 唯一攻击ID
        public string battleId;           // 战斗ID
        
        // 攻击者信息
        public string sourceId;           // 攻击者ID
        public string sourceName;         // 攻击者名称
        
        // 目标信息
        public string targetId;           // 目标ID
        public string targetName;         // 目标名称
        
        // 攻击结果
        public int damage;                // 伤害值
        public DamageType damageType;     // 伤害类型（物理/魔法/真实）
        public bool isCritical;           // 是否暴击
        public bool isDodged;             // 是否被闪避
        
        // 目标状态
        public int targetRemainingHealth; // 目标剩余生命值
        /// <summary>
        /// These two are absolute health values, not a change. HealthBarUpdateData carries the
        /// change separately in healthChange.
        /// </summary>
        public int targetMaxHealth;       // 目标最大生命值
        
        // 动画信息（根据英雄配置）
        public string animationType;      // 动画类型（NormalAttack/Skill/etc）
        
        // 附加效果（如眩晕、减速等）
        public List<EffectApplyData> appliedEffects;
        
        // 时间戳
        public long timestamp;
    }
    
    /// <summary>
    /// 效果应用数据
    /// </summary>
    [Serializable]
    public class EffectApplyData
    {
        public string effectName;         // 效果名称
        public string effectDescription;  // 效果描述
        public string targetId;           // 施加目标
        public int duration;              // 持续时间（回合数）
    }
    
    // ==================== 数据结构 ====================
    /// <summary>
    /// 动作模块数据（对应后端 DataModule 接口）
    /// </summary>
    [Serializable]
    public class ActionModuleData
    {
        public string heroID;                // 英雄ID
        public string normalAttackAnimation; // 普通攻击动画名
        public string skillAnimation;        // 技能动画名
        public string attackEffectPrefab;    // 攻击特效预制体路径
        public string hitEffectPrefab;       // 命中特效预制体路径
        public string attackSound;           // 攻击音效
        public string hitSound;              // 命中音效
        public float attackDuration;         // 动作持续时间
        public float effectDelay;            // 命中特效延迟
    }
    
    /// <summary>
    /// 伤害显示数据
    /// </summary>
    [Serializable]
    public class DamageDisplayData
    {
        public int damage;              // 伤害值
        public DamageType damageType;   // 伤害类型
        public float positionX;         // 显示位置X
        public float positionY;         // 显示位置Y
        public bool isCritical;         // 是否暴击
        public bool isDodged;           // 是否闪避
    }
    
    /// <summary>
    /// 血量条更新数据
    /// </summary>
    [Serializable]
    public class HealthBarUpdateData
    {
        public string heroID;           // 英雄ID
        public int currentHealth;       // 当前血量
        public int maxHealth;           // 最大血量
        public int healthChange;        // 血量变化值
        public float duration;          // 动画持续时间
    }
    
    /// <summary>
    /// 攻击动画完成确认数据
    /// </summary>
    [Serializable]
    public class AttackAnimationFinishedData
    {
        /// <summary>
        /// Identifies which AttackInfoData animation is being confirmed, using the same battleId
        /// and attackId pair.
        /// </summary>
        public string battleId;         // 战斗ID
        public string attackId;         // 攻击ID
        public string message;          // 消息
    }
    
    /// <summary>
    /// 角色候选数据
    /// </summary>
    [Serializable]
    public class CharacterCandidate
    {
        public string heroID;           // 英雄ID
        public string displayName;      // 显示名称
        public string team;             // 阵营
        /// <summary>
        /// Declared as object. Unity serialization does not serialize object fields, so this stays
        /// null when filled that way.
        /// </summary>
        public object stats;            // 属性
        /// <summary>
        /// Position has the same x and y shape as CharacterPosition but is a separate type, so
        /// values must be copied field by field between them.
        /// </summary>
        public Position position;       // 位置
    }
    
    /// <summary>
    /// 位置
    /// </summary>
    [Serializable]
    public class Position
    {
        public int x;
        public int y;
    }
}
