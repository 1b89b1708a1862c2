/*
 * Tests the ban/pick state held by BPManager. One test feeds JSON messages through
 * BPMessageHandler and checks the available, picked, banned and full hero lists, including their
 * reset when a new match begins. The other plays from the lobby and reopens the main menu during
 * ban/pick, checking that the ban slots still show the opponent's later choice.
 */
using Summon3D.Battle;
using Summon3D.Core;
using Summon3D.Core.DataModels;
using Summon3D.Socket.Handlers;
using UnityEngine;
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
            // bp_state seeds the three available heroes. Only the return value of the later
            // bp_selection is asserted.
            handler.HandleMessage("{\"type\":\"bp_state\",\"data\":{\"availableCharacters\":[\"1\",\"2\",\"3\"],\"currentStep\":7}}");

            // A left pick of "2" removes it from the available list and adds it to left's picks.
            // Right stays empty, and the list of all heroes stays whole.
            Assert.True(handler.HandleMessage("{\"type\":\"bp_selection\",\"data\":{\"battleId\":\"b1\",\"team\":\"left\",\"action\":\"pick\",\"characterId\":\"2\"}}"));

            Assert.Equal(new[] { "2" }, bp.GetPickedCharacters().left);
            Assert.Empty(bp.GetPickedCharacters().right);
            Assert.Equal(new[] { "1", "3" }, bp.GetAvailableCharacters());
            Assert.Equal(new[] { "1", "2", "3" }, bp.GetAllCharacters());

            // that ban/pick ends; the next match starts without the old one's heroes, bans and picks
            bp.StartBPPhase("b1", "left");
            // HandleBPCompleted for b1 followed by StartBPPhase for b2 must empty every list,
            // including the bans that the completion set.
            bp.HandleBPCompleted(new BPCompletedData { battleId = "b1", bannedCharacters = new[] { "1" } });
            bp.StartBPPhase("b2", "left");
            Assert.Empty(bp.GetAllCharacters());
            Assert.Empty(bp.GetBannedCharacters());
            Assert.Empty(bp.GetPickedCharacters().left);
        }

        [Fact]
        public void TheBanPickScreenOpenedMidwayShowsTheOpponentsChoiceOnItsHero()
        {
            StartGame();
            Match();
            TakeTurns(new[] { ("Lancer", "步骤 1: left队 BAN") });
            // The phase text reaches step 4 only after the opponent's two bans, so waiting on it
            // waits for them.
            Until(() => Text(Phase) == "步骤 4: left队 BAN (你的回合)", "the stand-in's bans of Knight and Archer");

            GameSceneManager.Instance.LoadMainMenu();                    // the lobby screen opens again during ban/pick
            Engine.RunFor(0.2f);
            // The bans go straight through BPManager while the lobby screen shows, with short runs
            // between them so each is sent in turn.
            BPManager.Instance.ExecuteBPAction("ban", "6");
            Engine.RunFor(0.2f);
            BPManager.Instance.ExecuteBPAction("ban", "7");
            Until(() => Text(Phase) == "步骤 7: left队 PICK (你的回合)", "the stand-in's third ban (Mage)");
            // The first right ban slot must carry the sprite of the opponent's latest ban, so the
            // ban/pick screen kept updating after the lobby reopened.
            Assert.Equal("Mage", GameObject.Find("BPUIManager/bpPanel/rightBanSlot1").GetComponent<UnityEngine.UI.Image>().sprite.name);
        }
    }
}
