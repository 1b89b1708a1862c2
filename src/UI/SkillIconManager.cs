/*
 * Maps hero IDs to skill icon sprites, falling back to a default sprite for unknown or empty IDs.
 * The serialized characterSkillIcons list is copied into skillIconDict in Awake, after the base
 * Singleton Awake, and lookups read only the dictionary. AddSkillIcon and RemoveSkillIcon edit
 * both the list and the dictionary so they stay in step.
 */
using System;
using UnityEngine;
using Summon3D.Core;
using System.Collections.Generic;

namespace Summon3D.UI
{
    /// <summary>
    /// 技能图标管理器 - 统一管理技能图标资源
    /// 每个角色有独立图标
    /// </summary>
    public class SkillIconManager : Singleton<SkillIconManager>
    {
        [Header("通用技能图标")]
        [SerializeField] private Sprite defaultSkillIcon;
        
        [Header("角色技能图标列表")]
        [SerializeField] private List<SkillIconData> characterSkillIcons = new List<SkillIconData>();
        
        // 所有技能图标映射
        private Dictionary<string, Sprite> skillIconDict = new Dictionary<string, Sprite>();
        
        protected override void Awake()
        {
            base.Awake();
            InitializeDictionary();
        }
        
        /// <summary>
        /// 初始化技能图标字典
        /// </summary>
        private void InitializeDictionary()
        {
            skillIconDict.Clear();
            
            // 加载角色技能图标
            foreach (var data in characterSkillIcons)
            {
                // Entries with an empty ID or no sprite are skipped but stay in the list; when an
                // ID appears twice, the later entry overwrites the earlier one.
                if (!string.IsNullOrEmpty(data.heroID) && data.skillIcon != null)
                {
                    skillIconDict[data.heroID] = data.skillIcon;
                }
            }
        }
        
        /// <summary>
        /// 获取角色技能图标
        /// </summary>
        public Sprite GetSkillIcon(string heroID)
        {
            if (string.IsNullOrEmpty(heroID))
                return defaultSkillIcon;
            
            if (skillIconDict.TryGetValue(heroID, out Sprite icon))
            {
                return icon;
            }
            
            // This may be null if no default sprite is assigned.
            return defaultSkillIcon;
        }
        
        /// <summary>
        /// 添加角色技能图标
        /// </summary>
        public void AddSkillIcon(string heroID, Sprite icon)
        {
            if (string.IsNullOrEmpty(heroID) || icon == null)
                return;
                
            skillIconDict[heroID] = icon;
            
            // 同时更新列表
            var existing = characterSkillIcons.Find(x => x.heroID == heroID);
            if (existing != null)
            {
                existing.skillIcon = icon;
            }
            else
            {
                characterSkillIcons.Add(new SkillIconData { heroID = heroID, skillIcon = icon });
            }
        }
        
        /// <summary>
        /// 移除角色技能图标
        /// </summary>
        public void RemoveSkillIcon(string heroID)
        {
            if (string.IsNullOrEmpty(heroID))
                return;
                
            skillIconDict.Remove(heroID);
            // RemoveAll drops every list entry with that ID, duplicates included.
            characterSkillIcons.RemoveAll(x => x.heroID == heroID);
        }
        
        /// <summary>
        /// 设置默认技能图标
        /// </summary>
        public void SetDefaultSkillIcon(Sprite icon)
        {
            // Only later GetSkillIcon calls that miss the dictionary see the new default; stored
            // per-hero icons are unaffected.
            defaultSkillIcon = icon;
        }
        
        /// <summary>
        /// 检查角色是否有技能图标
        /// </summary>
        public bool HasSkillIcon(string heroID)
        {
            // True only for IDs stored in the dictionary, so a list entry skipped for a missing
            // sprite counts as absent.
            return !string.IsNullOrEmpty(heroID) && skillIconDict.ContainsKey(heroID);
        }
        
        /// <summary>
        /// 技能图标数据结构
        /// </summary>
        [Serializable]
        public class SkillIconData
        {
            public string heroID;
            public Sprite skillIcon;
        }
    }
}
