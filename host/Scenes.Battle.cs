// The host's "BattleScene" and "ResultScene".
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Summon3D.Host
{
    public static partial class Scenes
    {
        /// <summary>The 15 cells of the 5x3 map in id order x*3+y, named "xy" ("00".."42").</summary>
        private static readonly string[] Cells = Enumerable.Range(0, 15).Select(id => $"{id / 3}{id % 3}").ToArray();

        private static void BattleScene()
        {
            Add<Core.BattleManager>();
            Add<Core.BattleDataManager>();
            var bars = Add<UI.BattleUIController>();
            // BattleUIManager sits on the battle screen, not on a root: it goes with the scene (BattleManager fetches the next one).
            var ui = Child(bars.transform, "BattleUIManager", typeof(UI.BattleUIManager)).GetComponent<UI.BattleUIManager>();
            var actionBar = Add<UI.ActionBarController>();
            var panels = Add<UI.CharacterPanelPositionController>();
            var map = Add<Map.BattleMapController>();
            var turn = Add<UI.TurnStatusPanelController>();
            var damage = Add<UI.DamageTextController>();
            Add<UI.SkillIconManager>();

            // The screen holds BattleUIManager's texts and panels.
            Set(ui, "healthBarController", bars);
            Set(ui, "actionBarController", actionBar);
            Set(ui, "characterPanelPositionController", panels);
            Set(ui, "battleMapController", map);
            Set(ui, "turnStatusPanelController", turn);
            foreach (string field in new[] { "battleInfoText", "turnInfoText" }) Set(ui, field, Child(bars.transform, field, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            GameObject waiting = Child(bars.transform, "waitingPanel");
            Set(ui, "waitingPanel", waiting);
            Set(ui, "waitingMessageText", Child(waiting.transform, "waitingMessageText", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            GameObject result = Child(bars.transform, "battleResultPanel");
            Set(ui, "battleResultPanel", result);
            foreach (string field in new[] { "resultTitleText", "resultDetailText" }) Set(ui, field, Child(result.transform, field, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            Set(ui, "returnButton", Child(result.transform, "returnButton", typeof(Button)).GetComponent<Button>());

            // Health bars "00".."42": Health/Health and Shield/0, Shield/1.
            Transform barsParent = Child(bars.transform, "HealthBars").transform;
            foreach (string cell in Cells)
            {
                GameObject bar = Child(barsParent, cell);
                Child(Child(bar.transform, "Health").transform, "Health");
                GameObject shield = Child(bar.transform, "Shield");
                Child(shield.transform, "0");
                Child(shield.transform, "1");
            }
            Set(bars, "healthBarsParent", barsParent);

            // Action bar: the item prefab is an Image with Image, Text and Bar/Image children.
            GameObject item = Prefab("ActionBarItemPrefab", typeof(Image));
            Child(item.transform, "Image", typeof(Image));
            Child(item.transform, "Text", typeof(TextMeshProUGUI));
            Child(Child(item.transform, "Bar").transform, "Image", typeof(Image));
            Set(actionBar, "actionBarItemPrefab", item);
            Set(actionBar, "actionBarParent", Child(actionBar.transform, "Panel").transform);

            // Character panels, each with a 5x3 mini-map; showing the left one hides the action bar.
            Set(panels, "leftPanel", CharacterPanel(panels.transform, "LeftPanel"));
            Set(panels, "rightPanel", CharacterPanel(panels.transform, "RightPanel"));
            Set(panels, "actionBarObject", actionBar.gameObject);

            // The map: Foot, Character (HitEffect, SlashEffect) and Choose/Button per cell; art named by hero id.
            var configs = new List<Map.PositionConfig>();
            foreach (string cell in Cells)
            {
                GameObject position = Child(map.transform, cell);
                Child(position.transform, "Foot", typeof(MeshRenderer));
                GameObject character = Child(position.transform, "Character", typeof(SpriteRenderer));
                Child(character.transform, "HitEffect", typeof(ParticleSystem));
                Child(character.transform, "SlashEffect", typeof(ParticleSystem));
                Child(Child(position.transform, "Choose").transform, "Button", typeof(Button));
                configs.Add(new Map.PositionConfig { parent = position.transform });
            }
            Set(map, "positionConfigs", configs);
            Set(map, "characterSprites", Enumerable.Range(1, Heroes.Length).Select(id => (Sprite)Blank(typeof(Sprite), id.ToString())).ToList());

            // Turn status panels, each with its caption.
            foreach (var (field, caption) in new[] { ("playerTurnPanel", "我方正在行动"), ("enemyTurnPanel", "等待敌方行动"),
                         ("enemySelectingPanel", "对方正在选择行动角色"), ("selectActionCharacterPanel", "选择行动角色") })
            {
                GameObject panel = Child(turn.transform, field);
                Child(panel.transform, "Text", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = caption;
                Set(turn, field, panel);
            }

            // Damage text prefabs: a TextMeshPro to hold the number.
            foreach (string field in new[] { "pierceDamagePrefab", "normalDamagePrefab", "dotDamagePrefab", "trueDamagePrefab", "additionalDamagePrefab", "healPrefab" })
            {
                GameObject prefab = Prefab(field);
                Child(prefab.transform, "Text", typeof(TextMeshPro));
                Set(damage, field, prefab);
            }
            Set(damage, "battleMapController", map);
        }

        private static UI.CharacterPanelController CharacterPanel(Transform parent, string name)
        {
            var panel = Child(parent, name, typeof(UI.CharacterPanelController)).GetComponent<UI.CharacterPanelController>();
            Transform miniMap = Child(panel.transform, "Map").transform;
            foreach (string cell in Cells) Child(miniMap, cell, typeof(Image));
            Set(panel, "mapParent", miniMap);
            return panel;
        }

        /// <summary>A prefab: an object held out of the scene (under an inactive holder) for Instantiate to copy.</summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            return Child(holder.transform, name, components);
        }

        private static void ResultScene()
        {
            Add<UI.BattleResultController>();
        }
    }
}
