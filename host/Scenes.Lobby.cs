// The host's "MainMenu" scene, its lobby part: matchmaking, ban/pick and sorting.
namespace Summon3D.Host
{
    public static partial class Scenes
    {
        private static void Lobby()
        {
            Add<API.MatchmakingAPI>();
            Add<UI.MatchmakingPanel>();
            Add<Battle.BPManager>();
            Add<UI.BPUIManager>();
            Add<UI.SortingUIManager>();
            Add<Managers.BattleReadyManager>();
        }
    }
}
