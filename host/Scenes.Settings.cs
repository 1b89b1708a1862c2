// The host's "MainMenu" scene, its settings part: settings panel, health check and avatars.
namespace Summon3D.Host
{
    public static partial class Scenes
    {
        private static void Settings()
        {
            Add<UI.SettingsPanelController>();
            Add<Network.HealthCheck>();
            Add<Core.CharacterAvatarManager>();
        }
    }
}
