/*
 * Drives one character info panel from a CharacterData object. Awake finds the fifteen cells of a
 * 5x3 map under mapParent and stores them in a name lookup, then wires the hide button.
 * ShowCharacterInfo stores the data and fills the panel in fixed order: name and ID, stats, map
 * markers for the character's team, the first skill with its skill button, then the effect list.
 * The skill button's visibility comes from isActiveSkill, set while showing a skill. Its
 * clickability comes from isCurrentTurn, which callers set through SetCurrentTurn,
 * EnableSkillButton and DisableSkillButton. ClearPanel resets the texts, markers and skill state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Summon3D.UI
{
/// <summary>
/// 角色面板控制器 - 负责显示单个角色的信息
/// </summary>
public class CharacterPanelController : MonoBehaviour
{
    [Header("角色基本信息")]
    [SerializeField] private TextMeshProUGUI characterNameText;
    /// <summary>
    /// Shown as "ID: " plus heroID, or "N/A" when heroID is null.
    /// </summary>
    [SerializeField] private TextMeshProUGUI characterIdText;

    [Header("属性显示")]
    [SerializeField] private TextMeshProUGUI speedText;
    /// <summary>
    /// Each *MaxText label shows "/ max" beside its current value, so a speed of 3 with _maxSpeed 5
    /// reads "3" and "/ 5".
    /// </summary>
    [SerializeField] private TextMeshProUGUI speedMaxText;
    [SerializeField] private TextMeshProUGUI healthText;
    [SerializeField] private TextMeshProUGUI healthMaxText;
    [SerializeField] private TextMeshProUGUI attackText;
    [SerializeField] private TextMeshProUGUI attackMaxText;
    [SerializeField] private TextMeshProUGUI defenseText;
    [SerializeField] private TextMeshProUGUI defenseMaxText;

    [Header("地图显示")]
    [SerializeField] private Transform mapParent; // 地图格子父物体
    [Header("标记图片")]
    [SerializeField] private Sprite circleMarkerSprite;
    [SerializeField] private Sprite crossMarkerSprite;
    [SerializeField] private Sprite starMarkerSprite;
    [SerializeField] private Sprite triangleMarkerSprite;
    [SerializeField] private Sprite squareMarkerSprite;

    [Header("技能显示")]
    [SerializeField] private TextMeshProUGUI skillNameText;
    [SerializeField] private TextMeshProUGUI skillTypeText;
    [SerializeField] private TextMeshProUGUI skillDescriptionText;
    /// <summary>
    /// Shown only when the first skill lists "Active" among its types. It is clickable only while
    /// isCurrentTurn is true, or after EnableSkillButton.
    /// </summary>
    [SerializeField] private Button skillButton;
    /// <summary>
    /// Takes the icon returned by SkillIconManager for the current heroID. It keeps its previous
    /// sprite when no icon is returned.
    /// </summary>
    [SerializeField] private Image skillButtonImage;

    [Header("效果列表")]
    [SerializeField] private TextMeshProUGUI effectsText;

    [Header("面板控制")]
    [SerializeField] private Button hidePanelButton;

    // 地图格子引用列表
    [SerializeField] private List<MapCellData> mapCells = new List<MapCellData>();

    // 当前角色数据
    private CharacterData currentCharacterData;

    // 当前角色技能状态
    private bool isActiveSkill = false;
    /// <summary>
    /// Survives between ShowCharacterInfo calls, so a newly shown active skill picks up the last
    /// turn state passed to SetCurrentTurn.
    /// </summary>
    private bool isCurrentTurn = false;
    public Button SkillButton => skillButton;
    public bool IsActiveSkill => isActiveSkill;
    /// <summary>
    /// Null when no character is shown, either before the first ShowCharacterInfo or after
    /// ClearPanel.
    /// </summary>
    public string CurrentHeroID => currentCharacterData?.heroID;

    // 地图格子映射字典
    private Dictionary<string, MapCellData> mapCellDict = new Dictionary<string, MapCellData>();
    
    private void Awake()
    {
        // Builds mapCells and mapCellDict. Any mapCells entries set in the Inspector are discarded
        // here, because InitializeMapCells clears the list first.
        InitializeMapCells();
        InitializeHideButton();
    }

    /// <summary>
    /// 初始化隐藏面板按钮
    /// </summary>
    private void InitializeHideButton()
    {
        if (hidePanelButton != null)
        {
            // The listener is added once, in Awake. Calling this again would register a second
            // handler.
            hidePanelButton.onClick.AddListener(OnHidePanelButtonClicked);
            Debug.Log("[CharacterPanelController] 隐藏面板按钮已初始化");
        }
        else
        {
            Debug.LogWarning("[CharacterPanelController] 隐藏面板按钮未设置");
        }
    }

    /// <summary>
    /// 隐藏面板按钮点击事件
    /// </summary>
    private void OnHidePanelButtonClicked()
    {
        Debug.Log("[CharacterPanelController] 隐藏面板按钮被点击");
        
        // 尝试获取父级的PositionController并调用隐藏方法
        CharacterPanelPositionController positionController = GetComponentInParent<CharacterPanelPositionController>();
        // GetComponentInParent also checks this object itself. If a controller is found but this
        // panel is neither its left nor its right panel, the click does nothing.
        if (positionController != null)
        {
            // 判断是左侧还是右侧面板
            if (this == positionController.GetLeftPanel())
            {
                positionController.HideLeftPanel();
            }
            else if (this == positionController.GetRightPanel())
            {
                positionController.HideRightPanel();
            }
        }
        else
        {
            // 如果没有找到父级控制器，直接隐藏自己
            Debug.LogWarning("[CharacterPanelController] 未找到父级控制器，直接隐藏面板");
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// 初始化地图格子
    /// </summary>
    private void InitializeMapCells()
    {
        // Both collections are rebuilt from scratch so they always hold the same cells. mapCells
        // gives ClearAllMarkers an ordered list, and mapCellDict gives AddMarkerToCell a lookup by
        // name.
        mapCells.Clear();
        mapCellDict.Clear();

        if (mapParent == null)
        {
            Debug.LogError("[CharacterPanelController] MapParent未设置");
            return;
        }

        // 查找所有地图格子（格子命名规则为 00, 01 等）
        string[] cellNames = new string[] {
            "00", "01", "02",
            "10", "11", "12",
            "20", "21", "22",
            "30", "31", "32",
            "40", "41", "42"
        };

        // A missing cell is skipped with a warning, so the grid can hold fewer than fifteen cells.
        // Markers that map to a missing cell are then dropped silently.
        foreach (string cellName in cellNames)
        {
            Transform cellTransform = mapParent.Find(cellName);
            if (cellTransform != null)
            {
                // A cell may carry its Image on a child object. cellImage stays null if neither is
                // found, and such cells are skipped when markers are drawn.
                Image cellImage = cellTransform.GetComponent<Image>();
                if (cellImage == null)
                {
                    // 可能在子物体中
                    cellImage = cellTransform.GetComponentInChildren<Image>();
                }

                MapCellData cellData = new MapCellData
                {
                    cellName = cellName,
                    cellImage = cellImage
                };

                mapCells.Add(cellData);
                mapCellDict[cellName] = cellData;
            }
            else
            {
                Debug.LogWarning($"[CharacterPanelController] 未找到地图格子: {cellName}");
            }
        }

        Debug.Log($"[CharacterPanelController] 成功初始化 {mapCells.Count} 个地图格子");
    }

    /// <summary>
    /// 显示角色信息
    /// </summary>
    public void ShowCharacterInfo(CharacterData characterData)
    {
        // On null input nothing changes, so the panel keeps showing the previous character.
        if (characterData == null)
        {
            Debug.LogWarning("[CharacterPanelController] 角色数据为空");
            return;
        }

        // Must be stored before ShowSkills runs, because UpdateSkillButton reads heroID from
        // currentCharacterData to fetch the skill icon.
        currentCharacterData = characterData;

        // 显示基本信息
        ShowBasicInfo(characterData);

        // 显示属性
        ShowStats(characterData.baseStats);

        // 显示地图标记
        ShowMapMarkers(characterData);

        // 显示技能
        ShowSkills(characterData.skills);

        // 显示效果
        ShowEffects(characterData.effects);
    }

    /// <summary>
    /// 显示基本信息
    /// </summary>
    private void ShowBasicInfo(CharacterData characterData)
    {
        if (characterNameText != null)
        {
            characterNameText.text = characterData.displayName ?? "未知角色";
        }

        if (characterIdText != null)
        {
            characterIdText.text = "ID: " + (characterData.heroID ?? "N/A");
        }
    }

    /// <summary>
    /// 显示属性
    /// </summary>
    private void ShowStats(CharacterStats stats)
    {
        // With null stats the eight stat labels keep whatever they showed before.
        if (stats == null)
        {
            return;
        }

        if (speedText != null) speedText.text = stats.speed.ToString();
        if (speedMaxText != null) speedMaxText.text = $"/ {stats._maxSpeed}";

        if (healthText != null) healthText.text = stats.health.ToString();
        if (healthMaxText != null) healthMaxText.text = $"/ {stats._maxHealth}";

        if (attackText != null) attackText.text = stats.attack.ToString();
        if (attackMaxText != null) attackMaxText.text = $"/ {stats._maxAttack}";

        if (defenseText != null) defenseText.text = stats.defense.ToString();
        if (defenseMaxText != null) defenseMaxText.text = $"/ {stats._maxDefense}";
    }

    /// <summary>
    /// 显示地图标记（根据队伍决定显示左侧还是右侧标记）
    /// </summary>
    private void ShowMapMarkers(CharacterData characterData)
    {
        // 首先清空所有格子的标记
        ClearAllMarkers();

        // 根据队伍选择相应的标记数据
        MarkerMap markerMap = characterData.team == "left"
            ? characterData.leftSidemarkers
            : characterData.rightSidemarkers;

        // 显示对应队伍的标记
        if (markerMap != null)
        {
            Debug.Log($"[CharacterPanelController] 显示{characterData.team}队标记: {characterData.displayName}");
            // Lists are applied in this order, and a cell displays only its first marker. If
            // circle and star both land on cell "12", the circle sprite is the one shown.
            ShowMarkerList(markerMap.circle, MarkerType.Circle);
            ShowMarkerList(markerMap.cross, MarkerType.Cross);
            ShowMarkerList(markerMap.star, MarkerType.Star);
            ShowMarkerList(markerMap.triangle, MarkerType.Triangle);
            ShowMarkerList(markerMap.square, MarkerType.Square);
        }
        else
        {
            Debug.LogWarning($"[CharacterPanelController] 角色标记为空: {characterData.displayName}, 队伍: {characterData.team}");
        }
    }

    /// <summary>
    /// 显示特定类型的标记列表
    /// </summary>
    private void ShowMarkerList(List<PositionOffset> positions, MarkerType markerType)
    {
        // A null list for one marker type is skipped without affecting the other types.
        if (positions == null) return;

        foreach (PositionOffset offset in positions)
        {
            // 计算绝对位置（中心为2,2）
            int centerX = 2;
            int centerY = 2;
            // Offsets are relative to column 2, row 2. An offset of (-1, 0) gives (1, 2), which is
            // cell "12". An offset of (0, 1) gives row 3, which is outside rows 0–2 and is
            // skipped.
            int absoluteX = centerX + offset.offsetX;
            int absoluteY = centerY + offset.offsetY;

            // 确保位置在范围内
            if (absoluteX >= 0 && absoluteX <= 4 && absoluteY >= 0 && absoluteY <= 2)
            {
                // 生成格子名称
                string cellName = $"{absoluteX}{absoluteY}";
                
                // 添加标记到对应格子
                AddMarkerToCell(cellName, markerType);
            }
        }
    }

    /// <summary>
    /// 添加标记到指定格子
    /// </summary>
    private void AddMarkerToCell(string cellName, MarkerType markerType)
    {
        // Names not in the lookup, such as cells missing from the scene, are ignored. The same
        // cell listed twice simply appends its marker twice.
        if (mapCellDict.TryGetValue(cellName, out MapCellData cellData))
        {
            // 添加标记
            cellData.markers.Add(markerType);

            // 更新格子显示
            UpdateCellImage(cellData);
        }
    }

    /// <summary>
    /// 更新格子的图片显示
    /// </summary>
    private void UpdateCellImage(MapCellData cellData)
    {
        // Cells without an Image, or with no markers, are left as ClearAllMarkers set them:
        // disabled.
        if (cellData.cellImage == null || cellData.markers.Count == 0)
        {
            return;
        }

        // 根据标记类型设置图片（这里简化处理，只显示第一个标记的图片）
        Sprite markerSprite = GetMarkerSprite(cellData.markers[0]);
        // A null sprite leaves the image disabled, so a marker whose sprite is unassigned hides
        // its cell.
        if (markerSprite != null)
        {
            cellData.cellImage.sprite = markerSprite;
            cellData.cellImage.enabled = true;
        }
    }

    /// <summary>
    /// 根据标记类型获取对应的图片
    /// </summary>
    private Sprite GetMarkerSprite(MarkerType markerType)
    {
        switch (markerType)
        {
            case MarkerType.Circle:
                return circleMarkerSprite;
            case MarkerType.Cross:
                return crossMarkerSprite;
            case MarkerType.Star:
                return starMarkerSprite;
            case MarkerType.Triangle:
                return triangleMarkerSprite;
            case MarkerType.Square:
                return squareMarkerSprite;
            default:
                return null;
        }
    }

    /// <summary>
    /// 清空所有格子的标记
    /// </summary>
    private void ClearAllMarkers()
    {
        foreach (MapCellData cellData in mapCells)
        {
            // Markers accumulate across AddMarkerToCell calls, so they must be cleared before each
            // new character. Otherwise the old markers would stay first in the list and keep their
            // sprites.
            cellData.markers.Clear();
            if (cellData.cellImage != null)
            {
                // Only the Image is disabled. Its sprite is kept and is replaced the next time a
                // marker is drawn there.
                cellData.cellImage.enabled = false;
            }
        }
    }

    /// <summary>
    /// 显示技能
    /// </summary>
    private void ShowSkills(List<SkillData> skills)
    {
        // With no skills the button is hidden and isActiveSkill is reset to false. Later calls to
        // SetCurrentTurn or EnableSkillButton then leave the hidden button alone.
        if (skills == null || skills.Count == 0)
        {
            if (skillNameText != null) skillNameText.text = "无技能";
            if (skillTypeText != null) skillTypeText.text = "";
            if (skillDescriptionText != null) skillDescriptionText.text = "";
            HideSkillButton();
            return;
        }
        
        // 目前只显示第一个技能
        SkillData skill = skills[0];
        if (skillNameText != null)
        {
            skillNameText.text = skill.skillName ?? "未知技能";
        }
        if (skillTypeText != null)
        {
            // Types are joined with commas, so ["Passive", "Boost"] reads "Passive, Boost".
            skillTypeText.text = skill.skillTypes != null && skill.skillTypes.Count > 0 
                ? string.Join(", ", skill.skillTypes) 
                : "";
        }
        if (skillDescriptionText != null)
        {
            skillDescriptionText.text = skill.description ?? "";
        }
        
        // 判断技能类型并显示/隐藏技能按钮
        isActiveSkill = skill.skillTypes != null && skill.skillTypes.Contains("Active");
        UpdateSkillButton(skill);
    }
    
    /// <summary>
    /// 更新技能按钮显示状态
    /// </summary>
    private void UpdateSkillButton(SkillData skill)
    {
        if (skillButton == null) return;
        
        // Showing the button does not by itself make it clickable. interactable is copied from
        // isCurrentTurn.
        if (isActiveSkill)
        {
            // 显示技能按钮
            skillButton.gameObject.SetActive(true);
            
            // 更新技能按钮图片（如果有技能图标）
            if (skillButtonImage != null && currentCharacterData != null)
            {
                // 从技能图标管理器获取技能图标
                Sprite skillIcon = SkillIconManager.Instance?.GetSkillIcon(currentCharacterData.heroID);
                if (skillIcon != null)
                {
                    skillButtonImage.sprite = skillIcon;
                }
            }
            
            // 根据当前回合状态设置按钮可用性
            skillButton.interactable = isCurrentTurn;
        }
        else
        {
            HideSkillButton();
        }
    }
    
    /// <summary>
    /// 隐藏技能按钮
    /// </summary>
    public void HideSkillButton()
    {
        if (skillButton != null)
        {
            skillButton.gameObject.SetActive(false);
        }
        // Resetting the flag keeps SetCurrentTurn and EnableSkillButton from changing the hidden
        // button.
        isActiveSkill = false;
    }
    
    /// <summary>
    /// 设置当前回合状态
    /// </summary>
    public void SetCurrentTurn(bool isCurrent)
    {
        isCurrentTurn = isCurrent;
        
        // 如果是技能按钮，根据回合状态设置可用性
        if (skillButton != null && isActiveSkill)
        {
            // When the skill is not active, only isCurrentTurn is stored. UpdateSkillButton
            // applies it the next time an active skill is shown.
            skillButton.interactable = isCurrentTurn;
        }
    }
    
    /// <summary>
    /// 启用技能按钮
    /// </summary>
    public void EnableSkillButton()
    {
        // Ignores isCurrentTurn, so the button can be enabled outside the panel's own turn state
        // until the next SetCurrentTurn or ShowCharacterInfo call.
        if (skillButton != null && isActiveSkill)
        {
            skillButton.interactable = true;
        }
    }
    
    /// <summary>
    /// 禁用技能按钮
    /// </summary>
    public void DisableSkillButton()
    {
        // Unlike EnableSkillButton, this does not check isActiveSkill, so it also affects a hidden
        // button.
        if (skillButton != null)
        {
            skillButton.interactable = false;
        }
    }

    /// <summary>
    /// 显示效果列表
    /// </summary>
    private void ShowEffects(List<EffectData> effects)
    {
        if (effectsText == null) return;

        if (effects == null || effects.Count == 0)
        {
            effectsText.text = "无效果";
            return;
        }

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (var effect in effects)
        {
            // One line per effect in list order. An effect named "Burn" lasting 2 reads "• Burn
            // (2回合): " followed by its description.
            sb.AppendLine($"• {effect.effectName} ({effect.duration}回合): {effect.description}");
        }
        effectsText.text = sb.ToString();
    }

    /// <summary>
    /// 清空面板
    /// </summary>
    public void ClearPanel()
    {
        currentCharacterData = null;
        
        if (characterNameText != null) characterNameText.text = "";
        if (characterIdText != null) characterIdText.text = "";
        
        if (speedText != null) speedText.text = "0";
        // Stats are reset to zero text rather than left blank, matching the "/ max" format that
        // ShowStats uses.
        if (speedMaxText != null) speedMaxText.text = "/ 0";
        if (healthText != null) healthText.text = "0";
        if (healthMaxText != null) healthMaxText.text = "/ 0";
        if (attackText != null) attackText.text = "0";
        if (attackMaxText != null) attackMaxText.text = "/ 0";
        if (defenseText != null) defenseText.text = "0";
        if (defenseMaxText != null) defenseMaxText.text = "/ 0";

        // Also disables every cell image, so the map appears empty until the next ShowMapMarkers
        // call.
        ClearAllMarkers();

        if (skillNameText != null) skillNameText.text = "";
        if (skillTypeText != null) skillTypeText.text = "";
        if (skillDescriptionText != null) skillDescriptionText.text = "";
        HideSkillButton();

        if (effectsText != null) effectsText.text = "";
    }
}
}
