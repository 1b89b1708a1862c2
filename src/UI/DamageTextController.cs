/*
 * Spawns floating combat numbers as children of a battle-map character slot and animates them in
 * three timed phases before destroying them. Callers reach the component through the static
 * Instance. ShowDamageFromAttackInfo turns an attack record into a slot id and routes it to either
 * the dodge path or the damage path. Each show method resolves the slot's Transform through
 * GetCharacterTransform, instantiates a prefab under it, writes the text and starts
 * PlayDamageAnimation. The BattleMapController reference is shared state that is filled in lazily
 * on the first lookup and reused afterwards.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

// 伤害类型、战斗数据等核心定义
using Summon3D.Core;

namespace Summon3D.UI
{
    /// <summary>
    /// 伤害跳字控制器
    /// 当战斗中产生伤害时，在受击Character对象上生成伤害跳字
    /// </summary>
    public class DamageTextController : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to run Awake; it stays null before that and again after that
        /// instance is destroyed.
        /// </summary>
        public static DamageTextController Instance { get; private set; }

        private void Awake()
        {
            // A second controller destroys its whole GameObject, so only the first one to run
            // Awake serves callers through Instance.
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // The identity check keeps a destroyed duplicate from clearing the reference held by
            // the live instance.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        [Header("跳字预制件")]
        [SerializeField] private GameObject pierceDamagePrefab;   // 穿刺伤害跳字
        [SerializeField] private GameObject normalDamagePrefab;    // 普通伤害跳字
        [SerializeField] private GameObject dotDamagePrefab;       // 持续伤害跳字
        [SerializeField] private GameObject trueDamagePrefab;      // 真实伤害跳字
        [SerializeField] private GameObject additionalDamagePrefab; // 追加伤害跳字
        [SerializeField] private GameObject healPrefab;            // 治疗跳字（如果有的话）

        [Header("动画设置")]
        [SerializeField] private float scaleUpDuration = 0.15f;   // 放大时间
        [SerializeField] private float scaleDownDuration = 0.1f;  // 缩小时间
        [SerializeField] private float floatDuration = 0.8f;      // 上浮时间
        [SerializeField] private float floatHeight = 1.5f;        // 上浮高度
        [SerializeField] private float fadeDuration = 0.3f;       // 淡出时间

        /// <summary>
        /// The start, peak and settle scales feed the two scale phases of PlayDamageAnimation; the
        /// heal and dodge paths also apply startScale directly before animating.
        /// </summary>
        [Header("缩放值")]
        [SerializeField] private float startScale = 0.5f;         // 初始缩放
        [SerializeField] private float maxScale = 7f;             // 最大缩放（第一次放大）
        [SerializeField] private float endScale = 4.5f;           // 结束缩放（第二次缩小）

        [Header("引用")]
        [SerializeField] private Summon3D.Map.BattleMapController battleMapController;

        /// <summary>
        /// 显示伤害跳字
        /// </summary>
        /// <param name="positionId">受击目标位置ID (0-5)</param>
        /// <param name="damage">伤害值</param>
        /// <param name="damageType">伤害类型</param>
        /// <param name="isCritical">是否暴击</param>
        public void ShowDamageText(int positionId, int damage, DamageType damageType, bool isCritical = false)
        {
            Debug.Log($"[DamageTextController] ShowDamageText 被调用 - 位置: {positionId}, 伤害: {damage}, 类型: {damageType}, 暴击: {isCritical}");

            // 获取对应的预制件
            GameObject prefab = GetDamagePrefab(damageType);

            if (prefab == null)
            {
                Debug.LogError($"[DamageTextController] 找不到伤害类型 {damageType} 的预制件");
                return;
            }

            Debug.Log($"[DamageTextController] 使用预制件: {prefab.name}");

            // 找到对应的Character对象
            Transform characterTransform = GetCharacterTransform(positionId);
            if (characterTransform == null)
            {
                Debug.LogWarning($"[DamageTextController] 位置 {positionId} 没有Character对象，无法显示伤害跳字");
                return;
            }

            Debug.Log($"[DamageTextController] 找到目标Transform: {characterTransform.name}");

            // 生成跳字（作为 Character 对象的直接子节点，而不是子节点的子节点）
            GameObject damageObj = Instantiate(prefab, characterTransform);
            // Instantiating with the slot's Transform as parent makes the text follow the
            // character and be destroyed with it, and the animation works in local space relative
            // to that parent; Time.time in the name only labels the object, so two texts spawned
            // in the same frame get the same name.
            damageObj.name = $"DamageText_{damageType}_{Time.time}";

            // 获取 TextMeshPro 组件并设置伤害值
            var textComponent = damageObj.GetComponentInChildren<TMPro.TextMeshPro>();
            // GetComponentInChildren also searches nested children; when none is found the
            // animation still runs, just without text or fade.
            if (textComponent != null)
            {
                string damageText = damage.ToString();
                Debug.Log($"[DamageTextController] 设置伤害文本: '{damageText}' (之前: '{textComponent.text}')");
                textComponent.text = damageText;
                Debug.Log($"[DamageTextController] 伤害文本已设置: '{textComponent.text}'");

                // 如果是暴击，放大显示
                if (isCritical)
                {
                    // Changes apply to this spawned copy only: the font becomes 1.5 times the
                    // prefab size (36 becomes 54) and the colour turns red, and the fade later
                    // keeps that hue while lowering alpha.
                    textComponent.fontSize *= 1.5f;
                    textComponent.color = Color.red;
                }
            }
            else
            {
                Debug.LogError($"[DamageTextController] 找不到 TextMeshPro 组件，无法设置伤害文本");
            }

            // 开始动画
            StartCoroutine(PlayDamageAnimation(damageObj, textComponent));

            Debug.Log($"[DamageTextController] 显示伤害跳字: {damage} ({damageType}) 在位置 {positionId}");
        }

        /// <summary>
        /// 显示治疗跳字
        /// </summary>
        public void ShowHealText(int positionId, int healAmount)
        {
            // Unlike the damage path, a missing heal prefab returns without logging anything.
            if (healPrefab == null)
                return;

            Transform characterTransform = GetCharacterTransform(positionId);
            if (characterTransform == null)
            {
                Debug.LogWarning($"[DamageTextController] 位置 {positionId} 没有Character对象");
                return;
            }

            GameObject healObj = Instantiate(healPrefab, characterTransform);
            healObj.name = $"HealText_{Time.time}";

            // 设置初始状态（从小开始）
            healObj.transform.localScale = Vector3.one * startScale;
            // Lifts the text 1.5 local units above the slot origin; PlayDamageAnimation takes this
            // as its float start, so with floatHeight 1.5 the text ends at 3.0.
            healObj.transform.localPosition = Vector3.up * 1.5f;

            var textComponent = healObj.GetComponentInChildren<TMPro.TextMeshPro>();
            if (textComponent != null)
            {
                // Prepends a plus sign to the raw value, so 25 shows as +25.
                textComponent.text = $"+{healAmount}";
            }

            StartCoroutine(PlayDamageAnimation(healObj, textComponent));

            Debug.Log($"[DamageTextController] 显示治疗跳字: +{healAmount} 在位置 {positionId}");
        }

        /// <summary>
        /// 显示闪避跳字
        /// </summary>
        public void ShowDodgeText(int positionId)
        {
            // Dodge reuses the normal damage prefab and recolours its text grey, so it needs that
            // prefab assigned and returns silently without it.
            if (normalDamagePrefab == null)
                return;

            Transform characterTransform = GetCharacterTransform(positionId);
            if (characterTransform == null)
            {
                return;
            }

            GameObject dodgeObj = Instantiate(normalDamagePrefab, characterTransform);
            dodgeObj.name = $"DodgeText_{Time.time}";

            // 设置初始状态（从小开始）
            dodgeObj.transform.localScale = Vector3.one * startScale;
            dodgeObj.transform.localPosition = Vector3.up * 1.5f;

            // 设置为"闪避"文字
            var textComponent = dodgeObj.GetComponentInChildren<TMPro.TextMeshPro>();
            if (textComponent != null)
            {
                textComponent.text = "闪避";
                textComponent.color = Color.gray;
            }

            StartCoroutine(PlayDamageAnimation(dodgeObj, textComponent));
        }

        /// <summary>
        /// 根据AttackInfo显示伤害跳字
        /// </summary>
        public void ShowDamageFromAttackInfo(AttackInfoData attackInfo)
        {
            if (attackInfo == null)
                return;

            // 从攻击信息中获取目标角色的位置
            var targetCharacter = BattleDataManager.Instance?.GetCharacter(attackInfo.targetId);
            // The null-conditional lookup means both a missing BattleDataManager and an unknown
            // targetId end the call without any text.
            if (targetCharacter == null)
                return;

            // 计算 positionId
            int positionId = GetPositionId(targetCharacter.positionX, targetCharacter.positionY);

            // A dodged attack shows only the dodge text, and its damage value is not displayed.
            if (attackInfo.isDodged)
            {
                ShowDodgeText(positionId);
            }
            else
            {
                ShowDamageText(positionId, attackInfo.damage, attackInfo.damageType, attackInfo.isCritical);
            }
        }

        /// <summary>
        /// 根据伤害类型获取对应的预制件
        /// </summary>
        private GameObject GetDamagePrefab(DamageType damageType)
        {
            Debug.Log($"[DamageTextController] GetDamagePrefab - 请求类型: {damageType}");

            // Enum values without their own arm fall back to the normal prefab; a null result for
            // a listed type is reported here and then rejected by ShowDamageText.
            GameObject prefab = damageType switch
            {
                DamageType.Pierce => pierceDamagePrefab,
                DamageType.Normal => normalDamagePrefab,
                DamageType.Dot => dotDamagePrefab,
                DamageType.True => trueDamagePrefab,
                DamageType.Additional => additionalDamagePrefab,
                _ => normalDamagePrefab  // 默认使用普通伤害
            };

            if (prefab == null)
            {
                Debug.LogWarning($"[DamageTextController] 类型 {damageType} 的预制件为null，检查是否已在Inspector中赋值");
            }

            return prefab;
        }

        /// <summary>
        /// 获取Character对象的Transform
        /// </summary>
        private Transform GetCharacterTransform(int positionId)
        {
            Debug.Log($"[DamageTextController] GetCharacterTransform - 查找位置 {positionId}");

            // The controller is resolved from the Inspector field first, then the static Instance,
            // then a scene search; whichever succeeds is cached in the field, so later calls skip
            // the search.
            if (battleMapController == null)
            {
                battleMapController = Summon3D.Map.BattleMapController.Instance;
                if (battleMapController == null)
                {
                    battleMapController = FindObjectOfType<Summon3D.Map.BattleMapController>();
                }
            }

            if (battleMapController == null)
            {
                Debug.LogWarning($"[DamageTextController] 找不到 BattleMapController");
                return null;
            }

            Debug.Log($"[DamageTextController] 找到 BattleMapController");

            // There are three distinct null returns (no controller, no slot, empty slot); each
            // logs a warning and makes every caller skip spawning.
            var position = battleMapController.GetPosition(positionId);
            if (position == null)
            {
                Debug.LogWarning($"[DamageTextController] 位置 {positionId} 不存在于 BattleMapController");
                return null;
            }

            if (position.characterTransform == null)
            {
                Debug.LogWarning($"[DamageTextController] 位置 {positionId} 的 characterTransform 为 null");
                return null;
            }

            Debug.Log($"[DamageTextController] 位置 {positionId} 找到 CharacterTransform: {position.characterTransform.name}");
            return position.characterTransform;
        }

        /// <summary>
        /// 根据坐标计算位置ID
        /// </summary>
        private int GetPositionId(int x, int y)
        {
            // Row-major with three entries per x: x=1, y=2 gives 1*3+2 = 5, and x=0, y=0 gives 0.
            return x * 3 + y;
        }

        /// <summary>
        /// 播放伤害跳字动画：
        /// 1. First manipulation（放大）：0.5 → 7.0（0.15秒）
        /// 2. Secondary manipulation（缩小）：7.0 → 4.5（0.1秒）
        /// 3. 上浮动画和淡出
        /// </summary>
        private IEnumerator PlayDamageAnimation(GameObject damageObj, TMPro.TextMeshPro textComponent)
        {
            if (damageObj == null)
                yield break;

            Transform objTransform = damageObj.transform;

            // 记录初始位置
            Vector3 startPos = objTransform.localPosition;
            // startPos is captured once, so floating is measured from the spawn position; for a
            // heal or dodge text it rises from 1.5 to 1.5 + floatHeight.
            Vector3 endPos = startPos + Vector3.up * floatHeight;

            float elapsed = 0f;
            float floatTime = 0f;
            float fadeTime = 0f;

            // First manipulation: 0.5 → 7.0 (放大)
            while (elapsed < scaleUpDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / scaleUpDuration;
                // EaseOutBack rises above 1 mid-phase, so with the defaults the scale peaks past
                // maxScale: t=0.5 gives about 1.088, and the scale is 0.5 + 6.5*1.088, about 7.57.
                float scale = Mathf.Lerp(startScale, maxScale, EaseOutBack(t));
                objTransform.localScale = Vector3.one * scale;
                yield return null;
            }

            // Secondary manipulation: 7.0 → 4.5 (缩小)
            elapsed = 0f;
            // This phase starts from maxScale, not from the last frame's value; with EaseOutQuad,
            // t=0.5 gives 0.75, and the scale is 7 - 2.5*0.75 = 5.125.
            while (elapsed < scaleDownDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / scaleDownDuration);
                float scale = Mathf.Lerp(maxScale, endScale, EaseOutQuad(t));
                objTransform.localScale = Vector3.one * scale;
                yield return null;
            }

            // 开始上浮和淡出
            elapsed = 0f;
            // Float and fade share one loop and run back to back: with the defaults the position
            // reaches endPos at 0.8 s and the text then fades over 0.3 s, after the 0.25 s spent
            // on scaling.
            while (elapsed < floatDuration + fadeDuration)
            {
                elapsed += Time.deltaTime;
                floatTime = Mathf.Clamp01(elapsed / floatDuration);
                // floatTime is clamped, so during the fade window the position stays pinned at
                // endPos.
                objTransform.localPosition = Vector3.Lerp(startPos, endPos, EaseOutQuad(floatTime));

                // 在浮动完成后开始淡出文字
                if (elapsed > floatDuration && textComponent != null)
                {
                    // The current colour is read each frame, so a red critical or grey dodge keeps
                    // its hue; for example, elapsed 0.95 s gives fadeTime 0.5 and alpha 0.5.
                    fadeTime = (elapsed - floatDuration) / fadeDuration;
                    Color baseColor = textComponent.color;
                    baseColor.a = 1f - fadeTime;
                    textComponent.color = baseColor;
                }

                yield return null;
            }

            // 销毁对象
            Destroy(damageObj);
        }

        /// <summary>
        /// 缓动函数：EaseOutBack（带回弹效果的放大）
        /// </summary>
        private float EaseOutBack(float t)
        {
            // The usual back-ease constant; the function maps 0 to 0 and 1 to 1 but goes above 1
            // in between, which gives the pop past maxScale.
            const float c1 = 1.70158f;
            const float c3 = c1 + 1;
            return 1 + c3 * Mathf.Pow(t - 1, 3) + c1 * Mathf.Pow(t - 1, 2);
        }

        /// <summary>
        /// 缓动函数：EaseOutQuad（二次缓出）
        /// </summary>
        private float EaseOutQuad(float t)
        {
            // Quadratic ease-out that is fast at the start and slow at the end: 0 maps to 0, 0.5
            // to 0.75 and 1 to 1.
            return 1 - (1 - t) * (1 - t);
        }
    }
}
