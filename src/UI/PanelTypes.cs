/*
 * Enums for which side a UI panel sits on and which shape a marker takes.
 */
using UnityEngine;
using UnityEngine.UI;
using Summon3D.Core;

namespace Summon3D.UI
{
    // 面板位置枚举
    public enum PanelPosition
    {
        Left,
        Right
    }

    // 标记类型枚举
    public enum MarkerType
    {
        Circle,
        Cross,
        Star,
        Triangle,
        Square
    }
}
