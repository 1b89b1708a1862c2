// The host's "MainMenu" scene, its lobby part: matchmaking, ban/pick and sorting.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Summon3D.Host
{
    public static partial class Scenes
    {
        /// <summary>The server stand-in's roster, in the order of its ids "1".."16": the BP buttons' numbers.</summary>
        private static readonly string[] Heroes =
        {
            "Knight", "Archer", "Mage", "Assassin", "Lancer", "Guardian", "Ranger", "Cleric",
            "Berserker", "Sorcerer", "Ninja", "Paladin", "Hunter", "Duelist", "Monk", "Warlock",
        };

        private static void Lobby()
        {
            Add<API.MatchmakingAPI>();
            Add<UI.MatchmakingPanel>();
            Add<Battle.BPManager>();

            // BPUIManager: status, slots, confirm and one button per hero (its portrait a blank sprite named after it), all in bpPanel.
            var bp = Add<UI.BPUIManager>();
            Transform bpPanel = Panel(bp, "bpPanel");
            var buttons = new List<UI.BPUIManager.CharacterButtonData>();
            for (int i = 0; i < Heroes.Length; i++)
            {
                buttons.Add(new UI.BPUIManager.CharacterButtonData { button = PortraitButton(bpPanel, Heroes[i], Heroes[i]), number = i + 1 });
            }
            Set(bp, "characterButtons", buttons);
            Fill(bp, bpPanel);

            // SortingUIManager: my three heroes' buttons (they take the picks' portraits), slots, confirm and clear, in sortingPanel.
            var sorting = Add<UI.SortingUIManager>();
            Transform sortingPanel = Panel(sorting, "sortingPanel");
            for (int i = 1; i <= 3; i++) Set(sorting, "characterButton" + i, PortraitButton(sortingPanel, "characterButton" + i, null));
            Fill(sorting, sortingPanel);

            Add<Managers.BattleReadyManager>();
        }

        /// <summary>A child panel of the component's object, set as its field of that name.</summary>
        private static Transform Panel(Component owner, string field)
        {
            GameObject panel = Child(owner.transform, field);
            Set(owner, field, panel);
            return panel.transform;
        }

        /// <summary>A button with an image, showing a blank sprite of the given name (none if null).</summary>
        private static Button PortraitButton(Transform parent, string name, string sprite)
        {
            GameObject go = Child(parent, name, typeof(Image), typeof(Button));
            if (sprite != null) go.GetComponent<Image>().sprite = (Sprite)Blank(typeof(Sprite), sprite);
            return go.GetComponent<Button>();
        }
    }
}
