/*
 * Drives up to 15 health bars, one per battle position, found under a parent by two-digit names.
 * In Awake, BattleUIController builds a HealthBarData for each child it finds, keys it by
 * positionId = 3 × first digit + second digit, and hides it. SetHealthBar shows or hides a bar
 * depending on maxHealth, then sets health and shield one frame later. Each bar has a real bar
 * that jumps to the new width and a temp bar behind it. On damage the temp bar eases down over
 * about a second through a coroutine hosted on the controller's Instance, so the lost amount stays
 * visible briefly. The shield parts are sized from shield relative to max health.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Summon3D.UI
{
    /// <summary>
    /// 血条数据结构（HealthBar_%d）
    /// </summary>
    [System.Serializable]
    public class HealthBarData
    {
        /// <summary>
        /// Set by BattleUIController when the bar is built and used as its dictionary key.
        /// </summary>
        [HideInInspector] public int positionId; // 对应的位置ID
        [HideInInspector] public Transform healthBarTransform; // HealthBar本体Transform（用于整体显示/隐藏）
        [HideInInspector] public RectTransform tempHealthRectTransform; // TEMP Health的RectTransform
        [HideInInspector] public RectTransform realHealthRectTransform; // HP/Health的RectTransform
        [HideInInspector] public RectTransform shieldRectTransform; // Shield的RectTransform
        /// <summary>
        /// Height is written by SetShield; width is left as laid out.
        /// </summary>
        [HideInInspector] public RectTransform shieldPart0RectTransform; // 0的RectTransform (高度=min(当前护盾/最大血*最大血量宽度, 最大高度))
        [HideInInspector] public RectTransform shieldPart1RectTransform; // 1的RectTransform (高度=min(当前护盾/最大血*最大血量宽度, 最大高度))
        /// <summary>
        /// Added in Initialize when missing, so SetVisible can rely on it.
        /// </summary>
        [HideInInspector] public CanvasGroup canvasGroup; // 用于控制显示/隐藏（通过CanvasGroup.alpha）

        /// <summary>
        /// Width of a full bar; a bar's width is current ÷ max × this value.
        /// </summary>
        private float maxHealthWidth = 350f; // 最大血量宽度（350）
        /// <summary>
        /// Upper bound on shield part height, whatever the shield-to-health ratio.
        /// </summary>
        private float maxShieldHeight = 350f; // 护盾最大高度（350）
        private float currentDisplayHealth; // 当前显示的真实血量
        private float currentMaxHealth = 0f; // 当前显示的最大血量
        /// <summary>
        /// HealthBarData is not a MonoBehaviour, so its animation runs on
        /// BattleUIController.Instance and this handle is needed to stop it there.
        /// </summary>
        private Coroutine healthAnimationCoroutine; // 血条动画协程引用

        /// <summary>
        /// 初始化血条数据
        /// </summary>
        public void Initialize(Transform parent)
        {
            healthBarTransform = parent;

            // 获取CanvasGroup组件（用于控制显示/隐藏）
            canvasGroup = parent.GetComponent<CanvasGroup>();
            // The added CanvasGroup means hiding always has an alpha to set, even on bars built
            // without one.
            if (canvasGroup == null)
            {
                // 如果HealthBar本体上没有CanvasGroup，则添加一个
                canvasGroup = parent.gameObject.AddComponent<CanvasGroup>();
            }

            // 获取Health子对象的RectTransform（包含Health子对象）
            Transform healthObject = parent.Find("Health");
            // The outer "Health" child is the temp bar and its own "Health" child is the real bar;
            // if either is missing, SetHealth does nothing.
            if (healthObject != null)
            {
                tempHealthRectTransform = healthObject.GetComponent<RectTransform>();
                
                // 获取Health下的HP/Health（Health子对象）
                Transform healthChild = healthObject.Find("Health");
                if (healthChild != null)
                {
                    realHealthRectTransform = healthChild.GetComponent<RectTransform>();
                }
            }

            // 获取Shield子对象及其子对象的RectTransform
            Transform shield = parent.Find("Shield");
            // Without a "Shield" child, SetShield does nothing.
            if (shield != null)
            {
                shieldRectTransform = shield.GetComponent<RectTransform>();
                
                // 获取子对象0的RectTransform
                Transform part0 = shield.Find("0");
                if (part0 != null)
                {
                    shieldPart0RectTransform = part0.GetComponent<RectTransform>();
                }
                
                // 获取子对象1的RectTransform
                Transform part1 = shield.Find("1");
                if (part1 != null)
                {
                    shieldPart1RectTransform = part1.GetComponent<RectTransform>();
                }
            }
        }

        /// <summary>
        /// 设置血量值
        /// </summary>
        /// <param name="currentHealth">当前血量</param>
        /// <param name="maxHealth">最大血量</param>
        /// <param name="animate">是否播放动画（false表示立即显示，不播放动画）</param>
        public void SetHealth(float currentHealth, float maxHealth, bool animate = true)
        {
            // Both bars are required. The target width is current ÷ max × 350, e.g. 50 of 200
            // gives 87.5, and 0 when maxHealth is 0 or less. Nothing clamps it, so current above
            // max gives a width over 350.
            if (tempHealthRectTransform == null || realHealthRectTransform == null)
            {
                return;
            }

            // 计算目标宽度（真实血条）
            float targetWidth = maxHealth > 0 ? (currentHealth / maxHealth) * maxHealthWidth : 0;
            
            // 更新真实血条宽度（HP/Health）- 立即更新到目标值
            realHealthRectTransform.sizeDelta = new Vector2(targetWidth, realHealthRectTransform.sizeDelta.y);
            
            // A running drop animation is stopped before the snap; otherwise it would keep
            // shrinking the temp bar afterwards.
            if (!animate)
            {
                // 不播放动画，立即显示（用于预览或新角色）
                if (healthAnimationCoroutine != null)
                {
                    // If the controller is gone, the handle is simply dropped.
                    if (BattleUIController.Instance != null)
                    {
                        BattleUIController.Instance.StopCoroutine(healthAnimationCoroutine);
                    }
                    healthAnimationCoroutine = null;
                }
                // 直接设置为目标宽度，不使用动画
                tempHealthRectTransform.sizeDelta = new Vector2(targetWidth, tempHealthRectTransform.sizeDelta.y);
            }
            else
            {
                // 检查是否未掉血（目标宽度不小于TEMP血条宽度）
                bool isNotLosingHealth = targetWidth >= tempHealthRectTransform.sizeDelta.x;
                
                // Healing or no change snaps the temp bar and cancels any drop in progress so it
                // cannot later shrink the bar below the new width. Example: temp 100 and target
                // 200 snaps; temp 350 and target 200 animates.
                if (isNotLosingHealth)
                {
                    // 未掉血时，停止动画并立即更新
                    if (healthAnimationCoroutine != null)
                    {
                        if (BattleUIController.Instance != null)
                        {
                            BattleUIController.Instance.StopCoroutine(healthAnimationCoroutine);
                        }
                        healthAnimationCoroutine = null;
                    }
                    tempHealthRectTransform.sizeDelta = new Vector2(targetWidth, tempHealthRectTransform.sizeDelta.y);
                }
                else
                {
                    // 掉血时，缓慢变化（TEMP血条逐渐减少）
                    if (BattleUIController.Instance != null && BattleUIController.Instance.gameObject.activeInHierarchy)
                    {
                        // 停止之前的动画（如果有）
                        if (healthAnimationCoroutine != null)
                        {
                            // A new hit restarts from the temp bar's current width, so successive
                            // hits continue from wherever the last animation reached. The active
                            // check above matters because Unity cannot start a coroutine on an
                            // inactive object; in that case the temp bar just snaps.
                            BattleUIController.Instance.StopCoroutine(healthAnimationCoroutine);
                            healthAnimationCoroutine = null;
                        }
                        
                        // 启动动画协程（每次都启动，覆盖之前的动画）
                        healthAnimationCoroutine = BattleUIController.Instance.StartCoroutine(AnimateTempHealthReduce(tempHealthRectTransform.sizeDelta.x, targetWidth));
                    }
                    else
                    {
                        // 如果UIController不可用或未激活，直接设置（不播放动画）
                        tempHealthRectTransform.sizeDelta = new Vector2(targetWidth, tempHealthRectTransform.sizeDelta.y);
                    }
                }
            }
            
            // 记录当前显示的血量和最大血量
            currentDisplayHealth = currentHealth;
            // Records the values last passed in, next to currentDisplayHealth.
            currentMaxHealth = maxHealth;
        }
        
        /// <summary>
        /// 缓慢减少TEMP血条的协程
        /// </summary>
        private System.Collections.IEnumerator AnimateTempHealthReduce(float startWidth, float targetWidth)
        {
            // 延迟0.1秒开始变化，营造TEMP血条延迟跟随HP血条的视觉效果
            yield return new WaitForSeconds(0.1f);
            
            float elapsed = 0f;
            // The 0.1 second wait plus 0.9 seconds of easing makes about one second from hit to
            // final width.
            float duration = 0.9f; // 动画持续时间0.9秒
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // The last frame's elapsed can pass 0.9, so t is clamped to at most 1.
                float t = Mathf.Clamp01(elapsed / duration);
                
                // ease-out二次曲线（开始快，结束时变慢）
                float easeOutT = 1f - (1f - t) * (1f - t);
                // Example from 350 to 200: at t = 0.5, easeOutT = 1 − 0.25 = 0.75, so the width is
                // 350 − 0.75 × 150 = 237.5.
                float currentWidth = Mathf.Lerp(startWidth, targetWidth, easeOutT);
                
                if (tempHealthRectTransform != null)
                {
                    tempHealthRectTransform.sizeDelta = new Vector2(currentWidth, tempHealthRectTransform.sizeDelta.y);
                }
                yield return null;
            }
            
            // 确保最终值准确
            if (tempHealthRectTransform != null)
            {
                // After this final write the handle is cleared, so a later SetHealth finds no
                // running animation to stop.
                tempHealthRectTransform.sizeDelta = new Vector2(targetWidth, tempHealthRectTransform.sizeDelta.y);
            }
            
            // 协程完成，清除引用
            healthAnimationCoroutine = null;
        }
        
        /// <summary>
        /// 设置护盾值
        /// </summary>
        public void SetShield(float currentShield, float maxHealth)
        {
            // Without the Shield object this does nothing.
            if (shieldRectTransform == null)
            {
                return;
            }

            // 只有当护盾值大于0时才显示Shield
            bool shouldShow = currentShield > 0;
            // The shield is shown only for a positive value; zero or negative hides it.
            shieldRectTransform.gameObject.SetActive(shouldShow);

            // Example: shield 100 with max 200 gives 0.5 × 350 = 175; shield 500 gives 875, capped
            // at 350; max 0 gives 0.
            if (shouldShow)
            {
                // 计算0和1的高度（公式：min(当前护盾值 / 最大血量 * 最大血量宽度, 最大高度)）
                float shieldSize = Mathf.Min((maxHealth > 0 ? currentShield / maxHealth : 0) * maxHealthWidth, maxShieldHeight);
                
                // 更新0和1的高度
                if (shieldPart0RectTransform != null && shieldPart1RectTransform != null)
                {
                    // Both parts receive the same height and keep their widths; nothing changes
                    // unless both parts exist.
                    shieldPart0RectTransform.sizeDelta = new Vector2(shieldPart0RectTransform.sizeDelta.x, shieldSize);
                    shieldPart1RectTransform.sizeDelta = new Vector2(shieldPart1RectTransform.sizeDelta.x, shieldSize);
                }
            }
        }

        /// <summary>
        /// 设置血条显示状态
        /// </summary>
        /// <param name="visible">是否显示</param>
        /// <param name="currentShield">当前护盾值（可选）</param>
        public void SetVisible(bool visible, float currentShield = 0)
        {
            // 立即切换透明度，无淡入淡出动画
            if (canvasGroup != null)
            {
                // Alpha, raycast blocking and interactivity switch together, so a hidden bar also
                // stops taking input.
                canvasGroup.alpha = visible ? 1f : 0f;
                canvasGroup.blocksRaycasts = visible;
                canvasGroup.interactable = visible;
            }
            
            // 切换GameObject的激活状态
            if (healthBarTransform != null)
            {
                // The GameObject is also toggled, so a hidden bar is both transparent and
                // inactive.
                healthBarTransform.gameObject.SetActive(visible);
                
                // 如果是要显示血条，确保内部子对象也激活
                if (visible)
                {
                    Transform health = healthBarTransform.Find("Health");
                    if (health != null)
                    {
                        // The Health child is reactivated on every show, in case it was
                        // deactivated.
                        health.gameObject.SetActive(true);
                    }
                    
                    Transform shield = healthBarTransform.Find("Shield");
                    if (shield != null)
                    {
                        // 护盾有特殊逻辑：只有大于0时才显示
                        bool shieldVisible = currentShield > 0;
                        // Callers that leave currentShield at its default of 0, such as
                        // ShowHealthBar, hide the shield.
                        shield.gameObject.SetActive(shieldVisible);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 战斗UI控制器（屏幕上的全局组件）
    /// 管理15个血条的显示（5组 × 每组3个位置 = 15个血条）
    /// </summary>
    public class BattleUIController : MonoBehaviour
    {
        /// <summary>
        /// Must hold children named "00" to "42"; any missing name leaves that position without a
        /// bar.
        /// </summary>
        [Header("血条父对象")]
        [SerializeField] private Transform healthBarsParent; // 空对象，装载15个血条

        // 15个血条的数据
        private List<HealthBarData> healthBars = new List<HealthBarData>();
        
        // 字典，用于快速查找血条（key: positionId）
        private Dictionary<int, HealthBarData> healthBarDict = new Dictionary<int, HealthBarData>();

        // 单例模式
        public static BattleUIController Instance { get; private set; }

        /// <summary>
        /// A duplicate destroys itself and returns before building bars, so only the singleton
        /// reads healthBarsParent.
        /// </summary>
        private void Awake()
        {
            // 确保单例
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
                return;
            }

            // Bars are built in Awake, so calls made earlier than this find no entries and are
            // ignored.
            InitializeHealthBars();
        }

        /// <summary>
        /// 初始化15个血条
        /// </summary>
        private void InitializeHealthBars()
        {
            // Both collections are emptied first so building again does not duplicate entries.
            healthBars.Clear();
            healthBarDict.Clear();

            if (healthBarsParent == null)
            {
                Debug.LogError("[BattleUIController] HealthBarsParent未设置");
                return;
            }

            // 遍历15个血条，根据名称获取positionId
            string[] healthBarNames = {
                "00", "01", "02",
                "10", "11", "12",
                "20", "21", "22",
                "30", "31", "32",
                "40", "41", "42"
            };

            for (int i = 0; i < healthBarNames.Length; i++)
            {
                string healthBarName = healthBarNames[i];
                
                // 解析名称获取positionId
                int x = int.Parse(healthBarName[0].ToString()); // 第一位数字
                int y = int.Parse(healthBarName[1].ToString()); // 第二位数字
                // Example: "21" gives x = 2 and y = 1, so 3 × 2 + 1 = 7. Since y only runs 0–2,
                // the 15 names map to 0–14 without collisions.
                int positionId = 3 * x + y; // 转换为positionId（0-14）

                // 查找对应的子对象
                Transform child = healthBarsParent.Find(healthBarName);
                // A missing child is only logged; its positionId gets no entry and every call for
                // it is ignored.
                if (child != null)
                {
                    var healthBarData = new HealthBarData();
                    healthBarData.positionId = positionId;
                    healthBarData.Initialize(child);
                    healthBars.Add(healthBarData);
                    // Each bar built here starts hidden until SetHealthBar or ShowHealthBar shows
                    // it.
                    healthBarDict[positionId] = healthBarData;

                    // 初始化隐藏
                    healthBarData.SetVisible(false);
                }
                else
                {
                    Debug.LogWarning($"[BattleUIController] 未找到血条对象: {healthBarName}");
                }
            }

            Debug.Log($"[BattleUIController] 成功初始化 {healthBars.Count} 个血条");
        }

        /// <summary>
        /// 设置指定位置的血条血量
        /// </summary>
        /// <param name="positionId">位置ID（0-14）</param>
        /// <param name="currentHealth">当前血量</param>
        /// <param name="maxHealth">最大血量</param>
        /// <param name="currentShield">当前护盾值</param>
        /// <param name="animate">是否播放动画（默认true，false表示立即显示）</param>
        public void SetHealthBar(int positionId, float currentHealth, float maxHealth, float currentShield, bool animate = true)
        {
            // An unknown positionId is ignored.
            if (healthBarDict.TryGetValue(positionId, out HealthBarData healthBar))
            {
                // 设置血条可见性（根据maxHealth是否为0）
                bool shouldBeVisible = maxHealth > 0;
                // maxHealth of 0 or less hides the bar and skips the health and shield update.
                healthBar.SetVisible(shouldBeVisible, currentShield);
                
                // 如果需要显示，延迟设置血量和护盾，确保SetActive完成后再设置
                if (shouldBeVisible)
                {
                    // Health and shield are applied one frame after the visibility change, and
                    // each call starts its own coroutine on this controller.
                    StartCoroutine(SetHealthBarDelayed(healthBar, currentHealth, maxHealth, currentShield, animate));
                }
            }
        }
        
        /// <summary>
        /// 延迟设置血条血量和护盾（确保SetActive完成后再设置）
        /// </summary>
        private System.Collections.IEnumerator SetHealthBarDelayed(HealthBarData healthBar, float currentHealth, float maxHealth, float currentShield, bool animate = true)
        {
            // 等待一帧，确保SetActive完成
            yield return null;
            
            // 设置血量和护盾
            healthBar.SetHealth(currentHealth, maxHealth, animate);
            // Shield height uses the same maxHealth as the bar width, so both scale to the same
            // full length.
            healthBar.SetShield(currentShield, maxHealth);
        }

        /// <summary>
        /// 显示指定位置的血条
        /// </summary>
        public void ShowHealthBar(int positionId)
        {
            if (healthBarDict.TryGetValue(positionId, out HealthBarData healthBar))
            {
                // No shield value is passed, so the shield stays hidden after showing.
                healthBar.SetVisible(true);
            }
        }

        /// <summary>
        /// 隐藏指定位置的血条
        /// </summary>
        public void HideHealthBar(int positionId)
        {
            if (healthBarDict.TryGetValue(positionId, out HealthBarData healthBar))
            {
                healthBar.SetVisible(false);
            }
        }

        /// <summary>
        /// 隐藏所有血条
        /// </summary>
        public void HideAllHealthBars()
        {
            foreach (var healthBar in healthBars)
            {
                // Each bar is made transparent, non-interactive and inactive.
                healthBar.SetVisible(false);
            }
        }

        /// <summary>
        /// 清除指定位置的血条（设置为0，隐藏，不显示护盾）
        /// </summary>
        public void ClearHealthBar(int positionId)
        {
            if (healthBarDict.TryGetValue(positionId, out HealthBarData healthBar))
            {
                // A zero max gives a target width of 0. If the temp bar is wider and the
                // controller is active, a drop animation starts; it runs on the controller and
                // continues while the bar is hidden below. SetShield with 0 hides the shield
                // object.
                healthBar.SetHealth(0, 0, animate: true);
                healthBar.SetShield(0, 0);
                healthBar.SetVisible(false);
            }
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
