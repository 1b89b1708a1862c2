// The host's "MainMenu" scene, its settings part: settings panel, health check and avatars.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Summon3D.Host
{
    public static partial class Scenes
    {
        private static void Settings()
        {
            // The settings button (placeholder beside the panel) opens the panel, which holds the controls.
            var settings = Add<UI.SettingsPanelController>();
            Transform panel = Child(settings.transform, "settingsPanel").transform;
            Set(settings, "settingsPanel", panel.gameObject);
            Set(settings, "fullscreenToggle", Child(panel, "fullscreenToggle", typeof(Toggle)).GetComponent<Toggle>());
            Set(settings, "resolutionDropdown", Child(panel, "resolutionDropdown", typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>());
            Set(settings, "autoFitButton", Child(panel, "autoFitButton", typeof(Button)).GetComponent<Button>());
            Set(settings, "cloudServerToggle", Child(panel, "cloudServerToggle", typeof(Toggle)).GetComponent<Toggle>());
            // The scene's reset button calls ResetToDefault (a persistent listener in the scene file).
            Child(panel, "resetButton", typeof(Button)).GetComponent<Button>().onClick.AddListener(settings.ResetToDefault);

            Add<Network.HealthCheck>();

            var avatars = Add<Core.CharacterAvatarManager>();
            Set(avatars, "characterAvatars", Heroes.Select((hero, i) => new Core.CharacterAvatarData
                { heroID = (i + 1).ToString(), avatarSprite = (Sprite)Blank(typeof(Sprite), hero) }).ToList());
        }
    }
}
