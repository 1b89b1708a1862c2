/*
 * Slides two character info panels in from either side of the screen and fetches the data they
 * show through a two-step server exchange. A show request records the hero id as pending and asks
 * for character details. The details reply is stored and triggers a marker request. The marker
 * reply converts marker cells to offsets around the character, attaches them to the stored data,
 * and opens a panel chosen by the character's X position. The pending id is the shared state that
 * drops replies for any other hero, and each side's panel is moved by its own slide coroutine
 * while the action bar follows the left panel.
 */
using UnityEngine;
using System.Collections;

namespace Summon3D.UI
{
    public class CharacterPanelPositionController : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake. Cleared in OnDestroy only when it still points at
        /// that instance.
        /// </summary>
        public static CharacterPanelPositionController Instance { get; private set; }

        [Header("Panel初始位置")]
        [SerializeField] private Vector2 leftPanelHiddenPos = new Vector2(-500, 0);     // 左侧面板隐藏位置
        [SerializeField] private Vector2 leftPanelShownPos = new Vector2(0, 0);        // 左侧面板显示位置
        [SerializeField] private Vector2 rightPanelHiddenPos = new Vector2(500, 0);      // 右侧面板隐藏位置
        [SerializeField] private Vector2 rightPanelShownPos = new Vector2(0, 0);        // 右侧面板显示位置

        [Header("动画设置")]
        [SerializeField] private float slideDuration = 0.5f;           // 滑动动画时长
        [SerializeField] private AnimationCurve slideCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        
        [Header("Panel引用")]
        [SerializeField] private CharacterPanelController leftPanel;   // 左侧面板
        [SerializeField] private CharacterPanelController rightPanel;  // 右侧面板
        
        [Header("行动条引用")]
        [SerializeField] private GameObject actionBarObject;           // 行动条对象
        
        /// <summary>
        /// Cached in InitializePanels. A null rect makes every show and hide for that side return
        /// early.
        /// </summary>
        private RectTransform leftPanelRect;
        private RectTransform rightPanelRect;
        /// <summary>
        /// Current slide for each side, kept so a new slide can stop the old one. Two coroutines on
        /// one RectTransform would fight over anchoredPosition every frame.
        /// </summary>
        private Coroutine leftPanelCoroutine;
        private Coroutine rightPanelCoroutine;
        /// <summary>
        /// Hero whose replies are awaited. Both reply handlers ignore any other hero id, so late
        /// replies for a previously clicked character are dropped.
        /// </summary>
        private string pendingCharacterId;
        private int pendingPositionX;
        /// <summary>
        /// Details reply held until the marker reply arrives, then extended with marker offsets and
        /// shown.
        /// </summary>
        private CharacterData pendingCharacterData;

        [Header("地图中心参考")]
        [SerializeField] private int mapCenterX = 2; // 地图中心X坐标

        private void Awake()
        {

            // Only the first instance survives. A duplicate destroys its whole GameObject and
            // returns before touching the panels.
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
                return;
            }
            
            InitializePanels();
        }

        /// <summary>
        /// Parks both panels at their hidden positions and leaves them active. Visibility is
        /// handled by position alone, so panel scripts keep running while off screen.
        /// </summary>
        private void InitializePanels()
        {
            Debug.Log("[CharacterPanelPositionController] 开始初始化面板");
            
            // 初始化左侧面板
            if (leftPanel != null)
            {
                leftPanelRect = leftPanel.GetComponent<RectTransform>();
                if (leftPanelRect != null)
                {
                    // 确保左侧面板在屏幕外（隐藏位置）
                    leftPanelRect.anchoredPosition = leftPanelHiddenPos;
                    Debug.Log($"[CharacterPanelPositionController] 左侧面板初始位置: {leftPanelHiddenPos}");
                }
                // The panel stays active even when no RectTransform was found, but such a panel is
                // never moved afterwards.
                leftPanel.gameObject.SetActive(true); // 保持激活状态
                Debug.Log("[CharacterPanelPositionController] 左侧面板已激活");
            }
            else
            {
                Debug.LogError("[CharacterPanelPositionController] LeftPanel未设置");
            }

            // 初始化右侧面板
            if (rightPanel != null)
            {
                rightPanelRect = rightPanel.GetComponent<RectTransform>();
                if (rightPanelRect != null)
                {
                    // 确保右侧面板在屏幕外（隐藏位置）
                    rightPanelRect.anchoredPosition = rightPanelHiddenPos;
                    Debug.Log($"[CharacterPanelPositionController] 右侧面板初始位置: {rightPanelHiddenPos}");
                }
                rightPanel.gameObject.SetActive(true); // 保持激活状态
                Debug.Log("[CharacterPanelPositionController] 右侧面板已激活");
            }
            else
            {
                Debug.LogError("[CharacterPanelPositionController] RightPanel未设置");
            }
            
            Debug.Log("[CharacterPanelPositionController] 面板初始化完成");
        }
        
        /// <summary>
        /// 显示角色信息面板（根据角色位置决定显示哪个面板）
        /// </summary>
        public void ShowCharacterInfo(string characterId, int positionX)
        {
            // Only starts the exchange; nothing is shown until OnCharacterMarkersReceived runs.
            // Unlike RequestCharacterDetailsAndShow, this leaves pendingCharacterData as it was.
            Debug.Log($"[CharacterPanelPositionController] ShowCharacterInfo - 请求显示角色: {characterId}, 位置: {positionX}");
            
            pendingCharacterId = characterId;
            pendingPositionX = positionX;
            
            // 从服务器请求角色详情
            RequestCharacterDetailsFromServer(characterId, positionX);
        }
        
        /// <summary>
        /// 在左侧面板显示角色信息
        /// </summary>
        private void ShowLeftPanel(CharacterData characterData)
        {
            // 先隐藏右侧面板
            HideRightPanel();
            
            // HideRightPanel above turns the action bar on. SetActionBarVisible(false) below then
            // overrides it, so the bar ends up hidden after this method.
            if (leftPanel == null || leftPanelRect == null)
            {
                return;
            }
            
            // 确保面板激活
            leftPanel.gameObject.SetActive(true);
            
            // 显示角色信息
            leftPanel.ShowCharacterInfo(characterData);
            
            // 启动滑动动画
            if (leftPanelCoroutine != null)
                StopCoroutine(leftPanelCoroutine);
            // The slide always starts from the hidden position, so re-showing an already shown
            // panel jumps it off screen and slides it back in. Stopping the previous coroutine
            // also cancels a pending hide, whose ClearPanel callback would otherwise wipe the data
            // just shown.
            leftPanelCoroutine = StartCoroutine(SlidePanel(leftPanelRect, leftPanelHiddenPos, leftPanelShownPos, slideDuration));
            
            // 隐藏行动条
            SetActionBarVisible(false);
            Debug.Log($"[CharacterPanelPositionController] 显示左侧面板，隐藏行动条");
        }
        
        /// <summary>
        /// 在右侧面板显示角色信息
        /// </summary>
        private void ShowRightPanel(CharacterData characterData)
        {
            // 先隐藏左侧面板
            HideLeftPanel();
            
            // HideLeftPanel has already made the action bar visible, and nothing here hides it, so
            // the bar stays on while the right panel is open.
            if (rightPanel == null || rightPanelRect == null)
            {
                return;
            }
            
            // 确保面板激活
            rightPanel.gameObject.SetActive(true);
            
            // 显示角色信息
            rightPanel.ShowCharacterInfo(characterData);
            
            // 启动滑动动画
            if (rightPanelCoroutine != null)
                StopCoroutine(rightPanelCoroutine);
            // Same restart rule as the left side: a running hide is cancelled before its
            // ClearPanel callback can run.
            rightPanelCoroutine = StartCoroutine(SlidePanel(rightPanelRect, rightPanelHiddenPos, rightPanelShownPos, slideDuration));
        }
        
        /// <summary>
        /// 隐藏左侧面板
        /// </summary>
        public void HideLeftPanel()
        {
            // Returns before touching the action bar, so with no left panel configured the bar is
            // not reactivated here.
            if (leftPanel == null || leftPanelRect == null)
            {
                Debug.LogWarning("[CharacterPanelPositionController] HideLeftPanel: 左侧面板为空");
                return;
            }
            
            Debug.Log($"[CharacterPanelPositionController] 隐藏左侧面板");
            
            if (leftPanelCoroutine != null)
                StopCoroutine(leftPanelCoroutine);
            // Starts from the current anchored position, so interrupting a show mid-slide reverses
            // smoothly from where the panel is. ClearPanel runs only if this slide finishes; a
            // later show that stops it keeps the panel's content.
            leftPanelCoroutine = StartCoroutine(SlidePanel(leftPanelRect, leftPanelRect.anchoredPosition, leftPanelHiddenPos, slideDuration, () => 
            {
                leftPanel.ClearPanel();
                Debug.Log($"[CharacterPanelPositionController] 左侧面板已隐藏到屏幕外");
            }));
            
            // 显示行动条
            SetActionBarVisible(true);
            Debug.Log($"[CharacterPanelPositionController] 隐藏左侧面板，显示行动条");
        }
        
        /// <summary>
        /// 隐藏右侧面板
        /// </summary>
        public void HideRightPanel()
        {
            if (rightPanel == null || rightPanelRect == null)
            {
                Debug.LogWarning("[CharacterPanelPositionController] HideRightPanel: 右侧面板为空");
                return;
            }
            
            Debug.Log($"[CharacterPanelPositionController] 隐藏右侧面板");
            
            if (rightPanelCoroutine != null)
                StopCoroutine(rightPanelCoroutine);
            // Unlike HideLeftPanel, this leaves the action bar alone.
            rightPanelCoroutine = StartCoroutine(SlidePanel(rightPanelRect, rightPanelRect.anchoredPosition, rightPanelHiddenPos, slideDuration, () => 
            {
                rightPanel.ClearPanel();
                Debug.Log($"[CharacterPanelPositionController] 右侧面板已隐藏到屏幕外");
            }));
        }
        
        /// <summary>
        /// 隐藏所有面板
        /// </summary>
        public void HideAllPanels()
        {
            // Only HideLeftPanel turns the action bar back on, so the bar reappears here only when
            // the left panel is configured.
            HideLeftPanel();
            HideRightPanel();
        }
        
        /// <summary>
        /// 设置行动条显示/隐藏
        /// </summary>
        private void SetActionBarVisible(bool visible)
        {
            if (actionBarObject != null)
            {
                // Toggles the whole GameObject, so any scripts on the action bar stop and start
                // with it.
                actionBarObject.SetActive(visible);
                Debug.Log($"[CharacterPanelPositionController] 行动条已{(visible ? "显示" : "隐藏")}");
            }
            else
            {
                Debug.LogWarning("[CharacterPanelPositionController] 行动条对象未设置");
            }
        }
        
        private IEnumerator SlidePanel(RectTransform panelRect, Vector2 startPos, Vector2 endPos, float duration, System.Action onComplete = null)
        {
            // panelRect is checked again after every yield because the panel can be destroyed
            // mid-slide. A destroyed Unity object compares equal to null.
            if (panelRect == null)
            {
                yield break;
            }
            
            panelRect.gameObject.SetActive(true);
            float elapsed = 0f;
            
            while (elapsed < duration)
            {
                if (panelRect == null) 
                {
                    yield break;
                }
                
                elapsed += Time.deltaTime;
                // Example with duration 0.5 and 0.1-second frames: t runs 0.2, 0.4 and so on up to
                // 1.0 before the curve. An uneven last frame can push t past 1, which Vector2.Lerp
                // clamps.
                float t = elapsed / duration;
                t = slideCurve.Evaluate(t);
                
                panelRect.anchoredPosition = Vector2.Lerp(startPos, endPos, t);
                yield return null;
            }
            
            if (panelRect == null) 
            {
                yield break;
            }
            
            // Snaps to the exact end position in case the curve does not end at 1 or the loop
            // never ran.
            panelRect.anchoredPosition = endPos;
            
            // Runs only after the final position is set. It is skipped when the coroutine is
            // stopped or the panel is destroyed.
            onComplete?.Invoke();
        }

        private CharacterData GetCharacterDataFromServer(string characterId)
        {
            Debug.Log($"[CharacterPanelPositionController] 正在获取角色数据: {characterId}");
            
            return null;
        }

        public void ShowCharacterInfoWithData(CharacterData characterData, int positionX)
        {
            // Null data is rejected here, so callers can pass the result of ConvertToCharacterData
            // or a stored reply directly.
            if (characterData == null)
            {
                Debug.LogWarning("[CharacterPanelPositionController] 角色数据为空");
                return;
            }
            
            Debug.Log($"[CharacterPanelPositionController] ShowCharacterInfoWithData: {characterData.displayName}, 位置X: {positionX}");
            
            // Example with mapCenterX 2: X 2 opens the right panel and X 3 opens the left.
            // GetPanelForPosition uses the same rule.
            if (positionX <= mapCenterX)
            {
                Debug.Log($"[CharacterPanelPositionController] 左半面角色，显示右侧面板");
                ShowRightPanel(characterData);
            }
            else
            {
                Debug.Log($"[CharacterPanelPositionController] 右半面角色，显示左侧面板");
                ShowLeftPanel(characterData);
            }
        }
        public void ShowCharacterInfoAtPosition(int positionX, string heroID)
        {
            Debug.Log($"[CharacterPanelPositionController] ShowCharacterInfoAtPosition: 位置={positionX}, 角色ID={heroID}");
    
            // An empty id stops here, before any local lookup or request.
            if (string.IsNullOrEmpty(heroID))
            {
                Debug.LogWarning($"[CharacterPanelPositionController] 角色ID为空");
                return;
            }
    
            // 先尝试从本地获取
            var localData = Summon3D.Core.BattleDataManager.Instance?.GetCharacter(heroID);
            if (localData != null)
            {
                Debug.Log($"[CharacterPanelPositionController] 从本地获取到角色数据: {localData.displayName}");
                ShowCharacterInfoWithData(ConvertToCharacterData(localData), positionX);
            }
    
            // 请求服务器获取完整详情
            pendingCharacterId = heroID;
            RequestCharacterDetailsFromServer(heroID, positionX);
        }

        /// <summary>
        /// 从角色标记点击请求角色详情
        /// </summary>
        public void RequestCharacterDetailsAndShow(string heroID, int positionX)
        {
            Debug.Log($"[CharacterPanelPositionController] RequestCharacterDetailsAndShow: 角色ID={heroID}, 位置={positionX}");
            
            pendingCharacterId = heroID;
            pendingPositionX = positionX;
            // With the stored details cleared, a marker reply for this id that arrives before its
            // details reply finds nothing to show and only logs a warning.
            pendingCharacterData = null;
            
            // 先请求角色详情
            RequestCharacterDetailsFromServer(heroID, positionX);
        }
        
        /// <summary>
        /// 请求角色详情（第一步）
        /// </summary>
        private void RequestCharacterDetailsFromServer(string heroID, int positionX)
        {
            Debug.Log($"[CharacterPanelPositionController] 请求服务器获取角色详情: {heroID}");
            
            // 获取当前战斗ID
            var battleId = Summon3D.Battle.BPManager.Instance?.CurrentBattleId;
            // Without a current battle id no request is sent, yet the pending id stays set, so the
            // panel never opens.
            if (string.IsNullOrEmpty(battleId))
            {
                Debug.LogWarning($"[CharacterPanelPositionController] 战斗ID为空，无法请求角色详情");
                return;
            }
            
            // 发送角色详情请求
            WebSocketManager.Instance?.SendRequestCharacterDetails(battleId, heroID);
            Debug.Log($"[CharacterPanelPositionController] 已发送角色详情请求: battleId={battleId}, characterId={heroID}");
        }
        
        /// <summary>
        /// 请求角色标记点（第二步）
        /// </summary>
        private void RequestCharacterMarkersFromServer(string heroID, int positionX)
        {
            // Second step, sent only from OnCharacterDetailsReceived after the details are stored.
            // It uses the same battle-id guard as the details request.
            Debug.Log($"[CharacterPanelPositionController] 请求服务器获取角色标记: {heroID}");
            
            // 获取当前战斗ID
            var battleId = Summon3D.Battle.BPManager.Instance?.CurrentBattleId;
            if (string.IsNullOrEmpty(battleId))
            {
                Debug.LogWarning($"[CharacterPanelPositionController] 战斗ID为空，无法请求角色标记");
                return;
            }
            
            // 发送角色标记请求
            WebSocketManager.Instance?.SendRequestCharacterMarkers(battleId, heroID);
            Debug.Log($"[CharacterPanelPositionController] 已发送角色标记请求: battleId={battleId}, characterId={heroID}");
        }
        
        /// <summary>
        /// 处理角色详情响应（第一步响应）
        /// </summary>
        public void OnCharacterDetailsReceived(string heroID, CharacterData characterData, int positionX)
        {
            Debug.Log($"[CharacterPanelPositionController] 收到角色详情: {heroID}, 位置={positionX}");
            
            // Null details are dropped before the id check. No marker request follows, so nothing
            // is shown for this click.
            if (characterData == null)
            {
                Debug.LogWarning($"[CharacterPanelPositionController] 收到的角色详情为空: {heroID}");
                return;
            }

            // 只接受当前请求的角色
            if (heroID != pendingCharacterId) return;
            
            // 保存角色详情，然后请求角色标记
            pendingCharacterData = characterData;
            // Chains the second request. The panel opens only once the marker reply arrives.
            RequestCharacterMarkersFromServer(heroID, positionX);
        }
        
        /// <summary>
        /// 处理角色标记响应（第二步响应）
        /// </summary>
        public void OnCharacterMarkersReceived(string heroID, MarkerData markerData, int positionX)
        {
            Debug.Log($"[CharacterPanelPositionController] 收到角色标记: {heroID}, 位置={positionX}");
            
            // 只接受当前请求的角色
            if (heroID != pendingCharacterId) return;

            // A null marker reply still shows the stored details, just without marker offsets.
            if (markerData == null)
            {
                Debug.LogWarning($"[CharacterPanelPositionController] 收到的角色标记为空: {heroID}");
                
                // 如果没有标记数据，直接显示角色详情
                if (pendingCharacterData != null)
                {
                    ShowCharacterInfoWithData(pendingCharacterData, positionX);
                }
                return;
            }
            
            // 如果有之前收到的角色详情，现在合并标记信息
            if (pendingCharacterData != null)
            {
                // 获取角色绝对位置作为中心点
                int centerX = markerData.characterPosition?.x ?? 2;
                // When characterPosition is missing, the centre falls back to (2,1): centerX above
                // defaults to 2 and centerY to 1.
                int centerY = markerData.characterPosition?.y ?? 1;
                
                // 获取队伍信息（从markerData中直接获取）
                string team = markerData.team ?? "left";
                
                // 根据team字段判断markerData是左侧还是右侧
                bool isLeftSide = team == "left";
                
                // 将绝对坐标转换为相对偏移坐标
                MarkerMap convertedMarkers = new MarkerMap();
                
                // A null team counts as "left", and any value other than exactly "left" goes to
                // rightSidemarkers. When markers is null, the four lists keep MarkerMap's own
                // initial values. Each reply replaces only one side's map; the other side keeps
                // whatever the stored details already held.
                if (markerData.markers != null)
                {
                    // 转换为基于角色位置的相对坐标
                    convertedMarkers.cross = ConvertAbsoluteToRelative(markerData.markers.cross, centerX, centerY);
                    // Every shape list uses the same centre. Example: centre (2,1) and a star at
                    // (4,0) give offset (2,-1).
                    convertedMarkers.star = ConvertAbsoluteToRelative(markerData.markers.star, centerX, centerY);
                    convertedMarkers.triangle = ConvertAbsoluteToRelative(markerData.markers.triangle, centerX, centerY);
                    convertedMarkers.square = ConvertAbsoluteToRelative(markerData.markers.square, centerX, centerY);
                }
                
                // 确保左右标记数据的分离保存
                if (isLeftSide)
                {
                    // 左侧markerData，保存到leftSidemarkers
                    pendingCharacterData.leftSidemarkers = convertedMarkers;
                }
                else
                {
                    // 右侧markerData，保存到rightSidemarkers
                    pendingCharacterData.rightSidemarkers = convertedMarkers;
                }
                
                Debug.Log($"[CharacterPanelPositionController] 已合并标记信息到角色数据: {heroID}, 队伍: {team}");
                
                // 显示完整的角色信息
                ShowCharacterInfoWithData(pendingCharacterData, positionX);
            }
            else
            {
                // Markers that arrive with no stored details are discarded, not kept for a later
                // details reply.
                Debug.LogWarning($"[CharacterPanelPositionController] 没有待显示的角色数据: {heroID}");
            }
        }
        
        /// <summary>
        /// 将绝对坐标转换为相对偏移坐标
        /// </summary>
        private System.Collections.Generic.List<PositionOffset> ConvertAbsoluteToRelative(System.Collections.Generic.List<MarkerPosition> absolutePositions, int centerX, int centerY)
        {
            // Null input yields an empty list, so each list assigned from here is non-null.
            if (absolutePositions == null) return new System.Collections.Generic.List<PositionOffset>();
            
            var relativePositions = new System.Collections.Generic.List<PositionOffset>();
            
            foreach (var pos in absolutePositions)
            {
                // 计算相对于角色中心的偏移
                int offsetX = pos.x - centerX;
                // Order is preserved with one offset per input cell, so duplicate cells give
                // duplicate offsets.
                int offsetY = pos.y - centerY;
                
                relativePositions.Add(new PositionOffset(){
                    offsetX = offsetX,
                    offsetY = offsetY
                });
            }
            
            return relativePositions;
        }
        
        /// <summary>
        /// 转换为 CharacterData
        /// </summary>
        private CharacterData ConvertToCharacterData(Summon3D.Core.CharacterBattleData battleData)
        {
            // Copies only id, display name and team. Every other CharacterData field keeps its
            // default, including both marker maps.
            if (battleData == null) return null;
            
            return new CharacterData
            {
                heroID = battleData.heroID,
                displayName = battleData.displayName,
                team = battleData.team
            };
        }
        
        public CharacterPanelController GetPanelForPosition(int positionX)
        {
            // Mirrors the side choice in ShowCharacterInfoWithData. It returns null when the
            // chosen panel is not assigned.
            if (positionX <= mapCenterX)
            {
                return rightPanel;
            }
            else
            {
                return leftPanel;
            }
        }
        
        /// <summary>
        /// 获取左侧面板引用
        /// </summary>
        public CharacterPanelController GetLeftPanel()
        {
            return leftPanel;
        }
        
        /// <summary>
        /// 获取右侧面板引用
        /// </summary>
        public CharacterPanelController GetRightPanel()
        {
            return rightPanel;
        }
        
        private void OnDestroy()
        {
            // Cleared only when this is the registered instance, so destroying a duplicate does
            // not unset the live one.
            if (Instance == this)
                Instance = null;
            
            // 停止所有协程
            if (leftPanelCoroutine != null)
            {
                // Coroutines stop with a destroyed behaviour anyway. Nulling the handles keeps
                // stale references from being reused.
                StopCoroutine(leftPanelCoroutine);
                leftPanelCoroutine = null;
            }
            
            if (rightPanelCoroutine != null)
            {
                StopCoroutine(rightPanelCoroutine);
                rightPanelCoroutine = null;
            }
        }
        
        #region 位置标记数据结构
        
        /// <summary>
        /// Marker reply payload. Positions are absolute map cells, converted in
        /// OnCharacterMarkersReceived to offsets around characterPosition.
        /// </summary>
        [System.Serializable]
        public class MarkerData
        {
            public string battleId;                 // 战斗实例ID
            public string characterId;              // 角色ID
            public MarkerPosition characterPosition; // 角色绝对位置
            public int mapWidth;                    // 地图宽度
            public int mapHeight;                   // 地图高度
            public Markers markers;                 // 位置标记数据
            /// <summary>
            /// Only exactly "left" selects the left-side map; null is also treated as left.
            /// </summary>
            public string team;                     // 队伍信息：left/right
        }
        
        [System.Serializable]
        public class MarkerPosition
        {
            public int x;                           // X坐标
            public int y;                           // Y坐标
        }
        
        [System.Serializable]
        public class Markers
        {
            /// <summary>
            /// Any of these lists may be null; ConvertAbsoluteToRelative turns a null list into an
            /// empty one.
            /// </summary>
            public System.Collections.Generic.List<MarkerPosition> square;
            public System.Collections.Generic.List<MarkerPosition> triangle;
            public System.Collections.Generic.List<MarkerPosition> cross;
            public System.Collections.Generic.List<MarkerPosition> star;
        }
        
        #endregion
        
        #region JSON 数据类
        
        /// <summary>
        /// 用于 JsonUtility 序列化的 Dictionary 包装类
        /// </summary>
        [System.Serializable]
        private class SerializableDictionary
        {
            /// <summary>
            /// Parallel lists in which keys[i] pairs with values[i]. JsonUtility cannot serialize a
            /// Dictionary directly, so the pairs are flattened.
            /// </summary>
            public System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
            public System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>();
            
            /// <summary>
            /// Copies pairs in the dictionary's enumeration order. A null dictionary throws in the
            /// foreach.
            /// </summary>
            public SerializableDictionary(System.Collections.Generic.Dictionary<string, string> dict)
            {
                foreach (var kvp in dict)
                {
                    keys.Add(kvp.Key);
                    values.Add(kvp.Value);
                }
            }
        }
        
        #endregion
    }
}
