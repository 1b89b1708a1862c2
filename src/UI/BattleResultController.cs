/*
 * Shows the outcome of a finished battle from three PlayerPrefs keys: a victory or defeat title,
 * the winning side, the battle ID, and one of two effect objects. Start wires the return button,
 * loads the keys into fields, then displays; display must come after loading because it reads
 * those fields. Victory means the stored winner string equals the player's team from BPManager, or
 * "left" when no BPManager instance exists. The return button deletes the three keys and asks
 * GameSceneManager to load the main menu.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Summon3D.Core;
using Summon3D.Battle;

namespace Summon3D.UI
{
    /// <summary>
    /// 战斗结算界面控制器
    /// </summary>
    public class BattleResultController : MonoBehaviour
    {
        [Header("结果显示")]
        [SerializeField] private TextMeshProUGUI resultTitleText;    // 结果标题文本 (胜利/失败)
        [SerializeField] private TextMeshProUGUI winnerText;         // 获胜方文本
        
        [Header("视觉效果")]
        [SerializeField] private GameObject victoryEffect;          // 胜利效果
        [SerializeField] private GameObject defeatEffect;           // 失败效果
        
        [Header("按钮")]
        [SerializeField] private Button returnButton;               // 返回按钮

        [Header("数据展示")]
        [SerializeField] private TextMeshProUGUI battleIdText;      // 战斗ID文本
        
        private string winner;
        private string battleState;
        private string battleId;

        private void Start()
        {
            InitializeButtons();
            LoadBattleResult();
            DisplayResult();
        }
        
        /// <summary>
        /// 初始化按钮事件
        /// </summary>
        private void InitializeButtons()
        {
            if (returnButton != null)
                returnButton.onClick.AddListener(OnReturnButtonClick);
        }

        /// <summary>
        /// 加载战斗结果数据
        /// </summary>
        private void LoadBattleResult()
        {
            // 从PlayerPrefs读取胜负结果
            winner = PlayerPrefs.GetString("BattleResult_Winner", "unknown");
            // battleState is only written to the log in the shown code.
            battleState = PlayerPrefs.GetString("BattleResult_State", "ended");
            // With no stored ID the text shows the label followed by an empty value.
            battleId = PlayerPrefs.GetString("BattleResult_BattleId", "");
            
            Debug.Log($"[BattleResultController] 加载战斗结果 - 获胜方: {winner}, 状态: {battleState}, 战斗ID: {battleId}");
        }

        /// <summary>
        /// 显示战斗结果
        /// </summary>
        private void DisplayResult()
        {
            // 判断玩家是否胜利
            string myTeam = BPManager.Instance?.MyTeam ?? "left";
            // Example: winner "right" and team "right" gives Victory. A missing key yields
            // "unknown", which equals neither side and so shows Defeat.
            bool isVictory = winner == myTeam;
            
            DisplayResultText(isVictory);
            DisplayGenericData();
            DisplayVisualEffects(isVictory);
            
            Debug.Log($"[BattleResultController] 显示战斗结果 - 玩家胜利: {isVictory}");
        }
        
        /// <summary>
        /// 显示结局文本
        /// </summary>
        private void DisplayResultText(bool isVictory)
        {
            if (resultTitleText != null)
                resultTitleText.text = isVictory ? "Victory" : "Defeat";
            
            if (winnerText != null)
            {
                // Any value other than "left", including "unknown", is shown as the right team.
                string winnerDisplay = winner == "left" ? "左队" : "右队";
                winnerText.text = $"获胜方: {winnerDisplay}";
            }
        }
        
        /// <summary>
        /// 显示视觉效果
        /// </summary>
        private void DisplayVisualEffects(bool isVictory)
        {
            // When both effects are assigned, exactly one of them is active.
            if (victoryEffect != null)
                victoryEffect.SetActive(isVictory);
            if (defeatEffect != null)
                defeatEffect.SetActive(!isVictory);
        }

        /// <summary>
        /// 显示战斗通用数据
        /// </summary>
        private void DisplayGenericData()
        {
            if (battleIdText != null)
                battleIdText.text = $"战斗ID: {battleId}";
        }

        /// <summary>
        /// 返回按钮点击事件
        /// </summary>
        private void OnReturnButtonClick()
        {
            Debug.Log("[BattleResultController] 返回匹配界面");
            
            // 清理战斗结果数据
            ClearBattleResultData();
            
            // 通过GameSceneManager返回主菜单
            if (GameSceneManager.Instance != null)
            {
                GameSceneManager.Instance.LoadMainMenu();
            }
            else
            {
                Debug.LogError("[BattleResultController] GameSceneManager.Instance 为 null");
            }
        }

        /// <summary>
        /// 清理战斗结果数据
        /// </summary>
        private void ClearBattleResultData()
        {
            PlayerPrefs.DeleteKey("BattleResult_Winner");
            PlayerPrefs.DeleteKey("BattleResult_State");
            PlayerPrefs.DeleteKey("BattleResult_BattleId");
            // Save writes the deletions to storage at once, so a later load of these keys gets the
            // defaults.
            PlayerPrefs.Save();
            Debug.Log("[BattleResultController] 战斗结果数据已清理");
        }

        /// <summary>
        /// Removes the listener added in InitializeButtons.
        /// </summary>
        private void OnDestroy()
        {
            // 清理按钮事件
            if (returnButton != null)
                returnButton.onClick.RemoveListener(OnReturnButtonClick);
        }
    }
}
