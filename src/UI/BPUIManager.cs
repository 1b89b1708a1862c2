/*
 * Runs the ban/pick screen. Awake places the Inspector-assigned character buttons on a grid by
 * their number. Start subscribes to BPManager events that supply the character list, the current
 * action, whose turn it is, each selection and completion. On my turn, a click checks the
 * character against BPManager and shows its sprite half-transparent in my team's next free ban or
 * pick slot. The confirm button then sends the action and makes that slot opaque. Opponent
 * selections fill their team's slot directly, and every chosen character's button is greyed out. A
 * button maps to the character at index number-1 of allCharacters, so the list order must match
 * the button numbers.
 */
using UnityEngine;
using Summon3D.Battle;
using Summon3D.Core.DataModels;
using Summon3D.Socket.Messages;
using Summon3D.Core;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

namespace Summon3D.UI
{
    /// <summary>
    /// BP阶段UI管理器
    /// 用于手动创建的BP场景，通过Unity Inspector直接指定UI元素
    ///
    /// UI层级：
    /// - Canvas → BPPanel(此脚本)
    ///   - CurrentPhaseText / StatusText
    ///   - LeftBanSlot1-3 / LeftPickSlot1-3
    ///   - RightBanSlot1-3 / RightPickSlot1-3
    ///   - ConfirmButton
    ///   - 角色按钮（按number值自动排版）
    /// </summary>
    public class BPUIManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to reach Awake. Later copies destroy their GameObject and
        /// never lay out buttons or subscribe to events.
        /// </summary>
        public static BPUIManager Instance { get; private set; }

        [Header("Status Display")]
        [SerializeField] private TextMeshProUGUI statusText;
        /// <summary>
        /// Its text is written by OnActionTurn and then extended by OnMyTurnStarted, so it holds
        /// the step, team and action followed by a turn tag.
        /// </summary>
        [SerializeField] private TextMeshProUGUI currentPhaseText;

        [Header("Character Buttons")]
        [SerializeField] private List<CharacterButtonData> characterButtons = new List<CharacterButtonData>();

        [Header("Grid Layout Settings")]
        [SerializeField] private int charactersPerRow = 9;
        [SerializeField] private float xOffsetPerCharacter = 90f;
        /// <summary>
        /// Negative so that each new row sits lower than the previous one.
        /// </summary>
        [SerializeField] private float yOffsetPerRow = -112f;
        /// <summary>
        /// Anchored position of the button with number 1, which is row 0, column 0.
        /// </summary>
        [SerializeField] private Vector2 startPosition = new Vector2(-360, 200f);

        [Header("Ban/Pick Display Slots")]
        [Header("Left Team Ban Slots (1-3)")]
        [SerializeField] private Image leftBanSlot1;
        /// <summary>
        /// Each team's slots are filled in order 1, 2, 3 by GetNextAvailableSlot, and the ban and
        /// pick sets are tracked separately.
        /// </summary>
        [SerializeField] private Image leftBanSlot2;
        [SerializeField] private Image leftBanSlot3;

        [Header("Left Team Pick Slots (1-3)")]
        [SerializeField] private Image leftPickSlot1;
        [SerializeField] private Image leftPickSlot2;
        [SerializeField] private Image leftPickSlot3;

        [Header("Right Team Ban Slots (1-3)")]
        [SerializeField] private Image rightBanSlot1;
        [SerializeField] private Image rightBanSlot2;
        [SerializeField] private Image rightBanSlot3;

        [Header("Right Team Pick Slots (1-3)")]
        [SerializeField] private Image rightPickSlot1;
        [SerializeField] private Image rightPickSlot2;
        [SerializeField] private Image rightPickSlot3;

        [Header("Action Buttons")]
        [SerializeField] private Button confirmButton;

        [Header("BP Panel")]
        [SerializeField] private GameObject bpPanel;

        // 当前选择
        private string selectedCharacterId;
        /// <summary>
        /// Set on a valid click and reset to -1 on confirm. The sprite lookups use the index passed
        /// to each method rather than this field.
        /// </summary>
        private int selectedButtonIndex = -1;
        /// <summary>
        /// Written only by OnMyTurnStarted. Character clicks are rejected while it is false.
        /// </summary>
        private bool isMyTurn;
        /// <summary>
        /// Ordered character ids. The position of an id plus one is the number of the button that
        /// represents it. It is filled by RefreshBPUI or OnBPStateReceived and read by every
        /// id-to-button lookup.
        /// </summary>
        private List<string> allCharacters = new List<string>();

        // 当前动作类型
        private string currentAction = "";

        // 我的队伍
        private string myTeam = "";

        // 预选槽位（显示角色头像但保持半透明）
        private Image preSelectSlot;

        // 空Ban贴图
        private Sprite emptySprite;

        /// <summary>
        /// Layout runs here so that buttons are positioned and wired before the first frame,
        /// independently of whether BPManager exists yet.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                // The duplicate returns right away, so its buttons keep their Inspector positions
                // and listeners.
                Destroy(gameObject);
                return;
            }
            AutoLayoutButtons();
        }

        /// <summary>
        /// Subscribes in Start rather than Awake, which gives BPManager its own Awake first. If
        /// BPManager is missing, no events are registered and myTeam falls back to "left".
        /// </summary>
        private void Start()
        {
            Debug.Log($"[BPUIManager] Start - BPUIManager开始初始化");

            // 获取我的队伍 - 使用单例
            myTeam = BPManager.Instance?.MyTeam ?? "left";
            Debug.Log($"[BPUIManager] Start - 队伍: {myTeam}");

            Debug.Log($"[BPUIManager] Start - BPManager.Instance是否为null: {BPManager.Instance == null}");

            Debug.Log($"[BPUIManager] Start - currentPhaseText是否为null: {currentPhaseText == null}");
            Debug.Log($"[BPUIManager] Start - statusText是否为null: {statusText == null}");

            // Registration comes before the state pull below, so an event raised afterwards is not
            // missed.
            RegisterBPEvents();
            InitializeUI();

            // 主动获取并刷新初始BP状态
            if (BPManager.Instance != null && BPManager.Instance.IsInBPPhase)
            {
                Debug.Log($"[BPUIManager] Start - BP阶段已开始，立即更新UI");
                // Covers the case where BP began before this component subscribed. The character
                // list is then read directly instead of waiting for OnBPStateReceived.
                RefreshBPUI();
            }
            else
            {
                Debug.Log($"[BPUIManager] Start - BP阶段未开始，等待BP状态 (Instance: {BPManager.Instance != null}, IsInBPPhase: {BPManager.Instance?.IsInBPPhase})");
            }

            Debug.Log($"[BPUIManager] Start - BPUIManager初始化完成");
        }

        /// <summary>
        /// 刷新BP UI显示
        /// </summary>
        private void RefreshBPUI()
        {
            // Replaces allCharacters with a copy of the manager's list, so later changes to the
            // manager's collection do not shift the button mapping here. It does not touch button
            // states or slots.
            if (BPManager.Instance != null)
            {
                allCharacters = new List<string>(BPManager.Instance.GetAllCharacters());
                ShowStatus("BP阶段进行中", Color.white);
                Debug.Log($"[BPUIManager] UI刷新 - 可用角色数: {allCharacters.Count}");
            }
        }

        /// <summary>
        /// 自动排版按钮 - 每行charactersPerRow个按钮，超出换行
        /// </summary>
        public void AutoLayoutButtons()
        {
            foreach (var data in characterButtons)
            {
                if (data.button == null) continue;

                // Numbers are 1-based, so number 1 maps to grid cell 0.
                int gridIndex = data.number - 1;
                int row = gridIndex / charactersPerRow;
                int col = gridIndex % charactersPerRow;

                float x = startPosition.x + col * xOffsetPerCharacter;
                float y = startPosition.y + row * yOffsetPerRow;

                RectTransform rt = data.button.GetComponent<RectTransform>();
                if (rt != null)
                {
                    rt.anchoredPosition = new Vector2(x, y);
                }

                // CharacterButtonData is a class with no Equals override, so IndexOf finds this
                // entry's own list position. A fresh local is captured on each iteration, so each
                // listener reports its own index.
                int buttonIndex = characterButtons.IndexOf(data);
                data.button.onClick.RemoveAllListeners();
                data.button.onClick.AddListener(() => OnCharacterButtonClicked(buttonIndex));
            }

            Debug.Log($"[BPUIManager] 自动排版完成，共 {characterButtons.Count} 个按钮（按number值定位）");
        }

        /// <summary>
        /// 注册BP事件
        /// </summary>
        private void RegisterBPEvents()
        {
            Debug.Log($"[BPUIManager] RegisterBPEvents - 开始注册BP事件");
            if (BPManager.Instance == null)
            {
                Debug.LogError("[BPUIManager] RegisterBPEvents - BPManager.Instance为null，无法注册事件");
                return;
            }

            Debug.Log("[BPUIManager] RegisterBPEvents - BPManager.Instance存在，开始注册事件");
            BPManager.Instance.OnBPStateReceived += OnBPStateReceived;
            Debug.Log("[BPUIManager] RegisterBPEvents - OnBPStateReceived事件已注册");
            BPManager.Instance.OnActionTurn += OnActionTurn;
            Debug.Log("[BPUIManager] RegisterBPEvents - OnActionTurn事件已注册");
            BPManager.Instance.OnMyTurnStarted += OnMyTurnStarted;
            Debug.Log("[BPUIManager] RegisterBPEvents - OnMyTurnStarted事件已注册");
            BPManager.Instance.OnBPSelection += OnBPSelection;
            Debug.Log("[BPUIManager] RegisterBPEvents - OnBPSelection事件已注册");
            BPManager.Instance.OnBPCompleted += OnBPCompleted;
            Debug.Log("[BPUIManager] RegisterBPEvents - OnBPCompleted事件已注册");
            Debug.Log("[BPUIManager] RegisterBPEvents - 所有BP事件注册完成");
        }

        /// <summary>
        /// 初始化UI
        /// </summary>
        private void InitializeUI()
        {
            // Only the confirm listener is added here. Character button listeners are added in
            // AutoLayoutButtons.
            confirmButton?.onClick.AddListener(OnConfirmButtonClick);
        }

        /// <summary>
        /// 获取按钮的用户自定义头像（从按钮自身的Image组件获取）
        /// </summary>
        public Sprite GetCharacterSprite(int buttonIndex)
        {
            if (buttonIndex < 0 || buttonIndex >= characterButtons.Count)
                return null;
            
            var btn = characterButtons[buttonIndex].button;
            if (btn == null) return null;
            
            var image = btn.GetComponent<Image>();
            return image?.sprite;
        }

        /// <summary>
        /// 根据角色ID获取对应按钮的头像
        /// </summary>
        /// <param name="characterId">角色ID（如"christina"）</param>
        /// <returns>角色头像Sprite，找不到返回null</returns>
        public Sprite GetCharacterSpriteById(string characterId)
        {
            if (string.IsNullOrEmpty(characterId) || allCharacters == null)
                return null;

            // 从 allCharacters 列表中查找角色ID对应的索引
            int characterIndex = allCharacters.IndexOf(characterId);
            if (characterIndex < 0)
                return null;

            // number 是从1开始的数字，角色索引是从0开始的，所以需要加1
            int targetNumber = characterIndex + 1;

            // 遍历按钮数据，根据 number 找到按钮索引
            for (int i = 0; i < characterButtons.Count; i++)
            {
                if (characterButtons[i].number == targetNumber)
                {
                    return GetCharacterSprite(i);
                }
            }

            return null;
        }

        /// <summary>
        /// 获取下一个可用的槽位
        /// </summary>
        private Image GetNextAvailableSlot(string team, string action)
        {
            bool isLeftTeam = team == "left";

            if (action == "ban")
            {
                if (isLeftTeam)
                {
                    if (leftBanSlot1?.sprite == null || leftBanSlot1.sprite == emptySprite) return leftBanSlot1;
                    if (leftBanSlot2?.sprite == null || leftBanSlot2.sprite == emptySprite) return leftBanSlot2;
                    if (leftBanSlot3?.sprite == null || leftBanSlot3.sprite == emptySprite) return leftBanSlot3;
                }
                else
                {
                    if (rightBanSlot1?.sprite == null || rightBanSlot1.sprite == emptySprite) return rightBanSlot1;
                    if (rightBanSlot2?.sprite == null || rightBanSlot2.sprite == emptySprite) return rightBanSlot2;
                    if (rightBanSlot3?.sprite == null || rightBanSlot3.sprite == emptySprite) return rightBanSlot3;
                }
            }
            else if (action == "pick")
            {
                if (isLeftTeam)
                {
                    if (leftPickSlot1?.sprite == null || leftPickSlot1.sprite == emptySprite) return leftPickSlot1;
                    if (leftPickSlot2?.sprite == null || leftPickSlot2.sprite == emptySprite) return leftPickSlot2;
                    if (leftPickSlot3?.sprite == null || leftPickSlot3.sprite == emptySprite) return leftPickSlot3;
                }
                else
                {
                    if (rightPickSlot1?.sprite == null || rightPickSlot1.sprite == emptySprite) return rightPickSlot1;
                    if (rightPickSlot2?.sprite == null || rightPickSlot2.sprite == emptySprite) return rightPickSlot2;
                    if (rightPickSlot3?.sprite == null || rightPickSlot3.sprite == emptySprite) return rightPickSlot3;
                }
            }
            return null;
        }

        /// <summary>
        /// 清除预选槽位
        /// </summary>
        private void ClearPreSelect()
        {
            // Writing emptySprite back makes the slot count as free again in GetNextAvailableSlot.
            // Clearing the reference ensures a later confirm cannot touch this slot.
            if (preSelectSlot != null)
            {
                preSelectSlot.sprite = emptySprite;
                preSelectSlot = null;
            }
        }

        /// <summary>
        /// 显示预选（换贴图并设为半透明）
        /// </summary>
        private void ShowPreSelect(int buttonIndex)
        {
            // Clearing first means that clicking a different character reuses the same freed slot
            // instead of taking the next one.
            ClearPreSelect();

            // Uses my team and currentAction from the last OnActionTurn. If all three slots are
            // full, or the action is unknown, nothing is previewed, but the selection itself is
            // still kept.
            Image slot = GetNextAvailableSlot(myTeam, currentAction);
            if (slot == null) return;

            Sprite sprite = GetCharacterSprite(buttonIndex);
            if (sprite != null)
            {
                slot.sprite = sprite;
                slot.color = new Color(1f, 1f, 1f, 0.5f); // 只用半透明区分预选状态
                // Tracked only when a sprite was applied, so a button without art leaves nothing
                // to clear or confirm.
                preSelectSlot = slot;
            }
        }

        /// <summary>
        /// 确认选择（恢复槽位颜色）
        /// </summary>
        private void ConfirmSelection()
        {
            // The slot keeps its sprite after this, so the next GetNextAvailableSlot skips it.
            // That is how my own confirmed choices occupy slots, since OnBPSelection draws only
            // the opponent's.
            if (preSelectSlot != null)
            {
                preSelectSlot.color = Color.white;
                preSelectSlot = null;
            }
        }

        /// <summary>
        /// 角色按钮点击处理
        /// </summary>
        private void OnCharacterButtonClicked(int buttonIndex)
        {
            // The checks run in order: turn, button index, character list, character index, then
            // availability with BPManager. Only a click that passes all of them records the
            // selection and shows the preview.
            Debug.Log($"[BPUIManager] OnCharacterButtonClicked - 按钮索引: {buttonIndex}");

            if (!isMyTurn)
            {
                ShowStatus("当前不是你的回合", Color.red);
                return;
            }

            if (buttonIndex < 0 || buttonIndex >= characterButtons.Count)
            {
                Debug.LogError($"[BPUIManager] 无效的按钮索引: {buttonIndex}, 总按钮数: {characterButtons.Count}");
                ShowStatus("无效的按钮", Color.red);
                return;
            }

            // 通过按钮数据获取角色ID
            var buttonData = characterButtons[buttonIndex];
            // For example, a button with number 3 resolves to allCharacters[2].
            int characterIndex = buttonData.number - 1;  // 转换为数组索引（按钮值-1）

            if (allCharacters == null)
            {
                Debug.LogError("[BPUIManager] OnCharacterButtonClicked - allCharacters为null");
                ShowStatus("角色数据未加载", Color.red);
                return;
            }

            Debug.Log($"[BPUIManager] 按钮number: {buttonData.number}, 角色索引: {characterIndex}, allCharacters数量: {allCharacters.Count}");

            if (characterIndex < 0 || characterIndex >= allCharacters.Count)
            {
                Debug.LogError($"[BPUIManager] 无效的角色索引: {characterIndex}, allCharacters数量: {allCharacters.Count}");
                ShowStatus("无效的角色", Color.red);
                return;
            }

            string charId = allCharacters[characterIndex];
            Debug.Log($"[BPUIManager] 解析的角色ID: {charId}");

            // 检查角色是否可用
            if (!BPManager.Instance.IsCharacterAvailable(charId))
            {
                Debug.LogWarning($"[BPUIManager] 角色不可用: {charId}");
                ShowStatus("该角色已被Ban或Pick", Color.red);
                return;
            }

            // 显示预选
            var buttonSprite = GetCharacterSprite(buttonIndex);
            Debug.Log($"[BPUIManager] 按钮头像Sprite: {(buttonSprite != null ? buttonSprite.name : "null")}");

            // A new click replaces any earlier choice made before confirming, and ShowPreSelect
            // moves the preview accordingly.
            selectedCharacterId = charId;
            selectedButtonIndex = buttonIndex;
            ShowPreSelect(buttonIndex);
            ShowStatus($"选择了角色: {charId}，点击确认", Color.yellow);
        }

        /// <summary>
        /// 确认按钮点击处理
        /// </summary>
        private void OnConfirmButtonClick()
        {
            // Sends the current action together with whatever was last selected. That is null when
            // no character has been clicked since the previous confirm.
            BPManager.Instance.ExecuteBPAction(currentAction, selectedCharacterId);
            ConfirmSelection();
            selectedCharacterId = null;
            selectedButtonIndex = -1;
        }

        /// <summary>
        /// 显示对方的选择 - 换贴图并以不透明颜色显示
        /// </summary>
        private void ShowOpponentSelection(string team, string action, string characterId)
        {
            Debug.Log($"[BPUIManager] ShowOpponentSelection - team={team}, action={action}, characterId={characterId}, allCharacters数量={allCharacters?.Count ?? 0}");

            if (allCharacters == null)
            {
                Debug.LogError("[BPUIManager] ShowOpponentSelection - allCharacters为null，无法显示对方选择");
                return;
            }

            // 找到角色在allCharacters中的索引
            int characterIndex = allCharacters.IndexOf(characterId);
            Debug.Log($"[BPUIManager] ShowOpponentSelection - characterIndex={characterIndex}");

            if (characterIndex < 0)
            {
                Debug.LogError($"[BPUIManager] ShowOpponentSelection - 找不到角色 {characterId} 在 allCharacters 中");
                return;
            }

            // 转换为目标number值（索引+1）
            int targetNumber = characterIndex + 1;
            int buttonIndex = -1;

            // 找到对应number值的按钮
            for (int i = 0; i < characterButtons.Count; i++)
            {
                if (characterButtons[i].number == targetNumber)
                {
                    buttonIndex = i;
                    // Stops at the first match, so if two buttons share a number, the earlier one
                    // in the list supplies the sprite.
                    break;
                }
            }

            Debug.Log($"[BPUIManager] ShowOpponentSelection - targetNumber={targetNumber}, buttonIndex={buttonIndex}");

            if (buttonIndex < 0)
            {
                Debug.LogError($"[BPUIManager] ShowOpponentSelection - 找不到对应number={targetNumber}的按钮");
                return;
            }

            Sprite sprite = GetCharacterSprite(buttonIndex);
            Debug.Log($"[BPUIManager] ShowOpponentSelection - sprite={(sprite != null ? sprite.name : "null")}");

            if (sprite == null)
            {
                Debug.LogError("[BPUIManager] ShowOpponentSelection - 获取不到角色头像sprite");
                return;
            }

            Image slot = GetNextAvailableSlot(team, action);
            Debug.Log($"[BPUIManager] ShowOpponentSelection - slot={(slot != null ? slot.name : "null")}");

            if (slot != null)
            {
                slot.sprite = sprite;
                slot.color = Color.white;
                Debug.Log($"[BPUIManager] ShowOpponentSelection - 成功显示角色 {characterId} 到 {team}队的{action}槽位");
            }
            else
            {
                Debug.LogError($"[BPUIManager] ShowOpponentSelection - 找不到可用的{team}队{action}槽位");
            }
        }

        /// <summary>
        /// BP状态回调
        /// </summary>
        private void OnBPStateReceived(BPStateData state)
        {
            Debug.Log($"[BPUIManager] OnBPStateReceived - state.allCharacters数量: {state.allCharacters?.Length ?? 0}");
            Debug.Log($"[BPUIManager] OnBPStateReceived - state.availableCharacters数量: {state.availableCharacters?.Length ?? 0}");
            Debug.Log($"[BPUIManager] OnBPStateReceived - 当前allCharacters数量: {allCharacters?.Count ?? 0}");

            // 如果当前有数据，且新数据为空，保留当前数据
            if (allCharacters != null && allCharacters.Count > 0)
            {
                if (state.allCharacters == null || state.allCharacters.Length == 0)
                {
                    if (state.availableCharacters == null || state.availableCharacters.Length == 0)
                    {
                        Debug.LogWarning("[BPUIManager] OnBPStateReceived - 新数据为空，保留现有allCharacters数据");
                        return;  // 保留现有数据，不覆盖
                    }
                }
            }

            if (state.allCharacters == null || state.allCharacters.Length == 0)
            {
                Debug.LogWarning("[BPUIManager] OnBPStateReceived - allCharacters为空，尝试使用availableCharacters");
                // 如果allCharacters为空，尝试使用availableCharacters
                if (state.availableCharacters != null && state.availableCharacters.Length > 0)
                {
                    // The fallback list replaces the whole mapping. For example, with 12
                    // characters held and 8 available received, button number 3 then resolves to
                    // the third available id.
                    allCharacters = new List<string>(state.availableCharacters);
                    Debug.Log($"[BPUIManager] OnBPStateReceived - 使用availableCharacters，数量: {allCharacters.Count}");
                }
                else
                {
                    Debug.LogError("[BPUIManager] OnBPStateReceived - allCharacters和availableCharacters都为空！");
                    // 保留现有数据，不覆盖
                    if (allCharacters == null)
                    {
                        allCharacters = new List<string>();
                    }
                }
            }
            else
            {
                allCharacters = new List<string>(state.allCharacters);
                Debug.Log($"[BPUIManager] OnBPStateReceived - 使用allCharacters，数量: {allCharacters.Count}");
            }

            ShowStatus("BP阶段开始", Color.white);

            // 禁用已被选择的角色按钮
            DisableSelectedCharacters(state);
        }

        /// <summary>
        /// 禁用已被选择的角色按钮
        /// </summary>
        private void DisableSelectedCharacters(BPStateData state)
        {
            Debug.Log("[BPUIManager] DisableSelectedCharacters - 开始禁用已选/禁用角色");
            if (state.bannedCharacters != null)
            {
                foreach (var charId in state.bannedCharacters)
                {
                    if (!string.IsNullOrEmpty(charId))
                    {
                        Debug.Log($"[BPUIManager] DisableSelectedCharacters - 禁用已Ban角色: {charId}");
                        DisableCharacterButton(charId);
                    }
                }
            }
            if (state.pickedCharacters?.left != null)
            {
                foreach (var charId in state.pickedCharacters.left)
                {
                    if (!string.IsNullOrEmpty(charId))
                    {
                        Debug.Log($"[BPUIManager] DisableSelectedCharacters - 禁用已Pick角色(左队): {charId}");
                        DisableCharacterButton(charId);
                    }
                }
            }
            if (state.pickedCharacters?.right != null)
            {
                foreach (var charId in state.pickedCharacters.right)
                {
                    if (!string.IsNullOrEmpty(charId))
                    {
                        Debug.Log($"[BPUIManager] DisableSelectedCharacters - 禁用已Pick角色(右队): {charId}");
                        DisableCharacterButton(charId);
                    }
                }
            }
            Debug.Log("[BPUIManager] DisableSelectedCharacters - 完成");
        }

        /// <summary>
        /// 行动回合回调
        /// </summary>
        private void OnActionTurn(ActionTurnData data)
        {
            Debug.Log($"[BPUIManager] OnActionTurn - 步骤: {data.currentStep}, 队伍: {data.currentTeam}, 动作: {data.action}");
            Debug.Log($"[BPUIManager] OnActionTurn - currentPhaseText是否为null: {currentPhaseText == null}");
            Debug.Log($"[BPUIManager] OnActionTurn - statusText是否为null: {statusText == null}");
            Debug.Log($"[BPUIManager] OnActionTurn - data.message是否为null: {data.message == null}");

            // Stored before any status text so that OnMyTurnStarted, and any later click and
            // confirm, use this turn's "ban" or "pick".
            currentAction = data.action;

            if (currentPhaseText != null)
            {
                // Rewrites the whole phase text, which also drops the turn tag added by the
                // previous OnMyTurnStarted.
                string phaseText = $"步骤 {data.currentStep}: {data.currentTeam}队 {data.action.ToUpper()}";
                Debug.Log($"[BPUIManager] OnActionTurn - 更新currentPhaseText: {phaseText}");
                currentPhaseText.text = phaseText;
            }
            else
            {
                Debug.LogError("[BPUIManager] OnActionTurn - currentPhaseText为null，无法更新UI");
            }

            string statusMessage = data.message ?? "等待行动";
            Debug.Log($"[BPUIManager] OnActionTurn - 调用ShowStatus，消息: {statusMessage}");
            ShowStatus(statusMessage, Color.cyan);
            Debug.Log($"[BPUIManager] OnActionTurn - 处理完成");
        }

        /// <summary>
        /// 轮到我的回合
        /// </summary>
        private void OnMyTurnStarted(bool isMyTurn)
        {
            Debug.Log($"[BPUIManager] OnMyTurnStarted - 是否我的回合: {isMyTurn}, 当前动作: {currentAction}");
            Debug.Log($"[BPUIManager] OnMyTurnStarted - currentPhaseText是否为null: {currentPhaseText == null}");

            this.isMyTurn = isMyTurn;
            string statusMessage = isMyTurn ? $"你的回合！请{currentAction}" : "等待对手...";
            Color statusColor = isMyTurn ? Color.yellow : Color.gray;
            Debug.Log($"[BPUIManager] OnMyTurnStarted - 调用ShowStatus，消息: {statusMessage}");
            ShowStatus(statusMessage, statusColor);

            if (currentPhaseText != null)
            {
                string turnInfo = isMyTurn ? "(你的回合)" : "(对手回合)";
                // Appends to the existing text, so two calls without an OnActionTurn in between
                // leave two turn tags.
                string phaseText = currentPhaseText.text + " " + turnInfo;
                Debug.Log($"[BPUIManager] OnMyTurnStarted - 更新currentPhaseText: {phaseText}");
                currentPhaseText.text = phaseText;
            }
            else
            {
                Debug.LogError("[BPUIManager] OnMyTurnStarted - currentPhaseText为null，无法更新UI");
            }
            Debug.Log($"[BPUIManager] OnMyTurnStarted - 处理完成");
        }

        /// <summary>
        /// BP选择回调
        /// </summary>
        private void OnBPSelection(BPSelectionData data)
        {
            Debug.Log($"[BPUIManager] OnBPSelection - 收到BP选择: team={data.team}, action={data.action}, characterId={data.characterId}, myTeam={myTeam}");
            
            // 如果是对方的选择，显示对方的Ban/Pick
            if (data.team != myTeam && !string.IsNullOrEmpty(data.characterId))
            {
                Debug.Log($"[BPUIManager] OnBPSelection - 显示对方选择，调用ShowOpponentSelection");
                ShowOpponentSelection(data.team, data.action, data.characterId);
            }
            else
            {
                Debug.Log($"[BPUIManager] OnBPSelection - 不显示对方选择: team==myTeam? {(data.team == myTeam)}, characterId为空? {string.IsNullOrEmpty(data.characterId)}");
            }

            // 禁用已被选择的角色按钮
            if (!string.IsNullOrEmpty(data.characterId))
            {
                DisableCharacterButton(data.characterId);
            }
            ShowStatus($"{data.team}队 {data.action}: {data.characterId ?? "空Ban"}", Color.white);
        }

        /// <summary>
        /// 禁用已被选择的角色按钮
        /// </summary>
        private void DisableCharacterButton(string characterId)
        {
            Debug.Log($"[BPUIManager] DisableCharacterButton - 禁用角色: {characterId}");

            if (allCharacters == null)
            {
                Debug.LogError("[BPUIManager] DisableCharacterButton - allCharacters为null，无法禁用按钮");
                return;
            }

            // 找到角色在allCharacters中的索引
            int characterIndex = allCharacters.IndexOf(characterId);
            if (characterIndex < 0)
            {
                Debug.LogWarning($"[BPUIManager] DisableCharacterButton - 找不到角色 {characterId}");
                return;
            }

            // 转换为目标number值（索引+1）
            int targetNumber = characterIndex + 1;

            // 遍历按钮找到匹配number的按钮
            foreach (var buttonData in characterButtons)
            {
                if (buttonData.number == targetNumber)
                {
                    if (buttonData.button != null)
                    {
                        buttonData.button.interactable = false;
                        var image = buttonData.button.GetComponent<Image>();
                        if (image != null)
                        {
                            // The tint changes only color. The sprite stays the same, so
                            // GetCharacterSprite still returns the art for slot display.
                            image.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
                        }
                        Debug.Log($"[BPUIManager] DisableCharacterButton - 已禁用按钮 number={targetNumber}");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// BP完成回调
        /// </summary>
        private void OnBPCompleted(BPCompletedData data)
        {
            ShowStatus("BP完成！准备排序...", Color.green);

            // 隐藏BP面板
            if (bpPanel != null)
            {
                bpPanel.SetActive(false);
                Debug.Log("[BPUIManager] BP面板已隐藏");
            }

            // 显示排序面板
            if (SortingUIManager.Instance != null)
            {
                SortingUIManager.Instance.ShowSortingPanel();
                Debug.Log("[BPUIManager] 排序面板已显示");
            }
            else
            {
                Debug.LogError("[BPUIManager] SortingUIManager.Instance为null，无法显示排序面板");
            }
        }

        /// <summary>
        /// 显示状态
        /// </summary>
        private void ShowStatus(string message, Color color)
        {
            Debug.Log($"[BPUIManager] ShowStatus - 开始，消息: {message}, statusText是否为null: {statusText == null}");
            if (statusText != null)
            {
                statusText.text = message;
                statusText.color = color;
                Debug.Log($"[BPUIManager] ShowStatus - 状态已更新: {message}");
            }
            else
            {
                Debug.LogWarning("[BPUIManager] ShowStatus - statusText为null，无法更新状态文本");
            }
            Debug.Log($"[BPUIManager] ShowStatus - 完成");
        }

        public void OnValidate()
        {
        }

        /// <summary>
        /// Serializable so entries can be edited in the Inspector list.
        /// </summary>
        [System.Serializable]
        public class CharacterButtonData
        {
            public Button button;
            /// <summary>
            /// 1-based. It sets both the grid cell (number - 1) and the character
            /// (allCharacters[number - 1]) that the button stands for.
            /// </summary>
            public int number;
        }
    }
}
