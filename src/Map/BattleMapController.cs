/*
 * Runs a battle board of up to fifteen map positions, tracking each position's height level,
 * character sprite, team and foot material. There are two click-driven selection flows. A single
 * instance registers itself in Awake, builds MapPosition objects from the serialized configs, and
 * receives every position click through OnPositionClicked. That method raises
 * OnPositionClickedEvent and then routes the click to action selection if it is active, otherwise
 * to character selection. Both flows raise candidate cells to Middle and lift the current pick to
 * Upper. A second click on the same cell confirms; the flow then lowers the cells, invokes the
 * caller's callback once and resets its state.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Summon3D.Map
{
    /// <summary>
    /// Scene singleton: other code reaches the board through Instance, and all per-position calls
    /// take the positionId used by GetPosition.
    /// </summary>
    public class BattleMapController : MonoBehaviour
    {
        /// <summary>
        /// Set by the first controller to run Awake. It is cleared in OnDestroy only while it still
        /// points at that controller, and it is null before any Awake has run.
        /// </summary>
        public static BattleMapController Instance { get; private set; }

        [Header("位置配置 (共15个)")]
        [SerializeField] private List<PositionConfig> positionConfigs = new List<PositionConfig>();

        [Header("三档位置Y坐标")]
        [SerializeField] private float upperY = 2f;
        [SerializeField] private float middleY = 0f;
        [SerializeField] private float lowerY = -2f;

        [Header("角色图片")]
        [SerializeField] private List<Sprite> characterSprites = new List<Sprite>();

        [Header("队伍材质")]
        [SerializeField] private Material leftTeamMaterial;
        [SerializeField] private Material rightTeamMaterial;
        [SerializeField] private Material neutralMaterial;

        /// <summary>
        /// Filled once in Awake. GetPosition treats its argument as an index into this list.
        /// </summary>
        private List<MapPosition> mapPositions = new List<MapPosition>();
        /// <summary>
        /// Lookup from character id to sprite. A later registration under the same key replaces the
        /// earlier sprite.
        /// </summary>
        private Dictionary<string, Sprite> characterSpriteDict = new Dictionary<string, Sprite>();
        /// <summary>
        /// A non-empty list is what makes IsSelecting true, so clearing it ends character
        /// selection.
        /// </summary>
        private List<int> selectablePositions = new List<int>();
        /// <summary>
        /// -1 means nothing is picked yet. The first click on a cell picks it, and a second click
        /// on the same cell confirms it.
        /// </summary>
        private int currentSelectedPosition = -1;
        /// <summary>
        /// Invoked once on confirmation and then cleared. Cancelling clears it without invoking it.
        /// </summary>
        private System.Action<int> onPositionSelectedCallback;

        /// <summary>
        /// Cell of the acting character. It sits at Upper during action selection and drops to
        /// Middle while cancel mode is on.
        /// </summary>
        private int actionCurrentPosition = -1;
        private List<int> actionMoveablePositions = new List<int>();
        private List<int> actionAttackablePositions = new List<int>();
        private int actionSelectedPosition = -1;
        private System.Action<int, ActionType> onActionSelectedCallback;
        /// <summary>
        /// Checked before character selection in OnPositionClicked, so action selection wins
        /// whenever both flows are active.
        /// </summary>
        private bool isActionSelecting;
        /// <summary>
        /// Entered by clicking the acting cell. A second click on that cell skips the turn, and
        /// clicking a valid target leaves the mode.
        /// </summary>
        private bool isCancelMode;

        /// <summary>
        /// Raised for every click before any routing. The string is the cell's character id, or
        /// null for an empty cell or an id GetPosition rejects.
        /// </summary>
        public event System.Action<int, string> OnPositionClickedEvent;

        private void Awake()
        {
            // The first controller keeps the slot. A duplicate destroys its own GameObject and
            // returns before initializing, so it never builds positions or sprite lookups.
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
                return;
            }

            // Both tables are built in Awake, so they exist before any other component's Start in
            // the same scene load calls into the controller.
            InitializeCharacterSprites();
            InitializePositions();
        }

        /// <summary>
        /// Every position ends at Lower here, replacing the config's initialLevel applied in Awake.
        /// Inspector levels therefore hold only between Awake and Start.
        /// </summary>
        private void Start()
        {
            foreach (var pos in mapPositions)
            {
                pos.currentLevel = PositionLevel.Lower;
                pos.SetPositionLevel(PositionLevel.Lower, upperY, middleY, lowerY);
            }
        }

        /// <summary>
        /// Null sprites are skipped. When two sprites share a name, the later one in the list wins
        /// the key.
        /// </summary>
        private void InitializeCharacterSprites()
        {
            characterSpriteDict.Clear();
            foreach (var sprite in characterSprites)
            {
                if (sprite != null)
                {
                    characterSpriteDict[sprite.name] = sprite;
                }
            }
        }

        private void InitializePositions()
        {
            mapPositions.Clear();
            
            // Stops at index 14 even when more configs exist.
            for (int i = 0; i < positionConfigs.Count && i < 15; i++)
            {
                var config = positionConfigs[i];
                // A skipped config adds nothing to mapPositions, which is what triggers the
                // shortfall warning below.
                if (config != null && config.parent != null)
                {
                    var position = new MapPosition();
                    position.positionId = i;
                    // Every position reports clicks to OnPositionClicked, so all board input
                    // funnels through this controller.
                    position.Initialize(config.parent, upperY, middleY, lowerY, OnPositionClicked);
                    position.currentLevel = config.initialLevel;
                    mapPositions.Add(position);

                    position.SetPositionLevel(config.initialLevel, upperY, middleY, lowerY);
                    
                    // Stores on the config the level that was just applied to the position.
                    config.lastInitialLevel = config.initialLevel;
                }
            }

            if (mapPositions.Count < 15)
            {
                Debug.LogWarning($"[BattleMapController] 只找到 {mapPositions.Count} 个位置，需要15个");
            }
        }

        /// <summary>
        /// Range check against the built list. For example, -1 or 15 on a full board returns null,
        /// and each public per-position method then either returns silently or logs a warning.
        /// </summary>
        public MapPosition GetPosition(int positionId)
        {
            if (positionId >= 0 && positionId < mapPositions.Count)
            {
                return mapPositions[positionId];
            }
            return null;
        }

        /// <summary>
        /// Snaps the level at once, with no animation. targetY only feeds the log line; MapPosition
        /// receives all three heights and applies the level itself.
        /// </summary>
        public void SetPositionLevel(int positionId, PositionLevel level)
        {
            Debug.Log($"[BattleMapController] SetPositionLevel - 设置位置 {positionId} 为 {level}");
            var position = GetPosition(positionId);
            if (position != null)
            {
                // Any enum value outside the three levels falls back to the lower height.
                float targetY = level switch
                {
                    PositionLevel.Upper => upperY,
                    PositionLevel.Middle => middleY,
                    PositionLevel.Lower => lowerY,
                    _ => lowerY
                };
                Debug.Log($"[BattleMapController] SetPositionLevel - 位置 {positionId} 目标Y坐标: {targetY} (当前level: {position.currentLevel})");
                position.SetPositionLevel(level, upperY, middleY, lowerY);
                Debug.Log($"[BattleMapController] SetPositionLevel - 位置 {positionId} 设置完成，新level: {position.currentLevel}");
            }
            else
            {
                Debug.LogWarning($"[BattleMapController] SetPositionLevel - 位置 {positionId} 不存在");
            }
        }

        /// <summary>
        /// Hands the step to MapPosition with the three heights. Unknown ids are ignored without a
        /// warning, unlike SetPositionLevel.
        /// </summary>
        public void MovePositionUp(int positionId)
        {
            var position = GetPosition(positionId);
            if (position != null)
            {
                position.MoveUp(upperY, middleY, lowerY);
            }
        }

        public void MovePositionDown(int positionId)
        {
            var position = GetPosition(positionId);
            if (position != null)
            {
                position.MoveDown(upperY, middleY, lowerY);
            }
        }

        /// <summary>
        /// The coroutine runs on this controller, so it stops if the controller is destroyed or its
        /// GameObject is deactivated. Nothing here stops an earlier coroutine on the same position,
        /// so two quick calls run side by side.
        /// </summary>
        public void SmoothSetPositionLevel(int positionId, PositionLevel level, float duration = 0.3f)
        {
            Debug.Log($"[BattleMapController] SmoothSetPositionLevel - 顺滑设置位置 {positionId} 为 {level}, 持续时间: {duration}s");
            var position = GetPosition(positionId);
            if (position != null)
            {
                float targetY = level switch
                {
                    PositionLevel.Upper => upperY,
                    PositionLevel.Middle => middleY,
                    PositionLevel.Lower => lowerY,
                    _ => lowerY
                };
                Debug.Log($"[BattleMapController] SmoothSetPositionLevel - 位置 {positionId} 目标Y坐标: {targetY} (当前level: {position.currentLevel})");
                StartCoroutine(position.SmoothMoveToLevel(level, upperY, middleY, lowerY, duration));
                Debug.Log($"[BattleMapController] SmoothSetPositionLevel - 位置 {positionId} 协程已启动");
            }
            else
            {
                Debug.LogWarning($"[BattleMapController] SmoothSetPositionLevel - 位置 {positionId} 不存在");
            }
        }

        /// <summary>
        /// Same coroutine pattern as SmoothSetPositionLevel, with silent return for unknown ids.
        /// </summary>
        public void SmoothMovePositionUp(int positionId, float duration = 0.3f)
        {
            var position = GetPosition(positionId);
            if (position != null)
            {
                StartCoroutine(position.SmoothMoveUp(upperY, middleY, lowerY, duration));
            }
        }

        public void SmoothMovePositionDown(int positionId, float duration = 0.3f)
        {
            var position = GetPosition(positionId);
            if (position != null)
            {
                StartCoroutine(position.SmoothMoveDown(upperY, middleY, lowerY, duration));
            }
        }

        /// <summary>
        /// Sets the team as well as the material. Left and Right get their team materials; None and
        /// any other value get the neutral one. The material is passed on even if it was never
        /// assigned.
        /// </summary>
        public void SetPositionFootMaterial(int positionId, TeamType team)
        {
            MapPosition position = GetPosition(positionId);
            if (position != null)
            {
                position.SetTeam(team);

                Material material = team switch
                {
                    TeamType.Left => leftTeamMaterial,
                    TeamType.Right => rightTeamMaterial,
                    _ => neutralMaterial
                };

                position.SetFootMaterial(material);
                
                Debug.Log($"[BattleMapController] 设置位置 {positionId} 的材质为 {team} 队颜色");
            }
            else
            {
                Debug.LogWarning($"[BattleMapController] 设置材质失败：位置 {positionId} 不存在");
            }
        }

        /// <summary>
        /// isOccupied follows the id: null or empty means unoccupied. A missing sprite is logged
        /// and the image is cleared rather than left stale.
        /// </summary>
        public void SetPositionCharacter(int positionId, string characterId, TeamType team)
        {
            MapPosition position = GetPosition(positionId);
            if (position != null)
            {
                position.currentCharacterId = characterId;
                position.SetTeam(team);
                position.isOccupied = !string.IsNullOrEmpty(characterId);

                // The null check comes first because Dictionary.TryGetValue throws for a null key.
                // An empty string passes the check, usually misses the lookup, and clears the
                // image.
                if (characterId != null && characterSpriteDict.TryGetValue(characterId, out Sprite sprite))
                {
                    position.SetCharacterSprite(sprite);
                }
                else
                {
                    Debug.LogWarning($"[BattleMapController] 未找到角色图片: {characterId}");
                    position.SetCharacterSprite(null);
                }

                // Applies the team again and picks that team's foot material, so the team cannot
                // be set without its matching material.
                SetPositionFootMaterial(positionId, team);
            }
        }

        /// <summary>
        /// Returns the cell to empty, no team and neutral material. Its height level is left as it
        /// was.
        /// </summary>
        public void ClearPositionCharacter(int positionId)
        {
            MapPosition position = GetPosition(positionId);
            if (position != null)
            {
                position.currentCharacterId = null;
                position.isOccupied = false;
                position.SetCharacterSprite(null);
                position.SetTeam(TeamType.None);
                position.SetFootMaterial(neutralMaterial);
            }
        }

        /// <summary>
        /// Applies the same reset as ClearPositionCharacter to every position, leaving levels
        /// unchanged.
        /// </summary>
        public void ClearAllCharacters()
        {
            foreach (var pos in mapPositions)
            {
                if (pos != null)
                {
                    pos.currentCharacterId = null;
                    pos.isOccupied = false;
                    pos.SetCharacterSprite(null);
                    pos.SetTeam(TeamType.None);
                    pos.SetFootMaterial(neutralMaterial);
                }
            }
            Debug.Log("[BattleMapController] 已清除所有角色显示");
        }

        /// <summary>
        /// Null for an unknown id or an empty cell.
        /// </summary>
        public string GetPositionCharacterId(int positionId)
        {
            return GetPosition(positionId)?.currentCharacterId;
        }

        public TeamType GetPositionTeam(int positionId)
        {
            // None for an unknown id.
            return GetPosition(positionId)?.team ?? TeamType.None;
        }

        public bool IsPositionOccupied(int positionId)
        {
            return GetPosition(positionId)?.isOccupied ?? false;
        }

        /// <summary>
        /// Returns the controller's own list rather than a copy, so callers that add or remove
        /// entries change the board's lookup.
        /// </summary>
        public List<MapPosition> GetAllPositions()
        {
            return mapPositions;
        }

        public List<MapPosition> GetPositionsByTeam(TeamType team)
        {
            // FindAll builds a new list. Passing None returns every unassigned cell.
            return mapPositions.FindAll(p => p.team == team);
        }

        /// <summary>
        /// Keyed by sprite name. If the sprite is already in the list, the whole call is skipped
        /// and the dictionary is not refreshed.
        /// </summary>
        public void AddCharacterSprite(Sprite sprite)
        {
            if (sprite != null && !characterSprites.Contains(sprite))
            {
                characterSprites.Add(sprite);
                characterSpriteDict[sprite.name] = sprite;
            }
        }

        /// <summary>
        /// Lets a character id differ from the sprite name. The id's mapping is overwritten every
        /// time, while the list only gains sprites it does not already hold.
        /// </summary>
        public void AddCharacterSprite(string characterId, Sprite sprite)
        {
            if (sprite == null || string.IsNullOrEmpty(characterId)) return;
            
            if (!characterSprites.Contains(sprite))
            {
                characterSprites.Add(sprite);
            }
            characterSpriteDict[characterId] = sprite;
        }

        /// <summary>
        /// Changes only the image. Character id, team, occupancy and material stay as they are.
        /// </summary>
        public void SetPositionCharacterSprite(int positionId, Sprite sprite)
        {
            MapPosition position = GetPosition(positionId);
            if (position != null)
            {
                position.SetCharacterSprite(sprite);
            }
        }

        /// <summary>
        /// Callers must not pass null, because the dictionary lookup throws for a null key. An
        /// unregistered id returns null.
        /// </summary>
        public Sprite GetCharacterSprite(string characterId)
        {
            if (characterSpriteDict.TryGetValue(characterId, out Sprite sprite))
            {
                return sprite;
            }
            return null;
        }

        /// <summary>
        /// Like SetPositionCharacter, but the caller supplies the sprite directly and the lookup
        /// table is bypassed. A null sprite clears the image while the cell can still count as
        /// occupied.
        /// </summary>
        public void UpdatePositionCharacterSprite(int positionId, string characterId, Sprite sprite, TeamType team)
        {
            MapPosition position = GetPosition(positionId);
            if (position != null)
            {
                position.currentCharacterId = characterId;
                position.SetTeam(team);
                position.isOccupied = !string.IsNullOrEmpty(characterId);
                position.SetCharacterSprite(sprite);
                SetPositionFootMaterial(positionId, team);
                
                Debug.Log($"[BattleMapController] 更新位置 {positionId} 的角色: {characterId}, 队伍: {team}, 图片: {(sprite != null ? "有" : "无")}");
            }
            else
            {
                Debug.LogWarning($"[BattleMapController] 更新角色失败：位置 {positionId} 不存在");
            }
        }

        /// <summary>
        /// Only later material assignments use the new material. Feet already painted keep their
        /// current one.
        /// </summary>
        public void SetLeftTeamMaterial(Material material)
        {
            leftTeamMaterial = material;
        }

        public void SetRightTeamMaterial(Material material)
        {
            rightTeamMaterial = material;
        }

        public void SetNeutralMaterial(Material material)
        {
            neutralMaterial = material;
        }

        /// <summary>
        /// Both arrays must be non-null, since their Length is read. Names beyond the slot count
        /// are dropped.
        /// </summary>
        public void InitializeBattle(string[] leftTeamCharacters, string[] rightTeamCharacters)
        {
            // Clears every built position first, so cells not refilled below end up empty and
            // neutral.
            for (int i = 0; i < mapPositions.Count; i++)
            {
                ClearPositionCharacter(i);
            }

            // Left side holds up to nine characters in cells 0 to 8. With four names, cells 0 to 3
            // are filled and 4 to 8 stay empty.
            int[] leftPositions = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
            // Right side holds up to six characters in cells 9 to 14, filled from 9 upward in
            // array order.
            int[] rightPositions = { 9, 10, 11, 12, 13, 14 };

            for (int i = 0; i < leftTeamCharacters.Length && i < leftPositions.Length; i++)
            {
                SetPositionCharacter(leftPositions[i], leftTeamCharacters[i], TeamType.Left);
            }

            for (int i = 0; i < rightTeamCharacters.Length && i < rightPositions.Length; i++)
            {
                SetPositionCharacter(rightPositions[i], rightTeamCharacters[i], TeamType.Right);
            }
        }

        /// <summary>
        /// The event fires before routing, so listeners see every click, even when neither flow is
        /// active.
        /// </summary>
        private void OnPositionClicked(int positionId)
        {
            Debug.Log($"[BattleMapController] 点击位置: {positionId}");

            string characterId = GetPosition(positionId)?.currentCharacterId;
            OnPositionClickedEvent?.Invoke(positionId, characterId);

            if (IsActionSelecting())
            {
                OnActionPositionClicked(positionId);
            }
            else if (IsSelecting())
            {
                OnPositionClickedForSelection(positionId);
            }
        }

        /// <summary>
        /// 显示指定位置的格子选择图片
        /// </summary>
        /// <param name="positionId">位置ID</param>
        public void ShowCellSelection(int positionId)
        {
            MapPosition position = GetPosition(positionId);
            if (position != null && position.chooseTransform != null)
            {
                position.chooseTransform.gameObject.SetActive(true);
            }
        }

        public void HideCellSelection(int positionId)
        {
           
        }

        public void HideAllCellSelections()
        {
            
        }

        /// <summary>
        /// 触发指定位置的击中特效
        /// </summary>
        /// <param name="positionId">位置ID</param>
        public void TriggerHitEffect(int positionId)
        {
            MapPosition position = GetPosition(positionId);
            if (position?.characterTransform == null)
                return;
            Transform hitEffectTransform = position.characterTransform.Find("HitEffect");
            if (hitEffectTransform != null)
            {
                ParticleSystem hitEffect = hitEffectTransform.GetComponent<ParticleSystem>();
                if (hitEffect != null)
                {
                    hitEffect.Play();
                    Debug.Log($"[BattleMapController] 触发 HitEffect 在位置 {positionId}");
                }
            }
        }

        /// <summary>
        /// 触发指定位置的斩击特效
        /// </summary>
        /// <param name="positionId">位置ID</param>
        public void TriggerSlashEffect(int positionId)
        {
            MapPosition position = GetPosition(positionId);
            if (position?.characterTransform == null)
                return;
            Transform slashEffectTransform = position.characterTransform.Find("SlashEffect");
            if (slashEffectTransform != null)
            {
                ParticleSystem slashEffect = slashEffectTransform.GetComponent<ParticleSystem>();
                if (slashEffect != null)
                {
                    slashEffect.Play();
                    Debug.Log($"[BattleMapController] 触发 SlashEffect 在位置 {positionId}");
                }
            }
        }

        /// <summary>
        /// 触发攻击特效（斩击 + 击中）
        /// </summary>
        /// <param name="attackerPositionId">攻击者位置ID（未使用）</param>
        /// <param name="targetPositionId">目标位置ID</param>
        /// <param name="onComplete">动画完成回调</param>
        public void TriggerAttackEffects(int attackerPositionId, int targetPositionId, System.Action onComplete = null)
        {
            TriggerSlashEffect(targetPositionId);
            StartCoroutine(TriggerHitEffectWithDelay(targetPositionId, 0.3f, onComplete));
        }

        /// <summary>
        /// If the controller is destroyed or its GameObject is deactivated during the wait, the
        /// coroutine stops and onComplete is never called.
        /// </summary>
        private System.Collections.IEnumerator TriggerHitEffectWithDelay(int targetPositionId, float delay, System.Action onComplete)
        {
            yield return new WaitForSeconds(delay);
            TriggerHitEffect(targetPositionId);
            MapPosition position = GetPosition(targetPositionId);
            if (position?.characterTransform != null)
            {
                Transform hitEffectTransform = position.characterTransform.Find("HitEffect");
                if (hitEffectTransform != null)
                {
                    ParticleSystem hitEffect = hitEffectTransform.GetComponent<ParticleSystem>();
                    if (hitEffect != null)
                    {
                        // Polled every frame. A looping hit effect keeps isPlaying true, so the
                        // callback waits until that system is stopped.
                        yield return new WaitWhile(() => hitEffect.isPlaying);
                    }
                }
            }
            onComplete?.Invoke();
        }

        /// <summary>
        /// 获取指定位置的粒子效果时长
        /// </summary>
        /// <param name="positionId">位置ID</param>
        /// <param name="effectName">特效名称（"HitEffect" 或 "SlashEffect"）</param>
        /// <returns>粒子效果总时长</returns>
        public float GetParticleEffectDuration(int positionId, string effectName)
        {
            MapPosition position = GetPosition(positionId);
            if (position?.characterTransform == null)
                return 1f;

            Transform effectTransform = position.characterTransform.Find(effectName);
            if (effectTransform != null)
            {
                ParticleSystem particle = effectTransform.GetComponent<ParticleSystem>();
                if (particle != null)
                {
                    // 返回粒子系统的持续时间 + 起始生命周期
                    return particle.main.duration + particle.main.startLifetime.constant;
                }
            }
            return 1f;
        }

        /// <summary>
        /// 开始角色选择
        /// </summary>
        /// <param name="positionIds">可选择的位置ID列表</param>
        /// <param name="onPositionSelected">位置选择回调</param>
        public void StartCharacterSelection(List<int> positionIds, System.Action<int> onPositionSelected)
        {
            selectablePositions = new List<int>(positionIds);
            currentSelectedPosition = -1;
            onPositionSelectedCallback = onPositionSelected;

            foreach (int positionId in selectablePositions)
            {
                SmoothSetPositionLevel(positionId, PositionLevel.Middle, 0.3f);
                ShowCellSelection(positionId);
            }

            Debug.Log($"[BattleMapController] 开始角色选择，可选位置: {string.Join(", ", selectablePositions)}");
        }

        /// <summary>
        /// OnPositionClicked 的角色选择版本
        /// </summary>
        /// <param name="positionId">位置ID</param>
        public void OnPositionClickedForSelection(int positionId)
        {
            if (!selectablePositions.Contains(positionId))
            {
                Debug.Log($"[BattleMapController] 位置 {positionId} 不在可选列表中");
                return;
            }

            if (currentSelectedPosition == positionId)
            {
                Debug.Log($"[BattleMapController] 确认选择位置 {positionId}");
                ConfirmSelection(positionId);
                return;
            }

            if (currentSelectedPosition != -1)
            {
                SmoothSetPositionLevel(currentSelectedPosition, PositionLevel.Middle, 0.3f);
                Debug.Log($"[BattleMapController] 位置 {currentSelectedPosition} 降为Middle");
            }

            currentSelectedPosition = positionId;
            SmoothSetPositionLevel(positionId, PositionLevel.Upper, 0.3f);
            Debug.Log($"[BattleMapController] 位置 {positionId} 升为Upper");
        }

        /// <summary>
        /// The pick is snapped to Upper at once, while the other candidates slide to Lower.
        /// </summary>
        private void ConfirmSelection(int positionId)
        {
            foreach (int posId in selectablePositions)
            {
                HideCellSelection(posId);
            }

            SetPositionLevel(positionId, PositionLevel.Upper);

            foreach (int posId in selectablePositions)
            {
                if (posId != positionId)
                {
                    SmoothSetPositionLevel(posId, PositionLevel.Lower, 0.3f);
                }
            }

            // The callback runs before the reset. During it, IsSelecting is still true and
            // GetCurrentSelectedPosition still returns the pick. A selection started inside the
            // callback is wiped by the resets that follow.
            onPositionSelectedCallback?.Invoke(positionId);
            selectablePositions.Clear();
            currentSelectedPosition = -1;
            onPositionSelectedCallback = null;

            Debug.Log($"[BattleMapController] 角色选择完成，选中位置: {positionId}");
        }

        /// <summary>
        /// Every candidate slides to Lower and the state is reset without invoking the callback.
        /// </summary>
        public void CancelCharacterSelection()
        {
            foreach (int positionId in selectablePositions)
            {
                HideCellSelection(positionId);
                SmoothSetPositionLevel(positionId, PositionLevel.Lower, 0.3f);
            }

            selectablePositions.Clear();
            currentSelectedPosition = -1;
            onPositionSelectedCallback = null;

            Debug.Log("[BattleMapController] 取消角色选择");
        }

        /// <summary>
        /// -1 when no cell has been picked, including outside a selection.
        /// </summary>
        public int GetCurrentSelectedPosition()
        {
            return currentSelectedPosition;
        }

        public bool IsSelecting()
        {
            return selectablePositions.Count > 0;
        }

        /// <summary>
        /// 开始行动选择
        /// </summary>
        /// <param name="currentPositionId">当前角色位置ID</param>
        /// <param name="moveablePositions">可移动位置列表</param>
        /// <param name="attackablePositions">可攻击位置列表（已排除友方）</param>
        /// <param name="onPositionSelected">位置选择回调</param>
        public void StartActionSelection(int currentPositionId, List<int> moveablePositions, List<int> attackablePositions, System.Action<int, ActionType> onPositionSelected)
        {
            Debug.Log($"[BattleMapController] StartActionSelection - 开始行动选择，当前位置: {currentPositionId}");
            Debug.Log($"[BattleMapController] StartActionSelection - 可移动位置: {(moveablePositions != null ? moveablePositions.Count + " 个" : "null")} [{string.Join(", ", moveablePositions ?? new List<int>())}]");
            Debug.Log($"[BattleMapController] StartActionSelection - 可攻击位置: {(attackablePositions != null ? attackablePositions.Count + " 个" : "null")} [{string.Join(", ", attackablePositions ?? new List<int>())}]");
            
            actionCurrentPosition = currentPositionId;
            actionMoveablePositions = new List<int>(moveablePositions ?? new List<int>());
            // A copy, so changes to the caller's list do not change which clicks count as attacks.
            actionAttackablePositions = new List<int>(attackablePositions ?? new List<int>());
            actionSelectedPosition = -1;
            onActionSelectedCallback = onPositionSelected;
            isActionSelecting = true;

            // 设置当前角色位置为 Upper
            Debug.Log($"[BattleMapController] StartActionSelection - 设置当前位置 {currentPositionId} 为 Upper");
            SetPositionLevel(currentPositionId, PositionLevel.Upper);

            // 设置可移动位置为 Middle
            Debug.Log($"[BattleMapController] StartActionSelection - 开始设置可移动位置高度为 Middle");
            int moveCount = 0;
            foreach (int positionId in actionMoveablePositions)
            {
                if (positionId != currentPositionId)
                {
                    Debug.Log($"[BattleMapController] StartActionSelection - 设置可移动位置 {positionId} 为 Middle");
                    SmoothSetPositionLevel(positionId, PositionLevel.Middle, 0.3f);
                    ShowCellSelection(positionId);
                    moveCount++;
                }
                else
                {
                    Debug.Log($"[BattleMapController] StartActionSelection - 跳过当前位置 {positionId}（与currentPositionId相同）");
                }
            }
            Debug.Log($"[BattleMapController] StartActionSelection - 设置了 {moveCount} 个可移动位置为 Middle");

            // 设置可攻击位置为 Middle
            Debug.Log($"[BattleMapController] StartActionSelection - 开始设置可攻击位置高度为 Middle");
            int attackCount = 0;
            foreach (int positionId in actionAttackablePositions)
            {
                // Attack entries skipped here are only left unraised. They stay in
                // actionAttackablePositions, so OnActionPositionClicked still accepts clicks on
                // them.
                if (positionId != currentPositionId && !actionMoveablePositions.Contains(positionId))
                {
                    // 只有在被占用且是敌人（当前队伍对方）时才设置为 Middle
                    bool isOccupied = IsPositionOccupied(positionId);
                    TeamType positionTeam = GetPositionTeam(positionId);
                    // Read from the acting cell on each pass. If that cell is empty its team is
                    // None, and every occupied cell with a team counts as an enemy.
                    TeamType myTeam = GetPositionTeam(currentPositionId);
                    Debug.Log($"[BattleMapController] StartActionSelection - 检查可攻击位置 {positionId}: 被占用={isOccupied}, 位置队伍={positionTeam}, 当前队伍={myTeam}");
                    // With the acting team Left: an occupied Right cell is raised, while an
                    // occupied Left cell or an empty cell is skipped.
                    if (isOccupied && positionTeam != myTeam)
                    {
                        Debug.Log($"[BattleMapController] StartActionSelection - 设置可攻击位置 {positionId} 为 Middle（有敌人）");
                        SmoothSetPositionLevel(positionId, PositionLevel.Middle, 0.3f);
                        ShowCellSelection(positionId);
                        attackCount++;
                    }
                    else
                    {
                        Debug.Log($"[BattleMapController] StartActionSelection - 跳过可攻击位置 {positionId}（无敌人或同队）");
                    }
                }
                else
                {
                    Debug.Log($"[BattleMapController] StartActionSelection - 跳过可攻击位置 {positionId}（与currentPositionId相同或在可移动列表中）");
                }
            }
            Debug.Log($"[BattleMapController] StartActionSelection - 设置了 {attackCount} 个可攻击位置为 Middle");

            Debug.Log($"[BattleMapController] StartActionSelection - 行动选择初始化完成，当前位置: {currentPositionId} -> Upper，可移动: {moveCount} -> Middle，可攻击: {attackCount} -> Middle");
        }

        /// <summary>
        /// OnPositionClicked 的行动选择版本
        /// </summary>
        /// <param name="positionId">位置ID</param>
        public void OnActionPositionClicked(int positionId)
        {
            if (!isActionSelecting)
            {
                Debug.Log($"[BattleMapController] 不在行动选择模式");
                return;
            }

            if (positionId == actionCurrentPosition)
            {
                if (isCancelMode)
                {
                    Debug.Log($"[BattleMapController] 取消模式中再次点击自身位置，执行跳过回合");
                    ConfirmSkipTurn();
                }
                else
                {
                    EnterCancelMode();
                }
                return;
            }

            bool isMove = actionMoveablePositions.Contains(positionId);
            bool isAttack = actionAttackablePositions.Contains(positionId);

            // Returning here keeps cancel mode and any current pick unchanged.
            if (!isMove && !isAttack)
            {
                Debug.Log($"[BattleMapController] 位置 {positionId} 不可移动或攻击");
                return;
            }

            // Raises the acting cell back to Upper before the clicked target moves.
            if (isCancelMode)
            {
                ExitCancelMode();
            }

            // Confirms only on a second click of the same target. A single click just highlights
            // it.
            if (actionSelectedPosition == positionId)
            {
                Debug.Log($"[BattleMapController] 确认选择位置 {positionId}");
                ConfirmActionSelection(positionId);
                return;
            }

            if (actionSelectedPosition != -1)
            {
                SmoothSetPositionLevel(actionSelectedPosition, PositionLevel.Middle, 0.3f);
                Debug.Log($"[BattleMapController] 位置 {actionSelectedPosition} 降为 Middle");
            }

            actionSelectedPosition = positionId;
            SmoothSetPositionLevel(positionId, PositionLevel.Upper, 0.3f);
            Debug.Log($"[BattleMapController] 位置 {positionId} 升为 Upper");
        }

        /// <summary>
        /// 进入取消模式，显示"结束该回合"选项
        /// </summary>
        private void EnterCancelMode()
        {
            isCancelMode = true;
            SmoothSetPositionLevel(actionCurrentPosition, PositionLevel.Middle, 0.3f);
            Debug.Log($"[BattleMapController] 进入取消模式，自身位置 {actionCurrentPosition} 降为 Middle");
        }

        /// <summary>
        /// 确认跳过回合选择
        /// </summary>
        private void ConfirmSkipTurn()
        {
            HideAllCellSelections();

            SetPositionLevel(actionCurrentPosition, PositionLevel.Lower);

            foreach (int positionId in actionMoveablePositions)
            {
                SmoothSetPositionLevel(positionId, PositionLevel.Lower, 0.3f);
            }
            foreach (int positionId in actionAttackablePositions)
            {
                SmoothSetPositionLevel(positionId, PositionLevel.Lower, 0.3f);
            }

            // Invoked before the reset, so state set up by the callback for a new action is
            // cleared by the lines below.
            onActionSelectedCallback?.Invoke(actionCurrentPosition, ActionType.Skip);

            actionMoveablePositions.Clear();
            actionAttackablePositions.Clear();
            actionSelectedPosition = -1;
            actionCurrentPosition = -1;
            onActionSelectedCallback = null;
            isActionSelecting = false;
            isCancelMode = false;

            Debug.Log($"[BattleMapController] 跳过回合执行完成");
        }

        /// <summary>
        /// Attack is chosen when the cell is an attack target and occupied, even if it is also a
        /// move target. Move is chosen for a move target. An attack target that is empty and not
        /// movable yields Cancel.
        /// </summary>
        private void ConfirmActionSelection(int positionId)
        {
            ActionType actionType;
            if (actionAttackablePositions.Contains(positionId) && IsPositionOccupied(positionId))
            {
                actionType = ActionType.Attack;
            }
            else if (actionMoveablePositions.Contains(positionId))
            {
                actionType = ActionType.Move;
            }
            else
            {
                actionType = ActionType.Cancel;
            }

            HideAllCellSelections();

            // The acting cell snaps to Lower while all candidates slide down. Cancel mode is
            // already off here, because OnActionPositionClicked leaves it before confirming.
            SetPositionLevel(actionCurrentPosition, PositionLevel.Lower);

            foreach (int posId in actionMoveablePositions)
            {
                SmoothSetPositionLevel(posId, PositionLevel.Lower, 0.3f);
            }
            foreach (int posId in actionAttackablePositions)
            {
                SmoothSetPositionLevel(posId, PositionLevel.Lower, 0.3f);
            }

            // Called before the reset, with the same ordering effect as ConfirmSkipTurn: a new
            // action started inside the callback is cleared right after.
            onActionSelectedCallback?.Invoke(positionId, actionType);

            actionMoveablePositions.Clear();
            actionAttackablePositions.Clear();
            actionSelectedPosition = -1;
            actionCurrentPosition = -1;
            onActionSelectedCallback = null;
            isActionSelecting = false;

            Debug.Log($"[BattleMapController] 行动选择完成，选中位置: {positionId}，行动类型: {actionType}");
        }

        /// <summary>
        /// Does nothing outside action selection. Otherwise it lowers the acting cell and all
        /// candidates and resets the state without invoking the callback.
        /// </summary>
        public void CancelActionSelection()
        {
            if (!isActionSelecting)
                return;

            HideAllCellSelections();

            if (actionCurrentPosition != -1)
            {
                SetPositionLevel(actionCurrentPosition, PositionLevel.Lower);
            }

            foreach (int positionId in actionMoveablePositions)
            {
                SmoothSetPositionLevel(positionId, PositionLevel.Lower, 0.3f);
            }
            foreach (int positionId in actionAttackablePositions)
            {
                SmoothSetPositionLevel(positionId, PositionLevel.Lower, 0.3f);
            }

            actionMoveablePositions.Clear();
            actionAttackablePositions.Clear();
            actionSelectedPosition = -1;
            actionCurrentPosition = -1;
            onActionSelectedCallback = null;
            isActionSelecting = false;
            isCancelMode = false;

            Debug.Log("[BattleMapController] 取消行动选择");
        }

        public bool IsActionSelecting()
        {
            return isActionSelecting;
        }

        public bool IsCancelMode()
        {
            return isCancelMode;
        }

        /// <summary>
        /// 退出取消模式，恢复当前位置为 Upper
        /// </summary>
        public void ExitCancelMode()
        {
            if (!isCancelMode)
                return;

            isCancelMode = false;
            if (actionCurrentPosition != -1)
            {
                SmoothSetPositionLevel(actionCurrentPosition, PositionLevel.Upper, 0.3f);
            }
            Debug.Log($"[BattleMapController] 退出取消模式，自身位置 {actionCurrentPosition} 升为 Upper");
        }

        /// <summary>
        /// -1 outside action selection.
        /// </summary>
        public int GetActionCurrentPosition()
        {
            return actionCurrentPosition;
        }

        /// <summary>
        /// The Instance check keeps a duplicate destroyed in Awake from clearing the live
        /// controller's registration.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
