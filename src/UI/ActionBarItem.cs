/*
 * Holds the data for one turn-order bar entry and the component that shows one entry. The text
 * shows the entry's remaining action value, which is its action value minus the current global
 * value, to one decimal place. One colour tints both the item image and the bar image.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Summon3D.Core;

namespace Summon3D.UI
{
    /// <summary>
    /// 行动条角色数据
    /// </summary>
    [Serializable]
    public class ActionBarItemData
    {
        public string heroID;           // 角色ID
        public string displayName;      // 显示名称
        public TeamSide team;            // 队伍
        public float actionValue;        // 行动值（AV值）
        public float currentGlobalValue; // 当前全局值
        public int currentSpeed;         // 当前速度
        public TeamSide priority;        // 优先级（用于同行动值排序）
        public bool isCurrentTurn;       // 是否当前回合
        public Sprite characterSprite;   // 角色半身像（从选择界面传入）
        public int position;             // 队内位置（1-3）
    }

    /// <summary>
    /// 行动条角色条目
    /// 职责：
    /// - 初始化角色显示
    /// - 更新行动值显示
    /// </summary>
    public class ActionBarItem : MonoBehaviour
    {
        /// <summary>
        /// These references are hidden in the inspector, so code must assign them. Any reference
        /// left null is skipped by the methods below.
        /// </summary>
        [HideInInspector] public string heroID;

        [HideInInspector] public Image itemImage;

        [HideInInspector] public Image barImage;

        [HideInInspector] public Image characterImage;

        [HideInInspector] public TextMeshProUGUI actionValueText;

        public void Initialize(Sprite avatar, float actionValue, float globalValue, Color itemColor)
        {
            if (characterImage != null)
            {
                characterImage.sprite = avatar;
            }
            
            if (actionValueText != null)
            {
                // For example, actionValue 150 and globalValue 37.5 give 112.5. F1 formats with
                // the current culture, so the decimal separator can be a comma, and a negative
                // difference keeps its minus sign.
                float displayValue = actionValue - globalValue;
                actionValueText.text = displayValue.ToString("F1");
            }
            
            if (itemImage != null)
            {
                itemImage.color = itemColor;
            }
            
            if (barImage != null)
            {
                barImage.color = itemColor;
            }
        }

        /// <summary>
        /// Changes only the text. The sprite and colours stay as Initialize set them.
        /// </summary>
        public void UpdateActionValue(float actionValue, float globalValue)
        {
            if (actionValueText != null)
            {
                float displayValue = actionValue - globalValue;
                actionValueText.text = displayValue.ToString("F1");
            }
        }
    }
}
