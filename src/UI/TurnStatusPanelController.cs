/*
 * Keeps four turn-state panels mutually exclusive. Each Show method first hides all four and then
 * activates its own, so at most one is visible at a time. Awake hides them all at start, and
 * ShowTurnStatus chooses between the player and enemy turn panels from a single flag. The two
 * character-selection panels are reached only through their own methods. A missing panel reference
 * is logged as a warning and leaves every panel hidden.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Summon3D.UI
{
    public class TurnStatusPanelController : MonoBehaviour
    {
        [Header("面板引用")]
        [SerializeField] private GameObject playerTurnPanel;
        [SerializeField] private GameObject enemyTurnPanel;
        [SerializeField] private GameObject enemySelectingPanel;
        [SerializeField] private GameObject selectActionCharacterPanel;

        private void Awake()
        {
            HideAllPanels();
        }

        /// <summary>
        /// 显示我方正在行动面板
        /// </summary>
        public void ShowPlayerTurnPanel()
        {
            // Hiding everything first means no separate hide call is needed when switching from
            // any other state.
            HideAllPanels();
            if (playerTurnPanel != null)
            {
                playerTurnPanel.SetActive(true);
                Debug.Log("[TurnStatusPanelController] 显示我方正在行动面板");
            }
            else
            {
                Debug.LogWarning("[TurnStatusPanelController] playerTurnPanel 未设置");
            }
        }

        /// <summary>
        /// 显示等待敌方行动面板
        /// </summary>
        public void ShowEnemyTurnPanel()
        {
            HideAllPanels();
            if (enemyTurnPanel != null)
            {
                enemyTurnPanel.SetActive(true);
                Debug.Log("[TurnStatusPanelController] 显示等待敌方行动面板");
            }
            else
            {
                Debug.LogWarning("[TurnStatusPanelController] enemyTurnPanel 未设置");
            }
        }

        /// <summary>
        /// 显示对方正在选择行动角色面板
        /// </summary>
        public void ShowEnemySelectingPanel()
        {
            HideAllPanels();
            if (enemySelectingPanel != null)
            {
                enemySelectingPanel.SetActive(true);
                Debug.Log("[TurnStatusPanelController] 显示对方正在选择行动角色面板");
            }
            else
            {
                Debug.LogWarning("[TurnStatusPanelController] enemySelectingPanel 未设置");
            }
        }

        /// <summary>
        /// 显示选择行动角色面板
        /// </summary>
        public void ShowSelectActionCharacterPanel()
        {
            HideAllPanels();
            if (selectActionCharacterPanel != null)
            {
                selectActionCharacterPanel.SetActive(true);
                Debug.Log("[TurnStatusPanelController] 显示选择行动角色面板");
            }
            else
            {
                Debug.LogWarning("[TurnStatusPanelController] selectActionCharacterPanel 未设置");
            }
        }

        /// <summary>
        /// 隐藏所有面板
        /// </summary>
        public void HideAllPanels()
        {
            // Each reference is checked on its own, so unassigned panels are skipped while the
            // others still hide. This also runs from Awake, before any panel is shown.
            if (playerTurnPanel != null)
            {
                playerTurnPanel.SetActive(false);
            }
            
            if (enemyTurnPanel != null)
            {
                enemyTurnPanel.SetActive(false);
            }
            
            if (enemySelectingPanel != null)
            {
                enemySelectingPanel.SetActive(false);
            }
            
            if (selectActionCharacterPanel != null)
            {
                selectActionCharacterPanel.SetActive(false);
            }
            
            // Logs once per call, which includes every Show call, since each one calls this first.
            Debug.Log("[TurnStatusPanelController] 隐藏所有面板");
        }

        /// <summary>
        /// 根据当前是否为玩家行动显示相应面板
        /// </summary>
        /// <param name="isPlayerTurn">是否为玩家行动</param>
        public void ShowTurnStatus(bool isPlayerTurn)
        {
            // true shows the player turn panel and false the enemy turn panel. Neither selection
            // panel is chosen here.
            if (isPlayerTurn)
            {
                ShowPlayerTurnPanel();
            }
            else
            {
                ShowEnemyTurnPanel();
            }
        }
    }
}
