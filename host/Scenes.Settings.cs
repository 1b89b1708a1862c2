// The host's "MainMenu" scene, its settings part: settings panel, health check and avatars.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Summon3D.Host
{
    public static partial class Scenes
    {
        private static void Settings()
        {
            // The settings button, beside the panel, opens the panel, which holds the controls.
            var settings = Add<UI.SettingsPanelController>();
            Set(settings, "settingsButton", Child(settings.transform, "settingsButton", typeof(Button)).GetComponent<Button>());
            Transform panel = Panel(settings, "settingsPanel");
            Fill(settings, panel);
            // The scene's reset button calls ResetToDefault (a persistent listener in the scene file).
            Child(panel, "resetButton", typeof(Button)).GetComponent<Button>().onClick.AddListener(settings.ResetToDefault);

            Add<Network.HealthCheck>();

            var avatars = Add<Core.CharacterAvatarManager>();
            Set(avatars, "characterAvatars", Heroes.Select((hero, i) => new Core.CharacterAvatarData
                { heroID = (i + 1).ToString(), avatarSprite = (Sprite)Blank(typeof(Sprite), hero) }).ToList());
        }
    }
}
