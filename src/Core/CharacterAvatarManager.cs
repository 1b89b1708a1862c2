/*
 * Maps hero IDs to avatar sprites and falls back to a default sprite for empty or unknown IDs. The
 * serialized list is the Inspector-facing source, and Awake copies its valid entries into a
 * dictionary. Every lookup reads only that dictionary. AddAvatar, RemoveAvatar and ClearAllAvatars
 * change both the dictionary and the list so the two stay in step. Edits made directly to the list
 * after Awake are not seen by lookups until the dictionary is rebuilt.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Summon3D.Core
{
    /// <summary>
    /// 角色头像数据结构
    /// </summary>
    [System.Serializable]
    public class CharacterAvatarData
    {
        /// <summary>
        /// Key into the manager's lookup; an entry with a null or empty ID is skipped when the
        /// lookup is built.
        /// </summary>
        public string heroID;           // 通过heroID匹配角色
        public Sprite avatarSprite;     // 头像Sprite资源
    }

    /// <summary>
    /// 角色头像管理器（单例）
    /// </summary>
    public class CharacterAvatarManager : Singleton<CharacterAvatarManager>
    {
        [Header("默认头像")]
        [SerializeField]
        private Sprite defaultAvatar;

        [Header("角色头像列表")]
        [SerializeField]
        private List<CharacterAvatarData> characterAvatars = new List<CharacterAvatarData>();

        // 编辑器资源路径
        private const string AVATAR_EDITOR_PATH = "Assets/Resource/Art/Character";

        // 内部字典缓存
        private Dictionary<string, Sprite> avatarDict = new Dictionary<string, Sprite>();

        // ========== Unity生命周期 ==========
        protected override void Awake()
        {
            base.Awake();
            // The dictionary is built only here, so GetAvatar and HasAvatar depend on this running
            // first.
            InitializeAvatarDict();
        }

        // ========== 初始化 ==========
        private void InitializeAvatarDict()
        {
            avatarDict.Clear();
            foreach (var data in characterAvatars)
            {
                // Null entries, entries without an ID and entries without a sprite are dropped, so
                // those IDs get the default avatar at lookup time.
                if (data != null && !string.IsNullOrEmpty(data.heroID) && data.avatarSprite != null)
                {
                    // Indexer assignment rather than Add, so a repeated heroID does not throw; the
                    // later list entry wins, e.g. two "A" entries leave the second sprite.
                    avatarDict[data.heroID] = data.avatarSprite;
                }
            }
            Debug.Log($"[CharacterAvatarManager] 初始化完成，已加载 {avatarDict.Count} 个头像");
        }

        // ========== 公开方法 ==========
        /// <summary>
        /// 获取角色头像
        /// </summary>
        public Sprite GetAvatar(string heroID)
        {
            // Null or empty IDs return the default silently, without the warning logged for
            // unknown IDs.
            if (string.IsNullOrEmpty(heroID))
            {
                return defaultAvatar;
            }

            if (avatarDict.TryGetValue(heroID, out Sprite avatar))
            {
                return avatar;
            }

            Debug.LogWarning($"[CharacterAvatarManager] 未找到角色头像: {heroID}，使用默认头像");
            return defaultAvatar;
        }

        /// <summary>
        /// 添加角色头像（运行时动态添加）
        /// </summary>
        public void AddAvatar(string heroID, Sprite avatar)
        {
            if (string.IsNullOrEmpty(heroID) || avatar == null)
            {
                return;
            }

            // Replaces any sprite already stored for this ID.
            avatarDict[heroID] = avatar;

            // 同步到characterAvatars列表（Inspector显示用）
            var existing = characterAvatars.Find(x => x.heroID == heroID);
            // Only the first matching list entry is updated; if there is none, a new entry is
            // appended.
            if (existing != null)
            {
                existing.avatarSprite = avatar;
            }
            else
            {
                characterAvatars.Add(new CharacterAvatarData { heroID = heroID, avatarSprite = avatar });
            }

            Debug.Log($"[CharacterAvatarManager] 添加头像: {heroID}");
        }

        /// <summary>
        /// 移除角色头像
        /// </summary>
        public void RemoveAvatar(string heroID)
        {
            if (string.IsNullOrEmpty(heroID))
            {
                return;
            }

            // Removing an absent key is harmless, so unknown IDs fall through to the list cleanup
            // without error.
            avatarDict.Remove(heroID);
            
            // 从characterAvatars列表移除
            characterAvatars.RemoveAll(x => x.heroID == heroID);
            
            Debug.Log($"[CharacterAvatarManager] 移除头像: {heroID}");
        }

        /// <summary>
        /// 检查是否有指定角色的头像
        /// </summary>
        public bool HasAvatar(string heroID)
        {
            if (string.IsNullOrEmpty(heroID))
            {
                return false;
            }
            return avatarDict.ContainsKey(heroID);
        }

        /// <summary>
        /// 获取默认头像
        /// </summary>
        public Sprite GetDefaultAvatar()
        {
            return defaultAvatar;
        }

        /// <summary>
        /// 设置默认头像
        /// </summary>
        public void SetDefaultAvatar(Sprite avatar)
        {
            defaultAvatar = avatar;
        }

        /// <summary>
        /// 获取所有已加载的头像ID列表
        /// </summary>
        public List<string> GetAllAvatarIDs()
        {
            // Returns a new list built from the keys, so callers can change it without affecting
            // the lookup.
            return new List<string>(avatarDict.Keys);
        }

        /// <summary>
        /// 清除所有头像（用于重新加载）
        /// </summary>
        public void ClearAllAvatars()
        {
            // The default avatar is kept, so afterwards GetAvatar returns it for every ID.
            avatarDict.Clear();
            characterAvatars.Clear();
            Debug.Log("[CharacterAvatarManager] 已清除所有头像");
        }
    }
}
