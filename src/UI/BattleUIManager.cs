/*
 * Acts as the single scene-wide entry point that battle logic calls to drive the battle screen,
 * forwarding each request to an Inspector-assigned controller for the action bar, character
 * panels, map and turn-status panel, or to the BattleUIController and DamageTextController
 * singletons for health bars and damage text. Most map and health-bar calls first turn grid
 * coordinates into a position id with GetPositionId (x * 3 + y), so callers pass (x, y) and the
 * controllers receive ids. Map clicks and the return button come back in through handlers wired in
 * Awake, and the map handler is removed in OnDestroy. User choices go out through the public
 * events. The shared state is the id of the displayed character panel, the active character and
 * the skill-selection flag.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Summon3D.Core;
using Summon3D.Map;

namespace Summon3D.UI
{
    /// <summary>
    /// 战斗UI管理器 - 单例模式
    /// 负责管理战斗场景中的所有UI元素
    /// </summary>
    public class BattleUIManager : Core.Singleton<BattleUIManager>
    {
        /// <summary>
        /// Used only to switch the health-bar object on and off in ShowBattleUI and HideBattleUI.
        /// The per-position health-bar calls further down go through BattleUIController.Instance,
        /// not through this reference.
        /// </summary>
        [Header("血条UI")]
        [SerializeField] private BattleUIController healthBarController;
        
        /// <summary>
        /// Receives full list rebuilds, single-hero value updates and current-turn highlighting.
        /// Each action-bar wrapper below does nothing when this reference is unassigned.
        /// </summary>
        [Header("行动条UI")]
        [SerializeField] private ActionBarController actionBarController;
        
        /// <summary>
        /// Owns the per-character panels. They are looked up and placed by a character's positionX
        /// alone, because positionY is never passed to this controller.
        /// </summary>
        [Header("角色面板UI")]
        [SerializeField] private CharacterPanelPositionController characterPanelPositionController;
        
        /// <summary>
        /// Exposed through the BattleMapController property. Its OnPositionClickedEvent is
        /// subscribed in InitializeButtons during Awake, so it must be assigned in the Inspector
        /// for map clicks to reach OnMapPositionClicked.
        /// </summary>
        [Header("战斗地图UI")]
        [SerializeField] private BattleMapController battleMapController;
        
        /// <summary>
        /// Written only by UpdateBattleInfo, including through ShowActionResult. The turnInfoText
        /// below is written only by UpdateTurnInfo.
        /// </summary>
        [Header("战斗信息UI")]
        [SerializeField] private TextMeshProUGUI battleInfoText;
        [SerializeField] private TextMeshProUGUI turnInfoText;
        /// <summary>
        /// Switched on by ShowWaitingMessage and off by HideWaitingPanel. The message text is still
        /// set when this reference is missing.
        /// </summary>
        [SerializeField] private GameObject waitingPanel;
        [SerializeField] private TextMeshProUGUI waitingMessageText;
        
        /// <summary>
        /// Turned on only by ShowBattleEndUI, after that method has called HideAllPanels. Start and
        /// ShowBattleUI hide it again.
        /// </summary>
        [Header("战斗结果UI")]
        [SerializeField] private GameObject battleResultPanel;
        [SerializeField] private TextMeshProUGUI resultTitleText;
        [SerializeField] private TextMeshProUGUI resultDetailText;
        /// <summary>
        /// Its click is forwarded to OnReturnToMainMenu, so the subscribers of that event decide
        /// what happens on return.
        /// </summary>
        [SerializeField] private UnityEngine.UI.Button returnButton;

        /// <summary>
        /// Shows whose turn it is. HideTurnStatusPanel and HideSelectActionCharacterPanel both end
        /// up calling the same HideAllPanels on this controller.
        /// </summary>
        [Header("回合状态面板UI")]
        [SerializeField] private TurnStatusPanelController turnStatusPanelController;

        private CharacterBattleData currentCharacter;
        /// <summary>
        /// The character whose panel holds the turn marker and the skill listener.
        /// SetCurrentActiveCharacter uses the old value to reset the previous panel, and
        /// OnSkillButtonClick checks clicks against it.
        /// </summary>
        private CharacterBattleData currentActiveCharacter;
        /// <summary>
        /// Reset to false whenever the active character changes. Otherwise it changes only through
        /// SetSkillSelectionMode, which is called from outside this class.
        /// </summary>
        private bool isInSkillSelectionMode;

        public BattleMapController BattleMapController => battleMapController;

        /// <summary>
        /// Raised when the result panel's return button is clicked.
        /// </summary>
        public event System.Action OnReturnToMainMenu;
        /// <summary>
        /// Raised with the heroID after a skill-button click that passes the active-character
        /// check. It fires after any cancel-mode exit has been signalled.
        /// </summary>
        public event System.Action<string> OnSkillButtonClicked;
        /// <summary>
        /// Raised only from OnSkillButtonClick, when the map was in cancel mode at the time of the
        /// click, and always before OnSkillButtonClicked.
        /// </summary>
        public event System.Action OnSkillSelectionCancelled;
        /// <summary>
        /// Raised by ShowAttackInfo before the attack effects start.
        /// </summary>
        public event System.Action<AttackInfoData> OnAttackInfoDisplay;
        /// <summary>
        /// Raised with the attack's attackId once the effect callback has shown the damage and the
        /// health bar. It is raised at once when the attack cannot be animated.
        /// </summary>
        public event System.Action<string> OnAttackAnimationComplete;

        protected override void Awake()
        {
            // base.Awake runs first so the Singleton base completes its own Awake work before the
            // button and map listeners are added.
            base.Awake();
            InitializeButtons();
        }

        void Start()
        {
            // Starts the scene with the waiting, result and character panels hidden and any map
            // selection cancelled. The health bar and action bar objects are not touched here, so
            // they keep their scene state until ShowBattleUI or HideBattleUI runs.
            HideAllPanels();
        }

        private void InitializeButtons()
        {
            // 返回主菜单按钮
            if (returnButton != null)
            {
                // The lambda reads the event at click time, so subscribers added after Awake still
                // receive the click.
                returnButton.onClick.AddListener(() => OnReturnToMainMenu?.Invoke());
            }

            // 初始化地图位置点击事件
            if (battleMapController != null)
            {
                // This subscription is removed in OnDestroy. Subscribing a second time would make
                // each click run the toggle twice.
                battleMapController.OnPositionClickedEvent += OnMapPositionClicked;
            }
        }

        /// <summary>
        /// Id of the character whose details were last requested from a map click, or null when
        /// none is open. It lets a second click on the same character close the panel.
        /// </summary>
        private string currentDisplayedCharacterId = null;
        
        private void OnMapPositionClicked(int positionId, string characterId)
        {
            // Clicks on empty cells (null or empty characterId) are ignored and leave any open
            // panel as it is.
            if (string.IsNullOrEmpty(characterId)) return;
            
            // For example, a click on hero A requests A's panel and stores A. A second click on A
            // hides all panels and clears the id. A click on B instead requests B's panel
            // directly, with no hide step in between.
            if (characterId == currentDisplayedCharacterId)
            {
                HideAllCharacterPanels();
                currentDisplayedCharacterId = null;
                Debug.Log($"[BattleUIManager] 再次点击同一角色，隐藏面板: {characterId}");
                return;
            }
            
            // If BattleDataManager is missing or does not know the character, nothing is requested
            // and the stored id keeps its previous value.
            var battleData = Core.BattleDataManager.Instance?.GetCharacter(characterId);
            if (battleData != null && characterPanelPositionController != null)
            {
                // The id is recorded as soon as the request is made, so a following click on the
                // same character takes the hide branch above.
                characterPanelPositionController.RequestCharacterDetailsAndShow(characterId, battleData.positionX);
                currentDisplayedCharacterId = characterId;
                Debug.Log($"[BattleUIManager] 请求服务器获取角色详细信息: {characterId}");
            }
        }

        /// <summary>
        /// 显示战斗UI
        /// </summary>
        public void ShowBattleUI()
        {
            if (healthBarController != null)
            {
                // Activates the three controllers' objects and then hides the result and waiting
                // panels. The map and the turn-status panel are left as they are.
                healthBarController.gameObject.SetActive(true);
            }
            
            if (actionBarController != null)
            {
                actionBarController.gameObject.SetActive(true);
            }
            
            if (characterPanelPositionController != null)
            {
                characterPanelPositionController.gameObject.SetActive(true);
            }
            
            HideBattleResult();
            HideWaitingPanel();
        }

        /// <summary>
        /// 隐藏战斗UI
        /// </summary>
        public void HideBattleUI()
        {
            // Panels and map selections are cleared first. After that the two bars are
            // deactivated, but the character panel controller only has its panels hidden, and its
            // GameObject stays active.
            HideAllPanels();
            
            if (healthBarController != null)
            {
                healthBarController.gameObject.SetActive(false);
            }
            
            if (actionBarController != null)
            {
                actionBarController.gameObject.SetActive(false);
            }
            
            if (characterPanelPositionController != null)
            {
                characterPanelPositionController.HideAllPanels();
            }
        }

        private void HideAllPanels()
        {
            // Besides hiding the panels, this cancels any action or character selection that is
            // still running on the map. HideAllCharacterPanels also clears
            // currentDisplayedCharacterId.
            HideWaitingPanel();
            HideBattleResult();
            HideAllCharacterPanels();
            HideAllMapCellSelections();
            CancelActionSelection();
            CancelCharacterSelection();
        }

        #region 血条UI

        /// <summary>
        /// 更新血条
        /// </summary>
        public void UpdateHealthBar(int positionId, float currentHealth, float maxHealth, float currentShield, bool animate = true)
        {
            // These health-bar wrappers call BattleUIController.Instance and do nothing when it is
            // missing. positionId is the x * 3 + y id produced by GetPositionId.
            if (BattleUIController.Instance != null)
            {
                BattleUIController.Instance.SetHealthBar(positionId, currentHealth, maxHealth, currentShield, animate);
            }
        }

        /// <summary>
        /// 显示血条
        /// </summary>
        public void ShowHealthBar(int positionId)
        {
            if (BattleUIController.Instance != null)
            {
                BattleUIController.Instance.ShowHealthBar(positionId);
            }
        }

        /// <summary>
        /// 隐藏血条
        /// </summary>
        public void HideHealthBar(int positionId)
        {
            if (BattleUIController.Instance != null)
            {
                BattleUIController.Instance.HideHealthBar(positionId);
            }
        }

        /// <summary>
        /// 隐藏所有血条
        /// </summary>
        public void HideAllHealthBars()
        {
            if (BattleUIController.Instance != null)
            {
                BattleUIController.Instance.HideAllHealthBars();
            }
        }

        /// <summary>
        /// 清除血条
        /// </summary>
        public void ClearHealthBar(int positionId)
        {
            if (BattleUIController.Instance != null)
            {
                BattleUIController.Instance.ClearHealthBar(positionId);
            }
        }

        #endregion

        #region 行动条UI

        /// <summary>
        /// 显示行动条
        /// </summary>
        public void ShowActionBar(List<ActionBarItemData> characterDataList)
        {
            if (actionBarController != null)
            {
                // ShowActionBar and UpdateActionBar both take the whole list, while
                // UpdateActionBarItem changes a single hero by heroID.
                actionBarController.ShowActionBar(characterDataList);
            }
        }

        /// <summary>
        /// 更新行动条
        /// </summary>
        public void UpdateActionBar(List<ActionBarItemData> characterDataList)
        {
            if (actionBarController != null)
            {
                actionBarController.UpdateActionBar(characterDataList);
            }
        }

        /// <summary>
        /// 更新单个角色的行动条值
        /// </summary>
        public void UpdateActionBarItem(string heroID, float actionValue, float globalValue)
        {
            if (actionBarController != null)
            {
                actionBarController.UpdateActionBarItem(heroID, actionValue, globalValue);
            }
        }

        /// <summary>
        /// 高亮显示当前行动角色
        /// </summary>
        public void HighlightCurrentCharacter(string heroID)
        {
            if (actionBarController != null)
            {
                actionBarController.HighlightCurrentCharacter(heroID);
            }
        }

        /// <summary>
        /// 清除行动条
        /// </summary>
        public void ClearActionBar()
        {
            if (actionBarController != null)
            {
                actionBarController.ClearActionBar();
            }
        }
        
        /// <summary>
        /// 直接从战斗数据更新行动条（简化接口）
        /// </summary>
        public void UpdateActionBarFromData(Core.BattleDataManager battleDataManager)
        {
            if (actionBarController != null)
            {
                // The action bar reads the data manager itself, so the caller does not have to
                // build ActionBarItemData items.
                actionBarController.UpdateFromBattleData(battleDataManager);
            }
        }

        #endregion

        #region 角色面板UI

        /// <summary>
        /// 更新当前行动角色信息面板
        /// </summary>
        public void UpdateCurrentCharacterUI(CharacterBattleData character)
        {
            // Only the turn-info text is refreshed here. The character is also stored in
            // currentCharacter.
            currentCharacter = character;
            UpdateTurnInfo(character);
        }

        /// <summary>
        /// 设置当前活跃角色（并禁用其他角色的技能按钮）
        /// </summary>
        public void SetCurrentActiveCharacter(CharacterBattleData character)
        {
            // The previously active character's panel is reset first: its turn mark is removed and
            // its skill button is disabled, so the old marker does not remain after the turn
            // passes.
            if (currentActiveCharacter != null && characterPanelPositionController != null)
            {
                var previousPanel = characterPanelPositionController.GetPanelForPosition(currentActiveCharacter.positionX);
                previousPanel?.SetCurrentTurn(false);
                previousPanel?.DisableSkillButton();
            }
            
            currentActiveCharacter = character;
            // Any skill-selection mode left over from the previous turn is dropped when the active
            // character changes.
            isInSkillSelectionMode = false;
            
            if (character != null && characterPanelPositionController != null)
            {
                var currentPanel = characterPanelPositionController.GetPanelForPosition(character.positionX);
                if (currentPanel != null)
                {
                    currentPanel.SetCurrentTurn(true);
                    // The click handler is installed only when the panel reports an active skill.
                    // Otherwise the button keeps whatever listeners it already had.
                    if (currentPanel.SkillButton != null && currentPanel.IsActiveSkill)
                    {
                        // RemoveAllListeners runs first so that repeated turns on the same panel
                        // do not stack handlers, which would raise OnSkillButtonClicked several
                        // times for one click.
                        currentPanel.SkillButton.onClick.RemoveAllListeners();
                        // The lambda captures this character's heroID, and OnSkillButtonClick
                        // compares it with the active character at the moment of the click.
                        currentPanel.SkillButton.onClick.AddListener(() => OnSkillButtonClick(character.heroID));
                    }
                }
            }
        }
        
        /// <summary>
        /// 技能按钮点击处理
        /// </summary>
        private void OnSkillButtonClick(string heroID)
        {
            // Drops the click when no character is active, or when the listener belongs to a panel
            // whose character is no longer the active one.
            if (currentActiveCharacter == null || currentActiveCharacter.heroID != heroID)
            {
                return;
            }
            
            // When the map is in cancel mode, cancel mode is ended and announced first.
            // Subscribers therefore see OnSkillSelectionCancelled and then OnSkillButtonClicked,
            // in that order.
            if (battleMapController != null && battleMapController.IsCancelMode())
            {
                battleMapController.ExitCancelMode();
                OnSkillSelectionCancelled?.Invoke();
            }
            
            OnSkillButtonClicked?.Invoke(heroID);
            Debug.Log($"[BattleUIManager] 技能按钮点击: {heroID}");
        }
        
        public bool IsInSkillSelectionMode()
        {
            return isInSkillSelectionMode;
        }
        
        public void SetSkillSelectionMode(bool isSelecting)
        {
            // Only the flag changes; the map and the buttons are not touched.
            isInSkillSelectionMode = isSelecting;
        }

        private void UpdateTurnInfo(CharacterBattleData character)
        {
            if (turnInfoText != null && character != null)
            {
                // A character counts as our side when its team string equals BPManager.MyTeam, and
                // with no BPManager the local side is taken as "left". For example, MyTeam "right"
                // and team "left" give the enemy label.
                string teamText = character.team == (Battle.BPManager.Instance?.MyTeam ?? "left") ? "我方" : "敌方";
                turnInfoText.text = $"{teamText}回合: {character.displayName}";
            }
        }

        /// <summary>
        /// 显示角色详情信息
        /// 通过服务器获取角色详细信息后显示
        /// </summary>
        public void ShowCharacterDetails(CharacterBattleData character)
        {
            if (characterPanelPositionController != null && character != null)
            {
                // Builds the panel data from local battle data and hands it to
                // OnCharacterDetailsReceived, as if details had arrived, placed by positionX.
                var characterData = ConvertToCharacterData(character);
                characterPanelPositionController.OnCharacterDetailsReceived(character.heroID, characterData, character.positionX);
            }
        }
        
        /// <summary>
        /// 接收并更新角色状态标记面板
        /// 通过服务器广播接收角色状态标记数据后显示
        /// </summary>
        /// <param name="characterId">角色ID</param>
        /// <param name="markersData">标记数据</param>
        public void OnCharacterMarkersReceived(string characterId, Core.BattleManager.CharacterMarkersData markersData)
        {
            if (characterPanelPositionController != null && markersData != null)
            {
                // 从 BattleDataManager 获取角色的 positionX
                var battleData = Core.BattleDataManager.Instance?.GetCharacter(characterId);
                // When the character is unknown to BattleDataManager, positionX falls back to 0,
                // so the markers are passed along with position 0.
                int positionX = battleData?.positionX ?? 0;
                
                var convertedData = ConvertToMarkerData(markersData);
                characterPanelPositionController.OnCharacterMarkersReceived(characterId, convertedData, positionX);
            }
        }
        
        /// <summary>
        /// 将核心层的 CharacterMarkersData 转换为 UI 层的 MarkerData
        /// </summary>
        private CharacterPanelPositionController.MarkerData ConvertToMarkerData(Core.BattleManager.CharacterMarkersData data)
        {
            if (data == null) return null;
            
            // A missing characterPosition becomes (0, 0). battleId, characterId, map size and team
            // are copied unchanged.
            var uiData = new CharacterPanelPositionController.MarkerData
            {
                battleId = data.battleId,
                characterId = data.characterId,
                characterPosition = new CharacterPanelPositionController.MarkerPosition
                {
                    x = data.characterPosition?.x ?? 0,
                    y = data.characterPosition?.y ?? 0
                },
                mapWidth = data.mapWidth,
                mapHeight = data.mapHeight,
                team = data.team,
                markers = new CharacterPanelPositionController.Markers()
            };
            
            // When data.markers is null, the four lists are not assigned here. When it is present,
            // each of the four arrays goes through ConvertMarkerPositions, so a null array becomes
            // an empty list.
            if (data.markers != null)
            {
                uiData.markers.square = ConvertMarkerPositions(data.markers.square);
                uiData.markers.triangle = ConvertMarkerPositions(data.markers.triangle);
                uiData.markers.cross = ConvertMarkerPositions(data.markers.cross);
                uiData.markers.star = ConvertMarkerPositions(data.markers.star);
            }
            
            return uiData;
        }
        
        /// <summary>
        /// 转换标记位置数组
        /// </summary>
        private List<CharacterPanelPositionController.MarkerPosition> ConvertMarkerPositions(Core.BattleManager.Position[] positions)
        {
            // A null array gives an empty list, so this method never returns null.
            if (positions == null) return new List<CharacterPanelPositionController.MarkerPosition>();
            
            var result = new List<CharacterPanelPositionController.MarkerPosition>();
            foreach (var p in positions)
            {
                result.Add(new CharacterPanelPositionController.MarkerPosition
                {
                    x = p.x,
                    y = p.y
                });
            }
            return result;
        }

        /// <summary>
        /// 隐藏所有角色面板
        /// </summary>
        public void HideAllCharacterPanels()
        {
            if (characterPanelPositionController != null)
            {
                characterPanelPositionController.HideAllPanels();
            }
            // The id is cleared even when no controller is assigned, so the next click on any
            // character is treated as a new request and not as a toggle.
            currentDisplayedCharacterId = null;
        }
        
        private CharacterData ConvertToCharacterData(CharacterBattleData battleData)
        {
            // Builds the UI CharacterData. The result's baseStats holds the character's current
            // values, and its _max fields carry the maximums.
            Debug.Log($"[BattleUIManager] ConvertToCharacterData: {battleData.heroID}, currentStats={battleData.currentStats != null}, baseStats={battleData.baseStats != null}");
            
            var characterData = new CharacterData
            {
                heroID = battleData.heroID,
                displayName = battleData.displayName,
                team = battleData.team,
                skills = ConvertSkills(battleData.skills),
                effects = ConvertEffects(battleData.effects)
            };
            
            // Current values come from the currentStats object when it is present. Otherwise they
            // come from the flat currentSpeed, currentHealth, currentAttack and currentDefense
            // fields.
            if (battleData.currentStats != null)
            {
                characterData.baseStats = new CharacterStats
                {
                    speed = battleData.currentStats.speed,
                    health = battleData.currentStats.health,
                    attack = battleData.currentStats.attack,
                    defense = battleData.currentStats.defense
                };
                Debug.Log($"[BattleUIManager] 从 currentStats 获取属性: speed={battleData.currentStats.speed}, health={battleData.currentStats.health}, attack={battleData.currentStats.attack}, defense={battleData.currentStats.defense}");
            }
            else
            {
                characterData.baseStats = new CharacterStats
                {
                    speed = battleData.currentSpeed,
                    health = battleData.currentHealth,
                    attack = battleData.currentAttack,
                    defense = battleData.currentDefense
                };
                Debug.Log($"[BattleUIManager] 从本地字段获取属性: speed={battleData.currentSpeed}, health={battleData.currentHealth}");
            }
            
            // Maximums are chosen the same way: the _max fields of baseStats when it is present,
            // otherwise the flat max fields. The two choices are made separately, so current and
            // maximum values can come from different sources.
            if (battleData.baseStats != null)
            {
                characterData.baseStats._maxSpeed = battleData.baseStats._maxSpeed;
                characterData.baseStats._maxHealth = battleData.baseStats._maxHealth;
                characterData.baseStats._maxAttack = battleData.baseStats._maxAttack;
                characterData.baseStats._maxDefense = battleData.baseStats._maxDefense;
                Debug.Log($"[BattleUIManager] 从 baseStats 获取最大值: maxHealth={battleData.baseStats._maxHealth}, maxAttack={battleData.baseStats._maxAttack}");
            }
            else
            {
                characterData.baseStats._maxSpeed = battleData.maxSpeed;
                characterData.baseStats._maxHealth = battleData.maxHealth;
                characterData.baseStats._maxAttack = battleData.maxAttack;
                characterData.baseStats._maxDefense = battleData.maxDefense;
            }
            
            return characterData;
        }
        
        private List<SkillData> ConvertSkills(List<Core.SkillData> coreSkills)
        {
            var skills = new List<SkillData>();
            // A null skill list gives an empty list. Only the name, description and skillTypes of
            // each skill are copied.
            if (coreSkills == null) return skills;
            
            foreach (var skill in coreSkills)
            {
                skills.Add(new SkillData
                {
                    skillName = skill.skillName,
                    description = skill.description,
                    skillTypes = skill.skillTypes
                });
            }
            return skills;
        }
        
        private List<EffectData> ConvertEffects(List<Core.EffectData> coreEffects)
        {
            var effects = new List<EffectData>();
            // A null effect list gives an empty list. Only the name, description and duration of
            // each effect are copied.
            if (coreEffects == null) return effects;
            
            foreach (var effect in coreEffects)
            {
                effects.Add(new EffectData
                {
                    effectName = effect.effectName,
                    description = effect.description,
                    duration = effect.duration
                });
            }
            return effects;
        }

        #endregion

        #region 行动选择UI

        /// <summary>
        /// 开始行动选择
        /// </summary>
        public void StartActionSelection(int currentPositionId, List<int> moveablePositions, List<int> attackablePositions, System.Action<int, Map.ActionType> onPositionSelected)
        {
            if (battleMapController != null)
            {
                // The map reports the chosen position id and its action type through this wrapper,
                // and a null onPositionSelected is accepted.
                battleMapController.StartActionSelection(currentPositionId, moveablePositions, attackablePositions, (positionId, actionType) =>
                {
                    onPositionSelected?.Invoke(positionId, actionType);
                });
            }
        }

        /// <summary>
        /// 显示敌方角色的行动范围（旁观模式）
        /// </summary>
        public void ShowEnemyActionRange(int currentPositionId, List<int> moveablePositions, List<int> attackablePositions)
        {
            Debug.Log($"[BattleUIManager] ShowEnemyActionRange - 显示敌方行动范围，当前位置: {currentPositionId}");
            
            if (battleMapController == null)
            {
                Debug.LogWarning("[BattleUIManager] ShowEnemyActionRange - battleMapController 为 null");
                return;
            }
            
            Debug.Log($"[BattleUIManager] ShowEnemyActionRange - 设置敌方当前位置 {currentPositionId} 为 Upper");
            // The acting character's cell is raised at once with SetPositionLevel, while the range
            // cells below go through SmoothSetPositionLevel. No selection callback is set, so this
            // only displays the range.
            battleMapController.SetPositionLevel(currentPositionId, PositionLevel.Upper);
            
            if (moveablePositions != null)
            {
                Debug.Log($"[BattleUIManager] ShowEnemyActionRange - 设置 {moveablePositions.Count} 个可移动位置为 Middle");
                // Each move target other than the current cell is raised to Middle and gets a
                // selection box.
                foreach (var posId in moveablePositions)
                {
                    if (posId != currentPositionId)  // 排除当前位置，避免覆盖 Upper 状态
                    {
                        battleMapController.SmoothSetPositionLevel(posId, PositionLevel.Middle);
                        battleMapController.ShowCellSelection(posId);  // 显示选择框，强调该位置
                    }
                }
            }
            
            if (attackablePositions != null)
            {
                Debug.Log($"[BattleUIManager] ShowEnemyActionRange - 设置 {attackablePositions.Count} 个可攻击位置为 Middle");
                foreach (var posId in attackablePositions)
                {
                    if (posId != currentPositionId)  // 排除当前位置
                    {
                        // 如果该位置已经在移动范围中，则不覆盖
                        if (moveablePositions == null || !moveablePositions.Contains(posId))
                        {
                            // Attack targets outside the move range are marked only when occupied,
                            // so empty attackable cells stay unmarked. For example, with current
                            // cell 4, move [3, 5] and attack [5, 7, 8] where only 7 is occupied,
                            // cells 3 and 5 are marked by the move loop, 7 by this branch, and 8
                            // not at all.
                            if (battleMapController.IsPositionOccupied(posId))
                            {
                                battleMapController.SmoothSetPositionLevel(posId, PositionLevel.Middle);
                                battleMapController.ShowCellSelection(posId);  // 显示选择框，强调该位置
                            }
                        }
                    }
                }
            }
            
            Debug.Log($"[BattleUIManager] ShowEnemyActionRange - 敌方行动范围显示完成");
        }
        
        /// <summary>
        /// 清除敌方行动范围显示
        /// </summary>
        public void ClearEnemyActionRange()
        {
            Debug.Log($"[BattleUIManager] ClearEnemyActionRange - 清除敌方行动范围显示");
            if (battleMapController != null)
            {
                battleMapController.HideAllCellSelections();
                // Ids 0 to 14 are the ids GetPositionId gives for x from 0 to 4 and y from 0 to 2.
                // Here they are set to Lower at once, whereas ResetAllPositionsToLower does the
                // same through SmoothSetPositionLevel.
                for (int i = 0; i < 15; i++)
                {
                    battleMapController.SetPositionLevel(i, PositionLevel.Lower);
                }
            }
        }

        /// <summary>
        /// 取消行动选择
        /// </summary>
        public void CancelActionSelection()
        {
            if (battleMapController != null)
            {
                battleMapController.CancelActionSelection();
            }
        }

        /// <summary>
        /// 检查是否正在行动选择中
        /// </summary>
        public bool IsActionSelecting()
        {
            return battleMapController != null && battleMapController.IsActionSelecting();
        }

        /// <summary>
        /// 隐藏地图选择框
        /// </summary>
        public void HideAllMapCellSelections()
        {
            if (battleMapController != null)
            {
                battleMapController.HideAllCellSelections();
            }
        }

        /// <summary>
        /// 更新地图上的角色显示
        /// </summary>
        /// <param name="leftTeam">左队角色数据列表</param>
        /// <param name="rightTeam">右队角色数据列表</param>
        public void UpdateMapCharacters(List<CharacterBattleData> leftTeam, List<CharacterBattleData> rightTeam)
        {
            if (battleMapController == null)
            {
                Debug.LogError("[BattleUIManager] battleMapController 为 null，无法更新地图角色");
                return;
            }

            // The whole map is cleared first, so dead characters and characters missing from both
            // lists end up not shown.
            battleMapController.ClearAllCharacters();

            int leftCount = 0;
            int rightCount = 0;

            if (leftTeam != null)
            {
                foreach (CharacterBattleData character in leftTeam)
                {
                    if (character != null && !character.isDead)
                    {
                        // For example, positionX 2 and positionY 1 give id 7.
                        int positionId = GetPositionId(character.positionX, character.positionY);
                        Sprite characterSprite = GetCharacterSprite(character.heroID);
                        // The team shown comes from the list the character is in, not from its
                        // team field.
                        battleMapController.UpdatePositionCharacterSprite(positionId, character.heroID, characterSprite, TeamType.Left);
                        leftCount++;
                        Debug.Log($"[BattleUIManager] 设置左队角色: {character.heroID} 在位置 ({character.positionX}, {character.positionY}) -> ID: {positionId}");
                    }
                }
            }

            if (rightTeam != null)
            {
                foreach (CharacterBattleData character in rightTeam)
                {
                    if (character != null && !character.isDead)
                    {
                        int positionId = GetPositionId(character.positionX, character.positionY);
                        Sprite characterSprite = GetCharacterSprite(character.heroID);
                        battleMapController.UpdatePositionCharacterSprite(positionId, character.heroID, characterSprite, TeamType.Right);
                        rightCount++;
                        Debug.Log($"[BattleUIManager] 设置右队角色: {character.heroID} 在位置 ({character.positionX}, {character.positionY}) -> ID: {positionId}");
                    }
                }
            }

            Debug.Log($"[BattleUIManager] 地图角色显示已更新 - 左队: {leftCount}, 右队: {rightCount}");
        }

        private Sprite GetCharacterSprite(string heroID)
        {
            // Prefers the sprite the map controller returns for heroID, then the
            // CharacterAvatarManager avatar. It returns null when neither is available.
            if (battleMapController != null)
            {
                Sprite sprite = battleMapController.GetCharacterSprite(heroID);
                if (sprite != null)
                {
                    return sprite;
                }
            }

            if (CharacterAvatarManager.Instance != null)
            {
                return CharacterAvatarManager.Instance.GetAvatar(heroID);
            }

            return null;
        }

        /// <summary>
        /// 更新单个角色的地图显示
        /// </summary>
        public void UpdateMapCharacter(CharacterBattleData character)
        {
            if (battleMapController == null || character == null) return;

            int positionId = GetPositionId(character.positionX, character.positionY);
            // The team comes from GetTeamSide, and any value other than Left is shown as Right.
            TeamType team = character.GetTeamSide() == TeamSide.Left ? TeamType.Left : TeamType.Right;

            if (character.isDead)
            {
                // A dead character only has its cell cleared. A living one is placed with heroID
                // and team only, without a sprite lookup here.
                battleMapController.ClearPositionCharacter(positionId);
            }
            else
            {
                battleMapController.SetPositionCharacter(positionId, character.heroID, team);
            }
        }

        /// <summary>
        /// 移动地图上的角色
        /// </summary>
        public void MoveMapCharacter(string heroID, int fromX, int fromY, int toX, int toY)
        {
            if (battleMapController == null) return;

            int fromPositionId = GetPositionId(fromX, fromY);
            int toPositionId = GetPositionId(toX, toY);

            // The old cell is cleared before the lookup, so an unknown heroID leaves the character
            // removed from the map and not placed anywhere. The health bar is not moved here,
            // unlike in UpdateCharacterPosition.
            battleMapController.ClearPositionCharacter(fromPositionId);

            CharacterBattleData character = Core.BattleDataManager.Instance?.GetCharacter(heroID);
            if (character != null)
            {
                TeamType team = character.GetTeamSide() == TeamSide.Left ? TeamType.Left : TeamType.Right;
                battleMapController.SetPositionCharacter(toPositionId, heroID, team);
            }
        }

        /// <summary>
        /// 清除地图上所有角色
        /// </summary>
        public void ClearAllMapCharacters()
        {
            if (battleMapController != null)
            {
                battleMapController.ClearAllCharacters();
            }
        }
        
        /// <summary>
        /// 清除特定位置的角色显示
        /// </summary>
        /// <param name="x">位置X坐标</param>
        /// <param name="y">位置Y坐标</param>
        public void ClearMapCharacterAt(int x, int y)
        {
            if (battleMapController != null)
            {
                int positionId = GetPositionId(x, y);
                battleMapController.ClearPositionCharacter(positionId);
            }
        }

        /// <summary>
        /// 设置位置的脚底材质
        /// </summary>
        public void SetPositionMaterial(int x, int y, TeamType team)
        {
            if (battleMapController != null)
            {
                int positionId = GetPositionId(x, y);
                battleMapController.SetPositionFootMaterial(positionId, team);
            }
        }

        #endregion
        
        #region 角色显示
        
        /// <summary>
        /// 在指定位置显示角色
        /// </summary>
        /// <param name="positionX">位置X坐标</param>
        /// <param name="positionY">位置Y坐标</param>
        /// <param name="heroID">角色ID</param>
        /// <param name="sprite">角色立绘（可选，如果未提供则从dictionary获取）</param>
        /// <param name="team">队伍类型</param>
        public void ShowCharacterAtPosition(int positionX, int positionY, string heroID, Sprite sprite, TeamType team)
        {
            if (battleMapController == null)
            {
                Debug.LogError("[BattleUIManager] battleMapController 为 null，无法显示角色");
                return;
            }
            
            int positionId = GetPositionId(positionX, positionY);
            
            // A given sprite is applied directly. With a null sprite, SetPositionCharacter is
            // called with heroID and team only.
            if (sprite != null)
            {
                battleMapController.UpdatePositionCharacterSprite(positionId, heroID, sprite, team);
                Debug.Log($"[BattleUIManager] 显示角色图像: {heroID} 在位置 ({positionX}, {positionY})");
            }
            else
            {
                battleMapController.SetPositionCharacter(positionId, heroID, team);
                Debug.Log($"[BattleUIManager] 显示角色（使用字典）: {heroID} 在位置 ({positionX}, {positionY})");
            }
        }
        
        /// <summary>
        /// 在指定位置显示角色（使用CharacterBattleData）
        /// </summary>
        public void ShowCharacterFromData(CharacterBattleData character, Sprite sprite = null)
        {
            if (character == null) return;
            
            // Any side other than Left is shown as Right.
            TeamType team = character.GetTeamSide() == TeamSide.Left ? TeamType.Left : TeamType.Right;
            ShowCharacterAtPosition(character.positionX, character.positionY, character.heroID, sprite, team);
        }
        
        /// <summary>
        /// 批量显示角色列表
        /// </summary>
        public void ShowCharactersFromList(List<CharacterBattleData> characters, Dictionary<string, Sprite> spriteDict = null)
        {
            if (characters == null) return;
            
            foreach (var character in characters)
            {
                if (character != null && !character.isDead)
                {
                    Sprite sprite = null;
                    // Characters with no entry in spriteDict, or any character when no dictionary
                    // is given, go on with a null sprite.
                    if (spriteDict != null && spriteDict.ContainsKey(character.heroID))
                    {
                        sprite = spriteDict[character.heroID];
                    }
                    ShowCharacterFromData(character, sprite);
                }
            }
        }
        
        /// <summary>
        /// 添加角色立绘到地图
        /// </summary>
        public void AddCharacterSpriteToMap(string heroID, Sprite sprite)
        {
            // Null sprites and empty ids are rejected before anything reaches the map.
            if (battleMapController == null || sprite == null || string.IsNullOrEmpty(heroID)) return;
            
            battleMapController.AddCharacterSprite(heroID, sprite);
            Debug.Log($"[BattleUIManager] 添加角色图像到地图: {heroID}");
        }
        
        /// <summary>
        /// 批量添加角色立绘到地图
        /// </summary>
        public void AddCharacterSpritesToMap(Dictionary<string, Sprite> spriteDict)
        {
            if (battleMapController == null || spriteDict == null) return;
            
            foreach (var kvp in spriteDict)
            {
                // Entries are passed on as they are, without the null checks used in
                // AddCharacterSpriteToMap.
                battleMapController.AddCharacterSprite(kvp.Key, kvp.Value);
            }
            Debug.Log($"[BattleUIManager] 批量添加 {spriteDict.Count} 个角色图像到地图");
        }
        
        /// <summary>
        /// 更新角色位置（移动时调用）
        /// </summary>
        public void UpdateCharacterPosition(string heroID, int oldX, int oldY, int newX, int newY, Sprite sprite = null)
        {
            if (battleMapController == null) return;
            
            int oldPositionId = GetPositionId(oldX, oldY);
            int newPositionId = GetPositionId(newX, newY);
            
            // The old cell is always cleared. The new cell is filled only for a known, living
            // character, so a dead or unknown hero simply disappears from the map.
            battleMapController.ClearPositionCharacter(oldPositionId);
            Debug.Log($"[BattleUIManager] 清除角色原位置: {heroID} 从 ({oldX}, {oldY})");
            
            var character = Core.BattleDataManager.Instance?.GetCharacter(heroID);
            if (character != null && !character.isDead)
            {
                TeamType team = character.GetTeamSide() == TeamSide.Left ? TeamType.Left : TeamType.Right;
                
                if (sprite != null)
                {
                    battleMapController.UpdatePositionCharacterSprite(newPositionId, heroID, sprite, team);
                }
                else
                {
                    battleMapController.SetPositionCharacter(newPositionId, heroID, team);
                }
                Debug.Log($"[BattleUIManager] 角色移动: {heroID} 从 ({oldX}, {oldY}) 到 ({newX}, {newY})");
                
                // The health bar follows the character: it is hidden at the old id and set at the
                // new id from BattleDataManager's health values, with shield passed as 0.
                UpdateHealthBarPosition(oldPositionId, newPositionId, character.currentHealth, character.maxHealth);
            }
        }
        
        /// <summary>
        /// 更新血条位置（移动时调用）
        /// </summary>
        private void UpdateHealthBarPosition(int oldPositionId, int newPositionId, float currentHealth, float maxHealth)
        {
            // Hides the bar first so that no bar stays at the vacated cell after it is set at the
            // new id.
            if (BattleUIController.Instance == null) return;
            
            BattleUIController.Instance.HideHealthBar(oldPositionId);
            Debug.Log($"[BattleUIManager] 隐藏原位置血条: {oldPositionId}");
            
            BattleUIController.Instance.SetHealthBar(newPositionId, currentHealth, maxHealth, 0, true);
            Debug.Log($"[BattleUIManager] 显示新位置血条: {newPositionId}, 血量: {currentHealth}/{maxHealth}");
        }
        
        /// <summary>
        /// 角色死亡处理
        /// </summary>
        public void HandleCharacterDeath(string heroID)
        {
            if (battleMapController == null) return;
            
            var character = Core.BattleDataManager.Instance?.GetCharacter(heroID);
            // The cell is cleared only when it still shows this hero, so a death reported after
            // another character has taken the cell does not remove the newcomer.
            if (character != null && battleMapController.GetPositionCharacterId(GetPositionId(character.positionX, character.positionY)) == heroID)
            {
                int positionId = GetPositionId(character.positionX, character.positionY);
                battleMapController.ClearPositionCharacter(positionId);
                Debug.Log($"[BattleUIManager] 角色死亡，取消显示: {heroID} 在位置 ({character.positionX}, {character.positionY})");
            }
        }
        
        /// <summary>
        /// 角色死亡处理（使用位置坐标）
        /// </summary>
        public void HandleCharacterDeathAt(int positionX, int positionY)
        {
            if (battleMapController == null) return;
            
            int positionId = GetPositionId(positionX, positionY);
            // Clears whatever is at the cell, without checking which hero it is.
            battleMapController.ClearPositionCharacter(positionId);
            Debug.Log($"[BattleUIManager] 角色死亡，取消位置显示: ({positionX}, {positionY})");
        }
        
        /// <summary>
        /// 同步所有角色的显示状态
        /// </summary>
        public void SyncAllCharacterDisplays()
        {
            if (battleMapController == null || Core.BattleDataManager.Instance == null) return;
            
            // Rebuilds the map from BattleDataManager alone, with heroID and team only and no
            // sprites passed.
            battleMapController.ClearAllCharacters();
            
            var allCharacters = Core.BattleDataManager.Instance.GetAllCharacters();
            foreach (var character in allCharacters)
            {
                if (character != null && !character.isDead)
                {
                    int positionId = GetPositionId(character.positionX, character.positionY);
                    TeamType team = character.GetTeamSide() == TeamSide.Left ? TeamType.Left : TeamType.Right;
                    battleMapController.SetPositionCharacter(positionId, character.heroID, team);
                }
            }
            // The logged count includes dead characters, even though they were skipped above.
            Debug.Log($"[BattleUIManager] 同步所有角色显示完成，共 {allCharacters.Count} 个角色");
        }
        
        #endregion

        #region 攻击动画和伤害显示

        /// <summary>
        /// 播放攻击动画并显示伤害
        /// </summary>
        /// <param name="attackerPositionId">攻击者位置ID</param>
        /// <param name="targetPositionId">目标位置ID</param>
        /// <param name="damage">伤害值</param>
        /// <param name="targetRemainingHealth">目标剩余血量</param>
        /// <param name="targetMaxHealth">目标最大血量</param>
        public void PlayAttackAnimation(int attackerPositionId, int targetPositionId, int damage, float targetRemainingHealth, float targetMaxHealth)
        {
            Debug.Log($"[BattleUIManager] PlayAttackAnimation - 攻击者位置: {attackerPositionId}, 目标位置: {targetPositionId}, 伤害: {damage}");
            
            if (battleMapController == null)
            {
                Debug.LogWarning("[BattleUIManager] PlayAttackAnimation - battleMapController 为 null");
                return;
            }
            
            // The damage text and the health bar below are updated right away, without waiting for
            // this callback. PlayAttackAnimationWithEffects waits for the callback instead.
            battleMapController.TriggerAttackEffects(attackerPositionId, targetPositionId, () => 
            {
                Debug.Log("[BattleUIManager] PlayAttackAnimation - 粒子效果播放完成");
            });
            
            Debug.Log($"[BattleUIManager] PlayAttackAnimation - 触发攻击粒子效果: 攻击者 {attackerPositionId} -> 目标 {targetPositionId}");

            // Zero or negative damage shows no number, but the health bar is still set.
            if (damage > 0)
            {
                ShowDamageText(targetPositionId, damage);
                Debug.Log($"[BattleUIManager] PlayAttackAnimation - 显示伤害跳字: {damage}");
            }

            // Shield is passed as 0 here, and the bar animates to the new value.
            UpdateHealthBar(targetPositionId, targetRemainingHealth, targetMaxHealth, 0, true);
            Debug.Log($"[BattleUIManager] PlayAttackAnimation - 更新目标血条: {targetRemainingHealth}/{targetMaxHealth}");
        }

        /// <summary>
        /// 显示伤害跳字
        /// </summary>
        private void ShowDamageText(int positionId, int damage, DamageType damageType = DamageType.Normal, bool isCritical = false)
        {
            // Without explicit arguments the text uses DamageType.Normal and is not marked
            // critical.
            if (DamageTextController.Instance != null)
            {
                DamageTextController.Instance.ShowDamageText(positionId, damage, damageType, isCritical);
            }
            else
            {
                Debug.LogWarning("[BattleUIManager] ShowDamageText - DamageTextController.Instance 为 null");
            }
        }

        /// <summary>
        /// 将所有位置重置为 Lower
        /// </summary>
        public void ResetAllPositionsToLower()
        {
            if (battleMapController == null)
            {
                Debug.LogWarning("[BattleUIManager] ResetAllPositionsToLower - battleMapController 为 null");
                return;
            }
            
            Debug.Log("[BattleUIManager] ResetAllPositionsToLower - 将所有位置重置为 Lower");
            // Covers the same ids 0 to 14 as ClearEnemyActionRange, but animated through
            // SmoothSetPositionLevel.
            for (int i = 0; i < 15; i++)
            {
                battleMapController.SmoothSetPositionLevel(i, PositionLevel.Lower);
            }
        }

        /// <summary>
        /// 播放攻击动画（显示详细攻击信息）
        /// </summary>
        public void PlayAttackAnimationWithEffects(AttackInfoData attackInfo, System.Action onAnimationComplete)
        {
            if (attackInfo == null || battleMapController == null)
            {
                // The completion callback still runs on these early exits, so a caller chained on
                // it, such as ShowAttackInfo, still gets its completion.
                onAnimationComplete?.Invoke();
                return;
            }

            // Positions are read from BattleDataManager at play time, not from attackInfo, so the
            // effect runs between the characters' current cells. If either character is unknown,
            // no effect plays.
            var sourceChar = Core.BattleDataManager.Instance?.GetCharacter(attackInfo.sourceId);
            var targetChar = Core.BattleDataManager.Instance?.GetCharacter(attackInfo.targetId);

            if (sourceChar == null || targetChar == null)
            {
                onAnimationComplete?.Invoke();
                return;
            }

            int sourcePositionId = GetPositionId(sourceChar.positionX, sourceChar.positionY);
            int targetPositionId = GetPositionId(targetChar.positionX, targetChar.positionY);

            Debug.Log($"[BattleUIManager] 播放攻击动画: {attackInfo.sourceName}({sourcePositionId}) -> {attackInfo.targetName}({targetPositionId})");

            battleMapController.TriggerAttackEffects(sourcePositionId, targetPositionId, () =>
            {
                // The damage and health appear only after the map's effect callback fires, and
                // only then does the caller's completion run.
                ShowDamageAndHealthUpdate(attackInfo, targetPositionId);
                onAnimationComplete?.Invoke();
            });
        }

        private void ShowDamageAndHealthUpdate(AttackInfoData attackInfo, int targetPositionId)
        {
            // A dodged attack shows dodge text instead of a damage number, but the health bar is
            // still set from targetRemainingHealth.
            if (attackInfo.isDodged)
            {
                ShowDodgeText(targetPositionId);
            }
            else
            {
                ShowDamageText(targetPositionId, attackInfo.damage, attackInfo.damageType, attackInfo.isCritical);
            }

            UpdateHealthBar(targetPositionId, attackInfo.targetRemainingHealth, attackInfo.targetMaxHealth, 0, true);
            Debug.Log($"[BattleUIManager] 显示伤害: {attackInfo.damage} 在位置 {targetPositionId}");
        }

        private void ShowDodgeText(int positionId)
        {
            if (DamageTextController.Instance != null)
            {
                DamageTextController.Instance.ShowDodgeText(positionId);
            }
        }

        /// <summary>
        /// 显示攻击信息（从 AttackInfoData）
        /// </summary>
        public void ShowAttackInfo(AttackInfoData attackInfo)
        {
            if (attackInfo == null) return;

            Debug.Log($"[BattleUIManager] 显示攻击信息: {attackInfo.sourceName} -> {attackInfo.targetName}, 伤害: {attackInfo.damage}");

            // The order is OnAttackInfoDisplay, then the effects, then damage and health, and
            // finally OnAttackAnimationComplete with attackId. A null attackInfo raises nothing.
            OnAttackInfoDisplay?.Invoke(attackInfo);

            PlayAttackAnimationWithEffects(attackInfo, () =>
            {
                OnAttackAnimationComplete?.Invoke(attackInfo.attackId);
                Debug.Log($"[BattleUIManager] 攻击动画完成: {attackInfo.attackId}");
            });
        }

        /// <summary>
        /// 批量更新所有角色的血条
        /// </summary>
        public void InitializeHealthBars(List<CharacterBattleData> characters)
        {
            if (characters == null) return;

            foreach (var character in characters)
            {
                if (character != null && !character.isDead)
                {
                    int positionId = GetPositionId(character.positionX, character.positionY);
                    // animate is false, so the bars start at their values without an animation.
                    // Dead characters get no bar.
                    UpdateHealthBar(positionId, character.currentHealth, character.maxHealth, 0, false);
                    Debug.Log($"[BattleUIManager] 初始化血条: {character.heroID} 在位置 {positionId}, 血量 {character.currentHealth}/{character.maxHealth}");
                }
            }
        }

        /// <summary>
        /// 更新单个角色的血条
        /// </summary>
        public void UpdateHealthBarFromCharacter(CharacterBattleData character)
        {
            if (character == null) return;

            int positionId = GetPositionId(character.positionX, character.positionY);
            // Unlike InitializeHealthBars, the change is animated, and shield is passed as 0.
            UpdateHealthBar(positionId, character.currentHealth, character.maxHealth, 0, true);
        }

        #endregion

        #region 角色选择

        /// <summary>
        /// 开始角色选择
        /// </summary>
        public void StartCharacterSelectionByPosition(List<int> positionIds, System.Action<int> onPositionSelected)
        {
            if (battleMapController != null)
            {
                // positionIds are ids from GetPositionId, and the callback receives the chosen id.
                battleMapController.StartCharacterSelection(positionIds, onPositionSelected);
            }
        }

        /// <summary>
        /// 取消角色选择
        /// </summary>
        public void CancelCharacterSelection()
        {
            if (battleMapController != null)
            {
                battleMapController.CancelCharacterSelection();
            }
        }

        /// <summary>
        /// 检查是否正在选择角色
        /// </summary>
        public bool IsSelectingCharacter()
        {
            return battleMapController != null && battleMapController.IsSelecting();
        }

        #endregion

        #region 战斗信息UI

        /// <summary>
        /// 显示等待面板
        /// </summary>
        public void ShowWaitingMessage(string message)
        {
            if (waitingPanel != null)
            {
                waitingPanel.SetActive(true);
            }
            
            if (waitingMessageText != null)
            {
                waitingMessageText.text = message;
            }
        }

        /// <summary>
        /// 隐藏等待面板
        /// </summary>
        public void HideWaitingPanel()
        {
            if (waitingPanel != null)
            {
                waitingPanel.SetActive(false);
            }
        }

        /// <summary>
        /// 显示战斗结束UI
        /// </summary>
        public void ShowBattleEndUI(TeamSide winner)
        {
            // Clears the waiting, character and map-selection UI first, so the result panel is
            // shown without other panels or selections open.
            HideAllPanels();

            if (battleResultPanel != null)
            {
                battleResultPanel.SetActive(true);
            }

            // Maps MyTeam to a side: "left" means Left, any other string means Right, and a
            // missing BPManager counts as "left". For example, MyTeam "right" with winner Right
            // shows the win texts.
            bool isPlayerWin = winner == ((Battle.BPManager.Instance?.MyTeam ?? "left") == "left" ? TeamSide.Left : TeamSide.Right);
            
            if (resultTitleText != null)
            {
                resultTitleText.text = isPlayerWin ? "胜利!" : "失败!";
                resultTitleText.color = isPlayerWin ? Color.green : Color.red;
            }
            
            if (resultDetailText != null)
            {
                resultDetailText.text = isPlayerWin ? "恭喜获得胜利!" : "不要气馁，下次再战!";
            }
        }

        /// <summary>
        /// 隐藏战斗结果
        /// </summary>
        public void HideBattleResult()
        {
            if (battleResultPanel != null)
            {
                battleResultPanel.SetActive(false);
            }
        }

        /// <summary>
        /// 显示回合状态面板
        /// </summary>
        public void ShowTurnStatusPanel(bool isPlayerTurn)
        {
            if (turnStatusPanelController != null)
            {
                turnStatusPanelController.ShowTurnStatus(isPlayerTurn);
                Debug.Log($"[BattleUIManager] 显示回合状态面板: {(isPlayerTurn ? "我方正在行动" : "等待敌方行动")}");
            }
            else
            {
                Debug.LogWarning("[BattleUIManager] turnStatusPanelController 未设置");
            }
        }

        /// <summary>
        /// 隐藏回合状态面板
        /// </summary>
        public void HideTurnStatusPanel()
        {
            if (turnStatusPanelController != null)
            {
                // This and HideSelectActionCharacterPanel both call HideAllPanels, so either one
                // hides every turn-status panel.
                turnStatusPanelController.HideAllPanels();
                Debug.Log("[BattleUIManager] 隐藏回合状态面板");
            }
        }

        /// <summary>
        /// 更新回合状态面板（根据当前行动角色判断是否为我方回合）
        /// </summary>
        public void UpdateTurnStatusPanel(CharacterBattleData character)
        {
            if (character == null)
            {
                HideTurnStatusPanel();
                return;
            }

            // Both values default to "left" when missing, so a character with no team counts as
            // ours when MyTeam is also unset or "left".
            string localTeam = Battle.BPManager.Instance?.MyTeam ?? "left";
            string characterTeam = character.team ?? "left";

            bool isPlayerTurn = characterTeam == localTeam;

            Debug.Log($"[BattleUIManager] UpdateTurnStatusPanel - 本地队伍: {localTeam}, 当前行动角色队伍: {characterTeam}, 是否我方回合: {isPlayerTurn}");

            ShowTurnStatusPanel(isPlayerTurn);
        }

        /// <summary>
        /// 显示"对方正在选择行动的角色"面板（我方回合时）
        /// </summary>
        public void ShowEnemySelectingPanel()
        {
            if (turnStatusPanelController != null)
            {
                turnStatusPanelController.ShowEnemySelectingPanel();
                Debug.Log("[BattleUIManager] 显示对方正在选择行动角色面板");
            }
            else
            {
                Debug.LogWarning("[BattleUIManager] turnStatusPanelController 未设置");
            }
        }

        /// <summary>
        /// 显示"选择行动角色"面板（敌方回合时）
        /// </summary>
        public void ShowSelectActionCharacterPanel()
        {
            if (turnStatusPanelController != null)
            {
                turnStatusPanelController.ShowSelectActionCharacterPanel();
                Debug.Log("[BattleUIManager] 显示选择行动角色面板");
            }
            else
            {
                Debug.LogWarning("[BattleUIManager] turnStatusPanelController 未设置");
            }
        }

        /// <summary>
        /// 隐藏选择行动角色面板
        /// </summary>
        public void HideSelectActionCharacterPanel()
        {
            if (turnStatusPanelController != null)
            {
                turnStatusPanelController.HideAllPanels();
                Debug.Log("[BattleUIManager] 隐藏选择行动角色面板");
            }
            else
            {
                Debug.LogWarning("[BattleUIManager] turnStatusPanelController 未设置");
            }
        }

        /// <summary>
        /// 更新战斗信息
        /// </summary>
        public void UpdateBattleInfo(string message)
        {
            if (battleInfoText != null)
            {
                battleInfoText.text = message;
            }
        }

        /// <summary>
        /// 显示行动结果
        /// </summary>
        public void ShowActionResult(ActionResult result)
        {
            // Only the info text changes, and result.success picks the success or failure prefix.
            if (result.success)
            {
                UpdateBattleInfo($"行动成功: {result.message}");
            }
            else
            {
                UpdateBattleInfo($"行动失败: {result.message}");
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 获取位置ID
        /// </summary>
        public int GetPositionId(int x, int y)
        {
            // Each x has three y values, and y is expected to be from 0 to 2. For example, (2, 1)
            // gives 7 and (4, 2) gives 14. With y outside that range ids overlap: (0, 3) and (1,
            // 0) both give 3.
            return x * 3 + y;  // 位置ID计算：x坐标 * 3 + y坐标
        }

        /// <summary>
        /// 从位置ID获取坐标
        /// </summary>
        public void GetPositionFromId(int positionId, out int x, out int y)
        {
            // Inverse of GetPositionId for non-negative ids: 7 gives x 2 and y 1.
            x = positionId / 3;  // x坐标 = 位置ID / 3
            y = positionId % 3;  // y坐标 = 位置ID % 3
        }

        #endregion

        protected override void OnDestroy()
        {
            // base.OnDestroy runs first. Then the map click handler is removed so the map
            // controller no longer calls back into this destroyed manager.
            base.OnDestroy();
            
            // 取消地图位置点击事件
            if (battleMapController != null)
            {
                battleMapController.OnPositionClickedEvent -= OnMapPositionClicked;
            }
        }
    }
}
