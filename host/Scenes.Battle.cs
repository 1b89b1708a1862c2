// The host's "BattleScene" and "ResultScene".
namespace Summon3D.Host
{
    public static partial class Scenes
    {
        private static void BattleScene()
        {
            Add<Core.BattleManager>();
        }

        private static void ResultScene()
        {
            Add<UI.BattleResultController>();
        }
    }
}
