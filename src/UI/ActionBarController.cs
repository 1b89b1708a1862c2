/*
 * Builds and maintains a vertical list of UI entries that shows the order in which battle
 * characters act. ShowActionBar rebuilds everything from a data list. UpdateActionBar, and
 * UpdateFromBattleData which feeds it, re-sort the data and reuse existing entries keyed by
 * heroID, creating entries for new IDs and destroying those no longer displayed. Both paths sort
 * with the same comparer and place the entry at index i at firstItemPosition plus i times
 * itemYOffset. actionBarItems holds display order and actionBarItemDict maps heroID to the same
 * entry, and every add and removal updates both. A static Instance exposes the first controller to
 * run Awake.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Summon3D.Core;

/// <summary>
/// 行动条控制器（屏幕上的全局组件）
/// 按索引和Y轴偏移排列角色行动条项
/// 动态创建ActionBarItemPrefab，并显示角色图像
/// </summary>
namespace Summon3D.UI
{
    /// <summary>
    /// Entries are prefab instances parented under actionBarParent, so destroying an entry's
    /// GameObject removes it from the screen.
    /// </summary>
    public class ActionBarController : MonoBehaviour
    {
        [Header("预制件")]
        [SerializeField] private GameObject actionBarItemPrefab;   // ActionBarItemPrefab

        [Header("父对象")]
        [SerializeField] private Transform actionBarParent;       // Panel (CharacterActionValue/Viewport/Panel)

        [Header("颜色设置")]
        [SerializeField] private Color leftTeamColor = new Color(0.3f, 0.6f, 1f, 1f);   // 左队行动条颜色（蓝色）
        [SerializeField] private Color rightTeamColor = new Color(1f, 0.3f, 0.3f, 1f);  // 右队行动条颜色（红色）
        [Header("位置设置")]
        [SerializeField] private Vector2 firstItemPosition = new Vector2(100, 300);   // 第一个项的位置
        /// <summary>
        /// Added once per index to firstItemPosition.y; with the defaults, index 0 sits at y = 300
        /// and index 3 at 300 + 3 × -60 = 120, so entries step downward.
        /// </summary>
        [SerializeField] private float itemYOffset = -60f;                             // 每个项的Y轴偏移

        [Header("最大显示数量")]
        [SerializeField] private int maxDisplayCount = 10;                            // 最大显示10个角色

        // 当前显示的行动条项
        private List<ActionBarItem> actionBarItems = new List<ActionBarItem>();
        
        // 根据heroID查找行动条项
        private Dictionary<string, ActionBarItem> actionBarItemDict = new Dictionary<string, ActionBarItem>();

        /// <summary>
        /// Set by the first controller whose Awake runs; OnDestroy clears it only while it still
        /// points at that controller.
        /// </summary>
        public static ActionBarController Instance { get; private set; }

        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                // A later duplicate destroys its whole GameObject, so any other components on that
                // object go with it.
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// 显示行动条（根据角色数据列表）
        /// </summary>
        public void ShowActionBar(List<ActionBarItemData> characterDataList)
        {
            // Clearing happens before the null/empty check, so a null or empty list still removes
            // every entry already shown.
            ClearActionBar();

            if (characterDataList == null || characterDataList.Count == 0)
            {
                Debug.LogWarning("[ActionBarController] 角色数据列表为空");
                return;
            }

            // 排序：当前回合角色置顶，然后按优先级排序
            SortActionBarItems(characterDataList);

            // 限制显示数量
            int displayCount = Mathf.Min(characterDataList.Count, maxDisplayCount);

            // The loop index sets both the entry's slot in actionBarItems and its vertical
            // position.
            for (int i = 0; i < displayCount; i++)
            {
                var data = characterDataList[i];
                CreateActionBarItem(data, i);
            }

            Debug.Log($"[ActionBarController] 显示 {displayCount} 个行动条项");
        }

        /// <summary>
        /// 排序行动条项
        /// 规则：
        /// 1. 当前回合角色置顶
        /// 2. 下一次出手剩余值越少的越靠前
        /// 3. 下一次出手剩余值相同，按速度升序排列
        /// 4. 速度相同，队伍与优先方相同的优先
        /// </summary>
        private void SortActionBarItems(List<ActionBarItemData> characterDataList)
        {
            // Sorts the caller's list in place, so the caller sees the new order afterwards.
            // Order: current-turn character first, then smaller remaining value (actionValue minus
            // currentGlobalValue), then lower currentSpeed, then entries whose team equals their
            // priority, then heroID by ordinal comparison. Example: A remaining 20 speed 100 and B
            // remaining 20 speed 90 sort as B, A.
            characterDataList.Sort((a, b) =>
            {
                // 1. 当前回合角色置顶
                if (a.isCurrentTurn && !b.isCurrentTurn)
                {
                    // A negative result places a before b, so the current-turn character leads.
                    return -1;
                }
                if (!a.isCurrentTurn && b.isCurrentTurn)
                {
                    return 1;
                }

                // 2. 计算剩余值（下一次出手全局值 - 当前全局值）
                float remainingA = a.actionValue - a.currentGlobalValue;
                float remainingB = b.actionValue - b.currentGlobalValue;
                
                int remainingComparison = remainingA.CompareTo(remainingB);
                if (remainingComparison != 0)
                    return remainingComparison;

                // 3. 剩余值相同，按速度比较
                int speedComparison = a.currentSpeed.CompareTo(b.currentSpeed);
                if (speedComparison != 0)
                    return speedComparison;

                // 4. 优先方优先
                if (a.team == a.priority && b.team != b.priority)
                    return -1;
                // Each entry is tested against its own priority field. UpdateFromBattleData gives
                // every entry the same priority, so there this favours the side holding priority.
                // The ordinal heroID comparison that follows makes ties with distinct IDs resolve
                // the same way every time.
                if (a.team != a.priority && b.team == b.priority)
                    return 1;

                // 5. 按heroID排序（保证稳定性）
                return string.Compare(a.heroID, b.heroID, System.StringComparison.Ordinal);
            });
        }

        /// <summary>
        /// 创建行动条项
        /// </summary>
        private void CreateActionBarItem(ActionBarItemData data, int index)
        {
            // With either reference missing nothing is instantiated and neither collection
            // changes, so the bar shows fewer entries than requested.
            if (actionBarItemPrefab == null || actionBarParent == null)
            {
                Debug.LogError("[ActionBarController] 预制件或父对象未设置");
                return;
            }

            // 实例化预制件
            GameObject itemObj = Instantiate(actionBarItemPrefab, actionBarParent);

            // 设置RectTransform位置（按索引计算）
            RectTransform rectTransform = itemObj.GetComponent<RectTransform>();
            // Same formula as UpdateItemPosition: index 2 with the defaults lands at (100, 300 + 2
            // × -60) = (100, 180). Without a RectTransform the instance keeps the prefab's own
            // position.
            if (rectTransform != null)
            {
                float yPos = firstItemPosition.y + index * itemYOffset;
                rectTransform.anchoredPosition = new Vector2(firstItemPosition.x, yPos);
            }

            // 获取行动条项脚本
            ActionBarItem item = itemObj.GetComponent<ActionBarItem>();
            if (item == null)
            {
                // Adds the script when the prefab lacks it, so the reference wiring below always
                // has a target.
                item = itemObj.AddComponent<ActionBarItem>();
            }

            // 设置组件引用（通过子对象查找）
            item.itemImage = itemObj.GetComponent<Image>();
            // ActionBarItemPrefab的结构：Image -> Image(子对象), Text, Bar/Image
            // 需要手动设置引用
            item.characterImage = itemObj.transform.Find("Image")?.GetComponent<Image>();
            // Children are found by name; the ?. operator yields null for a missing child instead
            // of throwing, and the checks below log each null reference.
            item.actionValueText = itemObj.transform.Find("Text")?.GetComponent<TMPro.TextMeshProUGUI>();
            item.barImage = itemObj.transform.Find("Bar")?.Find("Image")?.GetComponent<Image>();

            // 设置heroID（用于查找）
            item.heroID = data.heroID;

            // 初始化显示（根据队伍设置不同颜色）
            Color itemColor = data.team == Core.TeamSide.Left ? leftTeamColor : rightTeamColor;
            // TeamSide.Left gets leftTeamColor and every other team value gets rightTeamColor.
            item.Initialize(data.characterSprite, data.actionValue, data.currentGlobalValue, itemColor);

            // 验证设置
            if (item.characterImage == null)
            {
                Debug.LogWarning("[ActionBarController] 找不到Image子对象，角色图像将无法显示");
            }
            if (item.actionValueText == null)
            {
                Debug.LogWarning("[ActionBarController] 找不到Text子对象，行动值文本将无法显示");
            }
            // These checks only log. The entry is still inserted at index so list order matches
            // sort order, and it is stored in the dictionary under its heroID.
            if (item.barImage == null)
            {
                Debug.LogWarning("[ActionBarController] 找不到Bar/Image子对象，Bar颜色将无法设置");
            }

            // 按排序位置添加到列表
            actionBarItems.Insert(index, item);
            
            // 添加到字典（根据heroID快速查找）
            actionBarItemDict[data.heroID] = item;
        }

        /// <summary>
        /// 更新行动条（重新排列所有项）
        /// </summary>
        public void UpdateActionBar(List<ActionBarItemData> characterDataList)
        {
            // Unlike ShowActionBar, a null or empty list returns without touching any existing
            // entry.
            if (characterDataList == null || characterDataList.Count == 0)
            {
                return;
            }

            // 重新排序
            SortActionBarItems(characterDataList);

            // 更新每个项的显示
            int displayCount = Mathf.Min(characterDataList.Count, maxDisplayCount);
            for (int i = 0; i < displayCount; i++)
            {
                var data = characterDataList[i];

                // Reuses the entry when the heroID already has one; otherwise a new entry is
                // created at slot i.
                if (actionBarItemDict.TryGetValue(data.heroID, out ActionBarItem item))
                {
                    // 更新现有项
                    item.UpdateActionValue(data.actionValue, data.currentGlobalValue);
                    
                    // 更新位置（重要！排序后位置会改变）
                    UpdateItemPosition(item, i);
                    actionBarItems.Remove(item);
                    // Moving the entry to slot i keeps list order in step with the new sort, which
                    // BringCharacterToFront and HighlightCurrentCharacter walk. Example: [A, B, C]
                    // with C now first: at i = 0 C is removed and reinserted at 0, giving [C, A,
                    // B].
                    actionBarItems.Insert(i, item);
                }
                else
                {
                    // 创建新项（角色复活等情况）
                    CreateActionBarItem(data, i);
                }
            }
            
            // 移除不在列表中的项（角色死亡等情况）
            List<string> heroIDsToRemove = new List<string>();
            // IDs are collected first and removed afterwards, since removing from a Dictionary
            // while enumerating it throws. Only the first displayCount data entries count as
            // present, so a character sorted past maxDisplayCount is removed too.
            foreach (var kvp in actionBarItemDict)
            {
                // 检查是否在当前数据中
                bool found = false;
                for (int i = 0; i < displayCount; i++)
                {
                    if (characterDataList[i].heroID == kvp.Key)
                    {
                        found = true;
                        break;
                    }
                }
                
                if (!found)
                {
                    heroIDsToRemove.Add(kvp.Key);
                }
            }
            
            // 移除不存在的角色
            foreach (string heroID in heroIDsToRemove)
            {
                // Destroys the entry's GameObject and drops it from both collections.
                RemoveActionBarItem(heroID);
            }
        }

        /// <summary>
        /// 更新单个行动条项（通过heroID）
        /// </summary>
        public void UpdateActionBarItem(string heroID, float actionValue, float globalValue)
        {
            // Updates only the shown values; an unknown heroID is ignored, and nothing is
            // re-sorted or moved.
            if (actionBarItemDict.TryGetValue(heroID, out ActionBarItem item))
            {
                item.UpdateActionValue(actionValue, globalValue);
            }
        }

        /// <summary>
        /// 更新项位置
        /// </summary>
        private void UpdateItemPosition(ActionBarItem item, int newIndex)
        {
            // Same position formula as CreateActionBarItem, so a moved entry lands exactly where a
            // new one at that index would.
            RectTransform rectTransform = item.GetComponent<RectTransform>();
            if (rectTransform != null)
            {
                float yPos = firstItemPosition.y + newIndex * itemYOffset;
                rectTransform.anchoredPosition = new Vector2(firstItemPosition.x, yPos);
            }
        }
        
        /// <summary>
        /// 移除行动条项
        /// </summary>
        private void RemoveActionBarItem(string heroID)
        {
            // An unknown heroID does nothing.
            if (actionBarItemDict.TryGetValue(heroID, out ActionBarItem item))
            {
                actionBarItems.Remove(item);
                actionBarItemDict.Remove(heroID);
                Destroy(item.gameObject);
            }
        }

        /// <summary>
        /// 清除行动条
        /// </summary>
        public void ClearActionBar()
        {
            // Unity's overloaded null check also treats already destroyed objects as null, so
            // entries destroyed elsewhere are skipped.
            foreach (var item in actionBarItems)
            {
                if (item != null && item.gameObject != null)
                {
                    Destroy(item.gameObject);
                }
            }
            // Both collections are emptied together so the next build starts at index 0 with no
            // stale heroIDs.
            actionBarItems.Clear();
            actionBarItemDict.Clear();
        }

        /// <summary>
        /// 设置当前行动条项（高亮显示）
        /// </summary>
        public void HighlightCurrentCharacter(string heroID)
        {
            // 清除之前的高亮
            foreach (var item in actionBarItems)
            {
                // Every entry is first dimmed to alpha 0.6, keeping its colour. The matching
                // heroID is then raised to alpha 1, so an unknown heroID leaves all entries
                // dimmed.
                if (item.itemImage != null)
                {
                    Color color = item.itemImage.color;
                    color.a = 0.6f;
                    item.itemImage.color = color;
                }
            }

            // 设置当前角色高亮
            if (actionBarItemDict.TryGetValue(heroID, out ActionBarItem currentItem))
            {
                if (currentItem.itemImage != null)
                {
                    Color color = currentItem.itemImage.color;
                    color.a = 1f;
                    currentItem.itemImage.color = color;
                }
            }
        }
        
        /// <summary>
        /// 将指定角色移动到行动条最前面（不考虑速度和队伍）
        /// </summary>
        public void BringCharacterToFront(string heroID)
        {
            // Reorders only the display, not the data. The next UpdateActionBar re-sorts and
            // repositions every found entry, so the move lasts until then.
            if (string.IsNullOrEmpty(heroID))
            {
                Debug.LogWarning("[ActionBarController] BringCharacterToFront: heroID为空");
                return;
            }
            
            if (!actionBarItemDict.TryGetValue(heroID, out ActionBarItem item))
            {
                Debug.LogWarning("[ActionBarController] BringCharacterToFront: 未找到角色 " + heroID);
                return;
            }
            
            Debug.Log("[ActionBarController] 将角色 " + heroID + " 移到行动条最前面");
            
            int currentIndex = actionBarItems.IndexOf(item);
            // 0 means the entry is already first; -1 means it is in the dictionary but not in the
            // list.
            if (currentIndex <= 0) return; // 已经在最前面或未找到
            
            actionBarItems.RemoveAt(currentIndex);
            actionBarItems.Insert(0, item);
            
            // Every entry is repositioned, since all those that were ahead of the moved one shift
            // down a slot. Example: [A, B, C] bringing C gives [C, A, B] at y 300, 240 and 180.
            for (int i = 0; i < actionBarItems.Count; i++)
            {
                UpdateItemPosition(actionBarItems[i], i);
            }
            
            Debug.Log("[ActionBarController] 角色 " + heroID + " 已移到最前面");
        }
        
        /// <summary>
        /// 从BattleDataManager更新行动条数据
        /// </summary>
        /// <param name="battleDataManager">战斗数据管理器</param>
        /// <param name="currentTurnHeroID">当前回合的heroID（可选，用于置顶）</param>
        public void UpdateFromBattleData(BattleDataManager battleDataManager, string currentTurnHeroID = null)
        {
            // A null manager leaves the bar unchanged.
            if (battleDataManager == null)
            {
                return;
            }
            
            var allCharacters = battleDataManager.GetAllCharacters();
            float currentGlobalValue = battleDataManager.GetGlobalActionValue();
            Core.TeamSide priority = battleDataManager.GetPriority();
            
            // 构建ActionBarItemData列表
            var characterDataList = new List<ActionBarItemData>();
            
            foreach (var characterData in allCharacters)
            {
                // Only living characters with positive speed are listed, so dead or zero-speed
                // characters fall out and UpdateActionBar destroys their entries. Every entry
                // shares the same currentGlobalValue and priority. Entries created through this
                // path get no sprite.
                if (characterData.isAlive && characterData.currentSpeed > 0)
                {
                    characterDataList.Add(new ActionBarItemData
                    {
                        heroID = characterData.heroID,
                        displayName = characterData.displayName,
                        team = characterData.GetTeamSide(),
                        actionValue = characterData.nextActionGlobalValue,
                        currentGlobalValue = currentGlobalValue,
                        currentSpeed = characterData.currentSpeed,
                        priority = priority,
                        isCurrentTurn = characterData.heroID == currentTurnHeroID,
                        characterSprite = null // 角色头像（未设置）
                    });
                }
            }
            
            // 更新行动条
            UpdateActionBar(characterDataList);
        }

        private void OnDestroy()
        {
            // The identity check keeps a destroyed duplicate from clearing the live controller's
            // Instance.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
