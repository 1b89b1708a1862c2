using System;
using System.Collections.Generic;

/// <summary>
/// 角色数据类 - 用于角色面板显示
/// </summary>
namespace Summon3D.UI
{
    /// <summary>
    /// 角色完整数据
    /// </summary>
    [Serializable]
    public class CharacterData
    {
        /// <summary>
        /// 角色ID
        /// </summary>
        public string heroID;
        
        /// <summary>
        /// 显示名称
        /// </summary>
        public string displayName;
        
        /// <summary>
        /// 队伍（left/right）
        /// </summary>
        public string team;
        
        /// <summary>
        /// 基础属性
        /// </summary>
        public CharacterStats baseStats;
        
        /// <summary>
        /// 技能列表
        /// </summary>
        public List<SkillData> skills;
        
        /// <summary>
        /// 左侧地图标记
        /// </summary>
        public MarkerMap leftSidemarkers;
        
        /// <summary>
        /// 右侧地图标记
        /// </summary>
        public MarkerMap rightSidemarkers;
        
        /// <summary>
        /// 攻击范围
        /// </summary>
        public List<PositionOffset> attackRange;
        
        /// <summary>
        /// 移动范围
        /// </summary>
        public List<PositionOffset> moveRange;
        
        /// <summary>
        /// 持续效果列表
        /// </summary>
        public List<EffectData> effects;
    }

    /// <summary>
    /// 角色属性数据
    /// </summary>
    [Serializable]
    public class CharacterStats
    {
        /// <summary>
        /// 速度
        /// </summary>
        public int speed;
        
        /// <summary>
        /// 生命值
        /// </summary>
        public int health;
        
        /// <summary>
        /// 攻击
        /// </summary>
        public int attack;
        
        /// <summary>
        /// 防御
        /// </summary>
        public int defense;
        
        /// <summary>
        /// 最大速度
        /// </summary>
        public int _maxSpeed;
        
        /// <summary>
        /// 最大生命值
        /// </summary>
        public int _maxHealth;
        
        /// <summary>
        /// 最大攻击
        /// </summary>
        public int _maxAttack;
        
        /// <summary>
        /// 最大防御
        /// </summary>
        public int _maxDefense;
    }

    /// <summary>
    /// 技能数据
    /// </summary>
    [Serializable]
    public class SkillData
    {
        /// <summary>
        /// 技能名称
        /// </summary>
        public string skillName;
        
        /// <summary>
        /// 技能描述
        /// </summary>
        public string description;
        
        /// <summary>
        /// 技能类型列表（如：["Passive", "Attack", "Boost"]）
        /// </summary>
        public List<string> skillTypes;
    }

    /// <summary>
    /// 地图标记映射 - 存储角色在5x3网格上的标记位置
    /// 坐标系统：以中心(2,2)为基准，使用offset表示相对位置
    /// </summary>
    [Serializable]
    public class MarkerMap
    {
        /// <summary>
        /// 圆形标记位置列表 - 巨人
        /// </summary>
        public List<PositionOffset> circle;
        
        /// <summary>
        /// 交叉标记位置列表 - 战士
        /// </summary>
        public List<PositionOffset> cross;
        
        /// <summary>
        /// 星形标记位置列表 - 杀手
        /// </summary>
        public List<PositionOffset> star;
        
        /// <summary>
        /// 三角形标记位置列表 - 辅助
        /// </summary>
        public List<PositionOffset> triangle;
        
        /// <summary>
        /// 方形标记位置列表 - 魔法师
        /// </summary>
        public List<PositionOffset> square;
    }

    /// <summary>
    /// 位置偏移（相对于中心位置(2,2)）
    /// </summary>
    [Serializable]
    public class PositionOffset
    {
        /// <summary>
        /// X轴偏移
        /// </summary>
        public int offsetX;
        
        /// <summary>
        /// Y轴偏移
        /// </summary>
        public int offsetY;
    }

    /// <summary>
    /// 持续效果数据
    /// </summary>
    [Serializable]
    public class EffectData
    {
        /// <summary>
        /// 效果名称
        /// </summary>
        public string effectName;
        
        /// <summary>
        /// 效果描述
        /// </summary>
        public string description;
        
        /// <summary>
        /// 持续回合数
        /// </summary>
        public int duration;
    }

    /// <summary>
    /// 地图格子状态
    /// </summary>
    [Serializable]
    public class MapCellData
    {
        /// <summary>
        /// 格子名称（如"00", "01", "10"等）
        /// </summary>
        public string cellName;
        
        /// <summary>
        /// 格子图片组件
        /// </summary>
        public UnityEngine.UI.Image cellImage;
        
        /// <summary>
        /// 格子上显示的标记图片列表
        /// </summary>
        public List<MarkerType> markers = new List<MarkerType>();
    }
}
