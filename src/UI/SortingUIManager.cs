/*
 * Runs the character ordering step that follows the picks. ShowSortingPanel shows the panel, reads
 * this team's picked characters from BPManager's state and puts their portraits from BPUIManager
 * on up to three buttons. Each click appends that character to an order of at most three distinct
 * ids, which is mirrored in three slots. Clear empties the order, and Confirm sends it through
 * WebSocketManager once all three places are filled. When WebSocketManager reports that sorting is
 * complete, the battle scene load and the battle-ready process start with the battle id and this
 * team.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using TMPro;
using Summon3D.Battle;
using Summon3D.Core;
using Summon3D.Core.DataModels;

namespace Summon3D.UI
{
    /// <summary>
    /// 角色排序UI管理器
    /// </summary>
    public class SortingUIManager : MonoBehaviour
    {
        public static SortingUIManager Instance { get; private set; }

        [Header("角色按钮")]
        [SerializeField] private Button characterButton1;
        [SerializeField] private Button characterButton2;
        [SerializeField] private Button characterButton3;

        [Header("排序显示槽")]
        [SerializeField] private Image sortingSlot1;
        [SerializeField] private Image sortingSlot2;
        [SerializeField] private Image sortingSlot3;

        [Header("操作按钮")]
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button clearButton;

        [Header("状态显示")]
        [SerializeField] private TextMeshProUGUI statusText;

        [Header("排序面板")]
        [SerializeField] private GameObject sortingPanel;

        /// <summary>
        /// Filled from BPManager's state each time the panel is shown; button index i maps to entry
        /// i.
        /// </summary>
        private List<string> myPickedCharacters = new List<string>();
        /// <summary>
        /// The order being built: at most three distinct ids, kept in slot order.
        /// </summary>
        private List<string> currentSorting = new List<string>();
        /// <summary>
        /// Holds only the sprites that were found, so its indices can drift from the button indices
        /// when a lookup fails. For example, picks a, b, c with b missing give [a, c].
        /// </summary>
        private List<Sprite> characterSprites = new List<Sprite>();

        private void Awake()
        {
            // The first instance to wake becomes Instance; any later one destroys its whole
            // GameObject.
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void Start()
        {
            // 初始隐藏排序面板
            if (sortingPanel != null)
            {
                // The panel stays hidden until ShowSortingPanel is called.
                sortingPanel.SetActive(false);
            }
            
            InitializeButtons();
            // If WebSocketManager.Instance is null when Start runs, no subscription is made, and
            // none is tried later.
            RegisterEvents();
        }

        /// <summary>
        /// 显示排序面板
        /// </summary>
        public void ShowSortingPanel()
        {
            if (sortingPanel != null)
            {
                sortingPanel.SetActive(true);
                Debug.Log("[SortingUIManager] 排序面板已显示");
            }
            // Picks are reloaded on every show. An order already built in currentSorting is kept.
            LoadMyPickedCharacters();
        }

        private void OnDestroy()
        {
            UnregisterEvents();
        }

        #region 初始化

        /// <summary>
        /// Each character button passes a fixed index from 0 to 2, and unassigned buttons are
        /// skipped. Listeners are added once, from Start.
        /// </summary>
        private void InitializeButtons()
        {
            // 角色按钮点击
            if (characterButton1 != null)
                characterButton1.onClick.AddListener(() => OnCharacterButtonClicked(0));
            
            if (characterButton2 != null)
                characterButton2.onClick.AddListener(() => OnCharacterButtonClicked(1));
            
            if (characterButton3 != null)
                characterButton3.onClick.AddListener(() => OnCharacterButtonClicked(2));

            // 操作按钮
            if (confirmButton != null)
                confirmButton.onClick.AddListener(OnConfirmButtonClicked);
            
            if (clearButton != null)
                clearButton.onClick.AddListener(OnClearButtonClicked);

            Debug.Log("[SortingUIManager] 按钮初始化完成");
        }

        /// <summary>
        /// 加载我方pick的角色
        /// </summary>
        private void LoadMyPickedCharacters()
        {
            Debug.Log("[SortingUIManager] LoadMyPickedCharacters - 开始加载");
            
            // A missing BPManager or a missing state returns before the list is cleared, so picks
            // loaded earlier stay in effect.
            if (BPManager.Instance == null)
            {
                Debug.LogError("[SortingUIManager] BPManager.Instance为null");
                return;
            }

            BPStateData bpState = BPManager.Instance.GetBPState();
            if (bpState == null)
            {
                Debug.LogError("[SortingUIManager] BPState为null");
                return;
            }

            string myTeam = BPManager.Instance.MyTeam;
            Debug.Log($"[SortingUIManager] 我的队伍: {myTeam}");
            Debug.Log($"[SortingUIManager] pickedCharacters是否为null: {bpState.pickedCharacters == null}");
            
            myPickedCharacters.Clear();
            if (bpState.pickedCharacters != null)
            {
                Debug.Log($"[SortingUIManager] left: {bpState.pickedCharacters.left?.Length ?? 0}个");
                Debug.Log($"[SortingUIManager] right: {bpState.pickedCharacters.right?.Length ?? 0}个");
                
                // Only the exact strings "left" and "right" select a side. Any other team value,
                // or a null array for the side, leaves the list empty.
                if (myTeam == "left" && bpState.pickedCharacters.left != null)
                {
                    // Copies the array, so later changes to the list leave the BP state untouched.
                    myPickedCharacters = new List<string>(bpState.pickedCharacters.left);
                }
                else if (myTeam == "right" && bpState.pickedCharacters.right != null)
                {
                    myPickedCharacters = new List<string>(bpState.pickedCharacters.right);
                }
            }

            Debug.Log($"[SortingUIManager] 加载我方pick的角色: {myPickedCharacters.Count}个");
            if (myPickedCharacters.Count > 0)
            {
                Debug.Log($"[SortingUIManager] 角色列表: {string.Join(", ", myPickedCharacters)}");
            }

            // 加载角色头像
            LoadCharacterSprites();
        }

        /// <summary>
        /// 加载角色头像
        /// </summary>
        private void LoadCharacterSprites()
        {
            characterSprites.Clear();

            // Without BPUIManager no portraits are set, and the buttons keep whatever images they
            // had before.
            if (BPUIManager.Instance == null)
            {
                Debug.LogError("[SortingUIManager] BPUIManager.Instance为null，无法获取角色头像");
                return;
            }

            Button[] buttons = new Button[] { characterButton1, characterButton2, characterButton3 };

            // Only the first three picks get buttons: five picks still fill buttons 0 to 2 only.
            // With two picks, the third button keeps its old image.
            for (int i = 0; i < myPickedCharacters.Count && i < buttons.Length; i++)
            {
                string characterId = myPickedCharacters[i];
                Sprite sprite = BPUIManager.Instance.GetCharacterSpriteById(characterId);

                if (sprite != null)
                {
                    characterSprites.Add(sprite);

                    // 设置按钮头像
                    if (buttons[i] != null)
                    {
                        Image buttonImage = buttons[i].GetComponent<Image>();
                        if (buttonImage != null)
                        {
                            buttonImage.sprite = sprite;
                            // White removes any tint, so the sprite shows in its own colours.
                            buttonImage.color = Color.white;
                            Debug.Log($"[SortingUIManager] 设置按钮{i}头像: {characterId} -> {sprite.name}");
                        }
                    }
                }
                else
                {
                    Debug.LogWarning($"[SortingUIManager] 无法获取角色头像: {characterId}");
                }
            }

            Debug.Log($"[SortingUIManager] 加载角色头像完成: {characterSprites.Count}个");
        }

        #endregion

        #region 事件监听

        private void RegisterEvents()
        {
            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.OnSortingCompleted += OnSortingCompleted;
                WebSocketManager.Instance.OnBattleStarted += OnBattleStarted;
            }
        }

        private void UnregisterEvents()
        {
            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.OnSortingCompleted -= OnSortingCompleted;
                WebSocketManager.Instance.OnBattleStarted -= OnBattleStarted;
            }
        }

        #endregion

        #region 按钮回调

        /// <summary>
        /// 角色按钮点击
        /// </summary>
        private void OnCharacterButtonClicked(int buttonIndex)
        {
            // The bound is the pick count, so a button with no loaded pick does nothing.
            if (buttonIndex < 0 || buttonIndex >= myPickedCharacters.Count) 
            {
                Debug.LogWarning($"[SortingUIManager] 无效的按钮索引: {buttonIndex}");
                return;
            }

            // Duplicates are checked before size, so clicking a character already placed shows the
            // yellow message even when the order is full.
            string characterId = myPickedCharacters[buttonIndex];

            // 防止重复添加
            if (currentSorting.Contains(characterId))
            {
                ShowStatus("该角色已经在排序中", Color.yellow);
                return;
            }

            // 添加到当前排序
            if (currentSorting.Count < 3)
            {
                currentSorting.Add(characterId);
                UpdateSortingDisplay();
                
                // The position shown is the new count, e.g. the second character added reads "位置
                // 2".
                ShowStatus($"已选择: {characterId} (位置 {currentSorting.Count})", Color.green);
            }
            else
            {
                ShowStatus("排序已满，请先清空", Color.red);
            }
        }

        /// <summary>
        /// 更新排序显示
        /// </summary>
        private void UpdateSortingDisplay()
        {
            // All slots are cleared and then refilled from the list, so the display follows
            // currentSorting position by position.
            ClearSortingSlots();

            for (int i = 0; i < currentSorting.Count && i < 3; i++)
            {
                Image slot = GetSortingSlot(i);
                if (slot != null)
                {
                    string characterId = currentSorting[i];
                    Sprite sprite = BPUIManager.Instance?.GetCharacterSpriteById(characterId);
                    // A slot whose sprite is not found stays empty. ClearSortingSlots removes only
                    // sprites, so a slot keeps any colour set earlier.
                    if (sprite != null)
                    {
                        slot.sprite = sprite;
                        slot.color = Color.white;
                    }
                }
            }

            Debug.Log($"[SortingUIManager] 排序显示已更新: {string.Join(", ", currentSorting)}");
        }

        /// <summary>
        /// 获取排序槽
        /// </summary>
        private Image GetSortingSlot(int index)
        {
            // Maps positions 0 to 2 to the three slot fields. Any other index returns null, which
            // callers skip.
            switch (index)
            {
                case 0: return sortingSlot1;
                case 1: return sortingSlot2;
                case 2: return sortingSlot3;
                default: return null;
            }
        }

        /// <summary>
        /// 清空排序槽
        /// </summary>
        private void ClearSortingSlots()
        {
            if (sortingSlot1 != null)
            {
                sortingSlot1.sprite = null;
            }
            
            if (sortingSlot2 != null)
            {
                sortingSlot2.sprite = null;
            }
            
            if (sortingSlot3 != null)
            {
                sortingSlot3.sprite = null;
            }
        }

        /// <summary>
        /// 确认按钮点击
        /// </summary>
        private void OnConfirmButtonClicked()
        {
            // Exactly three ids are required, so with fewer than three picks loaded Confirm can
            // never pass.
            if (currentSorting.Count != 3)
            {
                ShowStatus("请完成3个角色的排序", Color.red);
                return;
            }

            // 发送排序到服务器
            SendSortingToServer();

            // SendSortingToServer is async void and is not awaited, so this status and the button
            // lock apply at once, before the send completes.
            ShowStatus("排序已发送，等待对方...", Color.yellow);

            // 禁用确认按钮，防止重复点击
            if (confirmButton != null)
            {
                // The button stays locked until Clear is pressed, the only place that re-enables
                // it.
                confirmButton.interactable = false;
            }
        }

        /// <summary>
        /// 清空按钮点击
        /// </summary>
        private void OnClearButtonClicked()
        {
            // Resets the order and the slot sprites but keeps the loaded picks and the button
            // portraits.
            currentSorting.Clear();
            ClearSortingSlots();
            ShowStatus("排序已清空", Color.white);

            // 重新启用确认按钮
            if (confirmButton != null)
            {
                confirmButton.interactable = true;
            }
        }

        #endregion

        #region 网络通信

        /// <summary>
        /// 发送排序到服务器
        /// </summary>
        private async void SendSortingToServer()
        {
            if (WebSocketManager.Instance == null)
            {
                Debug.LogError("[SortingUIManager] WebSocketManager为null");
                return;
            }

            // The array is copied from currentSorting at this point, so later edits to the list do
            // not change what is sent. Only characterOrder is set here.
            var data = new SortingData
            {
                characterOrder = currentSorting.ToArray()
            };

            await WebSocketManager.Instance.SendSorting(data);

            // Logged after the await, so it appears only once SendSorting has completed.
            Debug.Log($"[SortingUIManager] 发送排序: {string.Join(", ", currentSorting)}");
        }

        /// <summary>
        /// 排序完成响应
        /// </summary>
        private void OnSortingCompleted(SortingCompletedData data)
        {
            Debug.Log($"[SortingUIManager] OnSortingCompleted - 被调用! battleId={data?.battleId}, message={data?.message}");
            Debug.Log($"[SortingUIManager] OnSortingCompleted - leftOrder长度={data?.leftOrder?.Length}, rightOrder长度={data?.rightOrder?.Length}");
            
            ShowStatus("双方排序完成！加载战斗场景...", Color.green);
            
            // 切换到战斗场景
            Debug.Log("[SortingUIManager] 排序完成，开始加载战斗场景");
            
            // Falls back to "left" when BPManager is missing; battleId is null when the event data
            // is null.
            string myTeam = BPManager.Instance?.MyTeam ?? "left";
            string battleId = data?.battleId;
            
            // The coroutine has no yield before its end, so both steps run within this
            // StartCoroutine call, in the same frame.
            StartCoroutine(LoadBattleScene(battleId, myTeam));
        }

        private System.Collections.IEnumerator LoadBattleScene(string battleId, string myTeam)
        {
            Debug.Log("[SortingUIManager] LoadBattleScene - 协程开始");
            
            // 切换到战斗场景（会触发异步加载并等待完成）
            if (GameSceneManager.Instance != null)
            {
                Debug.Log("[SortingUIManager] 切换到战斗场景");
                // StartBattleReadyProcess is called right after this returns, with no wait in
                // between.
                GameSceneManager.Instance.LoadBattleScene();
            }
            else
            {
                Debug.LogWarning("[SortingUIManager] GameSceneManager.Instance为null，无法切换场景");
            }

            // 开始battle_ready流程
            if (Managers.BattleReadyManager.Instance != null)
            {
                Debug.Log("[SortingUIManager] 调用BattleReadyManager.StartBattleReadyProcess");
                // Runs even when GameSceneManager was missing, because the two steps are checked
                // separately.
                Managers.BattleReadyManager.Instance.StartBattleReadyProcess(battleId, myTeam);
            }
            else
            {
                Debug.LogError("[SortingUIManager] BattleReadyManager.Instance为null，无法发送ready_for_battle");
            }

            Debug.Log("[SortingUIManager] LoadBattleScene - 协程结束");
            yield break;
        }

        /// <summary>
        /// 战斗开始通知
        /// </summary>
        private void OnBattleStarted(BattleStartedData data)
        {
            // Only updates the status line; OnSortingCompleted handles the scene change.
            ShowStatus("战斗开始！", Color.green);
            Debug.Log("[SortingUIManager] 战斗开始！");
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 显示状态消息
        /// </summary>
        private void ShowStatus(string message, Color color)
        {
            // Every status is logged, and it is also shown when the text reference is assigned.
            if (statusText != null)
            {
                statusText.text = message;
                statusText.color = color;
            }
            Debug.Log($"[SortingUIManager] {message}");
        }

        #endregion
    }
}
