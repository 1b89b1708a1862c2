using Summon3D.Battle;
using Summon3D.Socket.Handlers;
using Xunit;

namespace Summon3D.Tests
{
    public class BanPickTests : Play
    {
        [Fact]
        public void BpSelectionMovesTheHeroFromAvailableToThePickingTeam()
        {
            var manager = Spawn<WebSocketManager>();
            var bp = Spawn<BPManager>();
            var handler = new BPMessageHandler(manager);
            handler.HandleMessage("{\"type\":\"bp_state\",\"data\":{\"availableCharacters\":[\"1\",\"2\",\"3\"],\"currentStep\":7}}");

            Assert.True(handler.HandleMessage("{\"type\":\"bp_selection\",\"data\":{\"battleId\":\"b1\",\"team\":\"left\",\"action\":\"pick\",\"characterId\":\"2\"}}"));

            Assert.Equal(new[] { "2" }, bp.GetPickedCharacters().left);
            Assert.Empty(bp.GetPickedCharacters().right);
            Assert.Equal(new[] { "1", "3" }, bp.GetAvailableCharacters());
            Assert.Equal(new[] { "1", "2", "3" }, bp.GetAllCharacters());
        }
    }
}
