/*
 * Binds one map cell to its child objects and moves it vertically among three heights. Initialize
 * looks up the Foot, Character and Choose/Button children under a given parent and wires the
 * button to report this cell's id. Level changes go either through SetPositionLevel, which jumps
 * at once, or through the SmoothMoveToLevel coroutine, which eases the move. The one-step
 * MoveUp/MoveDown helpers and their smooth versions pick the neighbouring level and then delegate
 * to those two. Every move takes the three heights from the caller, so callers must pass the same
 * values each time for the levels to line up. PositionConfig holds per-cell settings edited in the
 * Inspector.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;

namespace Summon3D.Map
{
    /// <summary>
    /// 地图位置单元格
    /// </summary>
    [Serializable]
    public class MapPosition
    {
        /// <summary>
        /// Must be assigned before Initialize, because the click listener copies its value at that
        /// moment.
        /// </summary>
        [HideInInspector]
        public int positionId;
        [HideInInspector]
        public Transform positionTransform;
        [HideInInspector]
        public Transform footTransform;
        [HideInInspector]
        public Transform characterTransform;
        [HideInInspector]
        public SpriteRenderer characterSpriteRenderer;
        [HideInInspector]
        public MeshRenderer footMeshRenderer;
        [HideInInspector]
        public Transform chooseTransform;
        [HideInInspector]
        public Button chooseButton;
        
        /// <summary>
        /// Records which of the three heights the cell was last put at; the smooth path updates it
        /// only after its animation ends.
        /// </summary>
        [HideInInspector]
        public PositionLevel currentLevel = PositionLevel.Middle;
        [HideInInspector]
        public string currentCharacterId;
        [HideInInspector]
        public bool isOccupied;
        [HideInInspector]
        public TeamType team;
        
        private float upperY;
        private float middleY;
        private float lowerY;
        
        // 初始化
        public void Initialize(Transform parent, float upper, float middle, float lower, Action<int> onClickCallback)
        {
            // 保存级别Y坐标
            upperY = upper;
            middleY = middle;
            lowerY = lower;
            
            // 获取位置父对象
            positionTransform = parent;
            
            // 获取Foot对象
            footTransform = parent.Find("Foot");
            // A missing child leaves its reference null. The setters below check for null, so a
            // cell without a Foot or Character ignores material or sprite changes.
            if (footTransform != null)
            {
                footMeshRenderer = footTransform.GetComponent<MeshRenderer>();
            }
            
            // 获取Character对象（作为子对象）
            characterTransform = parent.Find("Character");
            if (characterTransform != null)
            {
                characterSpriteRenderer = characterTransform.GetComponent<SpriteRenderer>();
            }
            
            // 获取Choose对象
            chooseTransform = parent.Find("Choose");
            if (chooseTransform != null)
            {
                Transform buttonTransform = chooseTransform.Find("Button");
                if (buttonTransform != null)
                {
                    chooseButton = buttonTransform.GetComponent<Button>();
                    if (chooseButton != null && onClickCallback != null)
                    {
                        // Copying the id into a local freezes it, so a later change to positionId
                        // does not change what this button reports. Calling Initialize again adds
                        // a second listener rather than replacing the first, so one click would
                        // then invoke the callback twice.
                        int capturedPositionId = positionId;
                        chooseButton.onClick.AddListener(() => onClickCallback(capturedPositionId));
                    }
                }
            }
        }
        
        // 设置位置级别
        public void SetPositionLevel(PositionLevel level, float upper, float middle, float lower)
        {
            float levelY;
            // Any value outside the three named levels falls back to the lower height, the same as
            // Lower.
            switch (level)
            {
                case PositionLevel.Upper:
                    levelY = upper;
                    break;
                case PositionLevel.Middle:
                    levelY = middle;
                    break;
                case PositionLevel.Lower:
                    levelY = lower;
                    break;
                default:
                    levelY = lower;
                    break;
            }
            
            Debug.Log($"[MapPosition] SetPositionLevel - 位置ID: {positionId}, 设置level: {level}, 目标Y: {levelY}, 当前Transform: {(positionTransform == null ? "null" : positionTransform.name)}");
            
            // The level is recorded even when positionTransform is null, so currentLevel can then
            // disagree with where the object actually sits.
            currentLevel = level;
            
            // 更新位置
            if (positionTransform != null)
            {
                // 直接设置本地坐标的Y值，x和z保持不变
                Vector3 oldPos = positionTransform.localPosition;
                // Only y is replaced and x and z are kept. For example, (2, 0.5, 4) moved to an
                // upper height of 1.2 becomes (2, 1.2, 4).
                Vector3 newPos = oldPos;
                newPos.y = levelY;
                positionTransform.localPosition = newPos;
                
                Debug.Log($"[MapPosition] SetPositionLevel - 位置ID: {positionId}, 位置已更新: ({oldPos.x}, {oldPos.y}, {oldPos.z}) -> ({newPos.x}, {newPos.y}, {newPos.z})");
            }
            else
            {
                Debug.LogWarning($"[MapPosition] SetPositionLevel - 位置ID: {positionId}, positionTransform为null，无法设置位置");
            }
        }
        
        // 平滑移动到指定级别
        public IEnumerator SmoothMoveToLevel(PositionLevel targetLevel, float upper, float middle, float lower, float duration = 0.3f)
        {
            Debug.Log($"[MapPosition] SmoothMoveToLevel - 位置ID: {positionId}, 目标level: {targetLevel}, 持续时间: {duration}s");
            
            // Returning here leaves currentLevel unchanged, unlike SetPositionLevel, which records
            // the level even without a transform.
            if (positionTransform == null)
            {
                Debug.LogWarning($"[MapPosition] SmoothMoveToLevel - 位置ID: {positionId}, positionTransform为null，无法移动");
                yield break;
            }
            
            float targetY;
            switch (targetLevel)
            {
                case PositionLevel.Upper:
                    targetY = upper;
                    break;
                case PositionLevel.Middle:
                    targetY = middle;
                    break;
                case PositionLevel.Lower:
                    targetY = lower;
                    break;
                default:
                    targetY = lower;
                    break;
            }
            
            // x and z are captured once, so any other change to them during the animation is
            // overwritten every frame.
            Vector3 startPos = positionTransform.localPosition;
            float startY = startPos.y;
            float elapsed = 0f;
            
            Debug.Log($"[MapPosition] SmoothMoveToLevel - 位置ID: {positionId}, 开始移动: Y {startY} -> {targetY}");
            
            // Driven by frame time: at 60 fps a 0.3 s move takes about 18 frames. A duration of
            // zero or less skips the loop and snaps straight to the target.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // On the last frame elapsed can exceed duration, pushing t above 1; SmoothStep
                // clamps it back to 1. A raw t of 0.25 becomes 0.15625, so the cell starts slowly,
                // while 0.5 stays exactly halfway.
                float t = elapsed / duration;
                
                // 使用平滑曲线
                t = Mathf.SmoothStep(0, 1, t);
                
                // 计算当前Y坐标
                float currentY = Mathf.Lerp(startY, targetY, t);
                
                // 直接设置本地坐标的Y值，x和z保持不变
                positionTransform.localPosition = new Vector3(startPos.x, currentY, startPos.z);
                
                yield return null;
            }
            
            // 确保最终位置准确
            positionTransform.localPosition = new Vector3(startPos.x, targetY, startPos.z);
            // currentLevel changes only here, so during the animation it still reports the
            // starting level. MoveUp or MoveDown called mid-move therefore steps from that old
            // level.
            currentLevel = targetLevel;
            
            Debug.Log($"[MapPosition] SmoothMoveToLevel - 位置ID: {positionId}, 移动完成: 当前Y {positionTransform.localPosition.y}, level: {currentLevel}");
        }
        
        // 设置Foot材质
        public void SetFootMaterial(Material material)
        {
            // A null material is ignored rather than clearing the current one.
            if (footMeshRenderer != null && material != null)
            {
                footMeshRenderer.material = material;
            }
        }

        // 设置角色图片
        public void SetCharacterSprite(Sprite sprite)
        {
            if (characterSpriteRenderer != null)
            {
                characterSpriteRenderer.sprite = sprite;
                // Passing null hides the renderer instead of drawing nothing, and any non-null
                // sprite makes it visible again.
                characterSpriteRenderer.enabled = sprite != null;
            }
        }
        
        // 设置队伍
        public void SetTeam(TeamType newTeam)
        {
            // Only stores the team; nothing on this cell's visuals changes.
            team = newTeam;
        }
        
        // 上移一级
        public void MoveUp(float upper, float middle, float lower)
        {
            // 只有中层(1)和下层(2)可以上移
            if (currentLevel == PositionLevel.Middle || currentLevel == PositionLevel.Lower)
            {
                PositionLevel newLevel;
                // Reached only from Middle or Lower; at Upper the method does nothing and applies
                // no height.
                if (currentLevel == PositionLevel.Lower)
                {
                    // 下层(2) -> 中层(1)
                    newLevel = PositionLevel.Middle;
                }
                else
                {
                    // 中层(1) -> 上层(0)
                    newLevel = PositionLevel.Upper;
                }
                SetPositionLevel(newLevel, upper, middle, lower);
            }
        }
        
        // 下移一级
        public void MoveDown(float upper, float middle, float lower)
        {
            // At Lower the call does nothing, so repeated calls stop at the bottom level.
            if (currentLevel == PositionLevel.Upper || currentLevel == PositionLevel.Middle)
            {
                PositionLevel newLevel;
                if (currentLevel == PositionLevel.Upper)
                {
                    // 上层(0) -> 中层(1)
                    newLevel = PositionLevel.Middle;
                }
                else
                {
                    // 中层(1) -> 下层(2)
                    newLevel = PositionLevel.Lower;
                }
                SetPositionLevel(newLevel, upper, middle, lower);
            }
        }
        
        // 平滑上移一级
        public IEnumerator SmoothMoveUp(float upper, float middle, float lower, float duration = 0.3f)
        {
            // 只有中层(1)和下层(2)可以上移
            if (currentLevel == PositionLevel.Middle || currentLevel == PositionLevel.Lower)
            {
                PositionLevel newLevel;
                if (currentLevel == PositionLevel.Lower)
                {
                    // 下层(2) -> 中层(1)
                    newLevel = PositionLevel.Middle;
                }
                else
                {
                    // 中层(1) -> 上层(0)
                    newLevel = PositionLevel.Upper;
                }
                // Yielding the inner IEnumerator makes Unity run it as a nested coroutine, so
                // whoever started SmoothMoveUp waits until the move finishes. From Upper this
                // coroutine ends at once without waiting a frame.
                yield return SmoothMoveToLevel(newLevel, upper, middle, lower, duration);
            }
        }
        
        // 平滑下移一级
        public IEnumerator SmoothMoveDown(float upper, float middle, float lower, float duration = 0.3f)
        {
            if (currentLevel == PositionLevel.Upper || currentLevel == PositionLevel.Middle)
            {
                PositionLevel newLevel;
                if (currentLevel == PositionLevel.Upper)
                {
                    // 上层(0) -> 中层(1)
                    newLevel = PositionLevel.Middle;
                }
                else
                {
                    // 中层(1) -> 下层(2)
                    newLevel = PositionLevel.Lower;
                }
                // Nested the same way as SmoothMoveUp; from Lower it finishes immediately with no
                // movement.
                yield return SmoothMoveToLevel(newLevel, upper, middle, lower, duration);
            }
        }
    }
    
    // 配置结构，用于 Inspector 可视化配置
    [Serializable]
    public class PositionConfig
    {
        /// <summary>
        /// Inspector data for one cell; x and y are plain values, and nothing in this class applies
        /// them to a transform.
        /// </summary>
        [Tooltip("位置父对象")]
        public Transform parent;
        [Tooltip("X坐标")]
        public float x;
        [Tooltip("Y坐标")]
        public float y;
        /// <summary>
        /// Defaults to Lower while MapPosition.currentLevel starts at Middle. lastInitialLevel
        /// below starts equal to this field, so a comparison between the two sees no change until
        /// this field is edited.
        /// </summary>
        [Tooltip("初始层级")]
        public PositionLevel initialLevel = PositionLevel.Lower;
        
        // 用于检测层级变化的字段
        [HideInInspector]
        public PositionLevel lastInitialLevel = PositionLevel.Lower;
    }
}
