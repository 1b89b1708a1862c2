/*
 * Drives lobby flows end to end through the game's UI against the in-process game server: joining
 * and leaving the queue, ban/pick, and hero sorting up to the battle scene. MyTurns lists the
 * player's six steps of the twelve, each with the phase text that marks it as the player's turn;
 * the opponent plays the other steps. Each test acts through Play's Do and waits with Until on UI
 * text, events or log lines, so nothing depends on fixed delays except the short pauses inside the
 * helpers.
 */
using System.Linq;
using Summon3D.API;
using Summon3D.Battle;
using Summon3D.Core.DataModels;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Summon3D.Tests
{
    /// <summary>Matchmaking, ban/pick and sorting from the lobby, against the server stand-in (the opponent bans and picks the first available hero).</summary>
    public class LobbyTests : Play
    {
        // My steps of the twelve (ban order and pick order: left, right, right, left, left, right); the stand-in takes the others.
        private static readonly (string hero, string phase)[] MyTurns =
        {
            ("Knight", "步骤 1: left队 BAN"), ("Assassin", "步骤 4: left队 BAN"), ("Lancer", "步骤 5: left队 BAN"),
            ("Ranger", "步骤 7: left队 PICK"), ("Sorcerer", "步骤 10: left队 PICK"), ("Ninja", "步骤 11: left队 PICK"),
        };

        [Fact]
        public void MatchmakingFindsAMatchAndStartsBanPick()
        {
            StartGame();
            MatchFoundData found = null;
            // The handler is attached before logging in so that match_found cannot arrive unseen.
            WebSocketManager.Instance.OnMatchFound += data => found = data;
            LogIn();
            Do("click MatchmakingPanel/joinQueueButton");
            Until(() => Text("MatchmakingPanel/queueInfoText")?.EndsWith("状态: waiting") == true, "queue info");
            Assert.StartsWith("队列ID: queue_", Text("MatchmakingPanel/queueInfoText"));
            Assert.Equal("预计等待: 1秒", Text("MatchmakingPanel/estimatedTimeText"));

            Until(() => found != null, "match_found");
            Assert.Equal("StandInBot", found.opponent.username);
            Assert.Equal(found.battleId, BPManager.Instance.CurrentBattleId);
            // The ban/pick pool holds sixteen heroes.
            Assert.Equal(16, BPManager.Instance.GetAllCharacters().Length);
            Until(() => Text(Phase) == "步骤 1: left队 BAN (你的回合)", "the server's answer to join_battle");
        }

        [Fact]
        public void BanPickFillsBothTeamsSlotsAndEndsInSorting()
        {
            StartGame();
            Match();
            // Only the Knight ban is taken here. Steps 2 and 3 belong to the opponent, whose bans
            // land on Archer and Mage, as the slot checks below show.
            TakeTurns(MyTurns[..1]);
            Until(() => Text(Phase) == MyTurns[1].phase + " (你的回合)", "the opponent's two bans");
            Assert.Equal("Knight", Portrait("BPUIManager/bpPanel/leftBanSlot1"));
            Assert.Equal("Archer", Portrait("BPUIManager/bpPanel/rightBanSlot1"));
            Assert.Equal("Mage", Portrait("BPUIManager/bpPanel/rightBanSlot2"));
            // Banned heroes' buttons are disabled while an untouched hero such as Monk stays
            // clickable.
            Assert.False(GameObject.Find("BPUIManager/bpPanel/Knight").GetComponent<Button>().interactable);
            Assert.False(GameObject.Find("BPUIManager/bpPanel/Mage").GetComponent<Button>().interactable);
            Assert.True(GameObject.Find("BPUIManager/bpPanel/Monk").GetComponent<Button>().interactable);

            // The five remaining turns run through the last pick.
            TakeTurns(MyTurns[1..]);
            Until(() => GameObject.Find("SortingUIManager/sortingPanel") != null, "the sorting panel");
            Assert.Null(GameObject.Find("BPUIManager/bpPanel"));
            // The sorting buttons show the three picks in the order they were picked.
            Assert.Equal(new[] { "Ranger", "Sorcerer", "Ninja" }, Enumerable.Range(1, 3).Select(i => Portrait("SortingUIManager/sortingPanel/characterButton" + i)));
        }

        [Fact]
        public void SortingOrdersMyHeroesThenLoadsTheBattleAndSaysReady()
        {
            StartGame();
            bool ready = false;
            // Readiness is seen through the log line carrying the ready_for_battle JSON. The
            // callback is detached at the end of the test.
            Application.LogCallback sent = (text, stack, type) => ready |= text.Contains("\"type\":\"ready_for_battle\"");
            Application.logMessageReceived += sent;
            Match();
            TakeTurns(MyTurns);
            Until(() => GameObject.Find("SortingUIManager/sortingPanel") != null, "the sorting panel");

            const string panel = "SortingUIManager/sortingPanel/";
            // Clicking the same hero twice is refused with a status message rather than filling a
            // second slot.
            Do($"click {panel}characterButton3", $"click {panel}characterButton3");
            Assert.Equal("该角色已经在排序中", Text(panel + "statusText"));
            // Only two of the three slots are filled (Ninja, then Ranger), so confirm is refused.
            Do($"click {panel}characterButton1", $"click {panel}confirmButton");
            Assert.Equal("请完成3个角色的排序", Text(panel + "statusText"));
            Do($"click {panel}clearButton");
            Assert.Null(Portrait(panel + "sortingSlot1"));

            // Slots fill in click order: button 3 (Ninja), button 1 (Ranger), button 2 (Sorcerer).
            Do($"click {panel}characterButton3", $"click {panel}characterButton1", $"click {panel}characterButton2");
            Assert.Equal(new[] { "Ninja", "Ranger", "Sorcerer" }, Enumerable.Range(1, 3).Select(i => Portrait(panel + "sortingSlot" + i)));
            Do($"click {panel}confirmButton");
            Until(() => SceneManager.GetActiveScene().name == "BattleScene", "the battle scene");
            Until(() => ready, "ready_for_battle");
            Application.logMessageReceived -= sent;
        }

        [Fact]
        public void MatchmakingAsksForLoginAndLeavingTheQueueCancelsTheMatch()
        {
            StartGame();
            bool left = false;
            WebSocketManager.Instance.OnMatchmakingLeft += () => left = true;
            // Joining before logging in is refused on the client with a status message.
            Do("click MatchmakingPanel/joinQueueButton");
            Assert.Equal("请先登录", Text("MatchmakingPanel/statusText"));

            LogIn();
            Do("click MatchmakingPanel/joinQueueButton");
            // The leave button appearing marks that the player is now in the queue.
            Until(() => GameObject.Find("MatchmakingPanel/leaveQueueButton") != null, "the queue");
            Do("click MatchmakingPanel/leaveQueueButton");
            Until(() => left, "matchmaking_left");
            Assert.Equal("已离开匹配队列", Text("MatchmakingPanel/statusText"));
            Assert.NotNull(GameObject.Find("MatchmakingPanel/joinQueueButton"));
            // The extra 1.5 s shows that no late match starts ban/pick after leaving the queue.
            Engine.RunFor(1.5f);
            Assert.False(BPManager.Instance.IsInBPPhase);
        }

        [Fact]
        public void BanPickRefusesAHeroOutOfTurnAndReportsTheServersRefusal()
        {
            StartGame();
            string refusal = null;
            BPManager.Instance.OnBPActionError += error => refusal = error;
            // Before any match, a hero click is refused locally as not the player's turn.
            Do("click BPUIManager/bpPanel/Knight");
            Assert.Equal("当前不是你的回合", Text("BPUIManager/bpPanel/statusText"));

            Match();
            // Confirm with no hero chosen reaches the server, whose refusal names "none". The step
            // stays at 1.
            Do("click BPUIManager/bpPanel/confirmButton");
            Until(() => refusal != null, "bp_action_error");
            Assert.Equal("Character not available: none", refusal);
            Assert.Equal(1, BPManager.Instance.CurrentStep);
        }

        /// <summary>
        /// Gives null when the object, its Image or its sprite is missing.
        /// </summary>
        private static string Portrait(string path) => GameObject.Find(path)?.GetComponent<Image>()?.sprite?.name;
    }
}
