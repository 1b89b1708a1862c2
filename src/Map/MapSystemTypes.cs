/*
 * Map enums for actions, position levels and teams; inside Summon3D.Map these shadow Core's
 * same-named enums.
 */
using Summon3D.Core;

namespace Summon3D.Map
{
    // 动作类型枚举
    public enum ActionType
    {
        Move,       // 移动动作
        Attack,     // 攻击动作
        Skip,       // 跳过动作
        Cancel,     // 取消动作
    }

    // 位置层级枚举
    public enum PositionLevel
    {
        Upper,
        Middle,
        Lower,
    }

    // 阵营类型
    public enum TeamType
    {
        None,
        Left,
        Right
    }
}
