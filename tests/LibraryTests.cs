/*
 * Tests library calls directly, without the running game: the message handler factory, a whole
 * battle run by BattleController, JsonParser, and SafeAccessor. Components are created with Play's
 * Spawn, or with Wired when Awake must already see a private serialized field. Frames advances the
 * engine one step at a time until an event-driven condition holds. Results are read back through
 * PlayerPrefs, Unity log callbacks, events and the battle data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Summon3D.Core;
using Summon3D.Core.DataModels;
using Summon3D.Map;
using ActionType = Summon3D.Core.ActionType;
using Summon3D.Socket.Handlers;
using Summon3D.UI;
using Summon3D.Utils;
using UnityEngine;
using Xunit;

namespace Summon3D.Tests
{
    /// <summary>Public calls that the running game does not start, called as a caller would.</summary>
    public class LibraryTests : Play
    {
        [Fact]
        public void FactoryHandlersForwardBattleMessagesClearTheQueueAndLogTheRest()
        {
            Spawn<GameSceneManager>();
            Spawn<BattleManager>();
            var socket = Spawn<WebSocketManager>();
            // The queue id is set first so that the matchmaking:left handler visibly clears it at
            // the assertion below.
            socket.CurrentQueueId = "q1";
            var factory = new MessageHandlerFactory();

            foreach (string type in new[] { "battle:start", "battle:update", "battle:end" })
            {
                // Each of the three battle types gets the same battle_end payload, with the type
                // itself as the winner. The stored winner therefore changes on every pass, so a
                // value left over from an earlier pass cannot satisfy the next assertion.
                factory.GetHandler(type).Handle($"{{\"type\":\"battle_end\",\"data\":{{\"winner\":\"{type}\",\"battleState\":\"ended\"}}}}");
                Assert.Equal(type, PlayerPrefs.GetString("BattleResult_Winner"));
            }
            factory.GetHandler("matchmaking:left").Handle("{}");
            Assert.Null(socket.CurrentQueueId);
            // Handlers are keyed by the exact type string. The underscore spelling of a
            // colon-keyed type gets no handler, only null.
            Assert.Null(factory.GetHandler("matchmaking_left"));

            var logs = new List<string>();
            // The listener is attached only after the forwarding checks, so only lines written by
            // the handlers below are counted.
            Application.logMessageReceived += (line, trace, kind) => logs.Add(line);
            string[] logging = { "matchmaking:joined", "matchmaking:found", "match_found", "matchmaking:cancelled", "battle:joined", "battle:left",
                "bp_state", "bp_state_updated", "action_turn", "bp_selection", "bp_action_error", "bp_completed",
                "sorting_started", "sorting_completed", "prepare_completed", "connected", "error" };
            foreach (string type in logging) factory.GetHandler(type).Handle("{}");
            // Seventeen types must give exactly seventeen lines, so a handler that logs twice or
            // not at all fails the count.
            Assert.Equal(logging.Length, logs.Count);
        }

        [Fact]
        public void StartBattlePlaysTurnsUnderTheDataRulesUntilATeamFalls()
        {
            var data = Spawn<BattleDataManager>();
            // Fifteen cells, each with its own parent transform, are set before Awake runs.
            var map = Wired<BattleMapController>("positionConfigs",
                Enumerable.Range(0, 15).Select(i => new PositionConfig { parent = new GameObject("Cell" + i).transform }).ToList());
            var bars = new GameObject("HealthBars");
            // The bar names are column then row digits, five columns by three rows, matching the
            // fifteen cells.
            foreach (string name in new[] { "00", "01", "02", "10", "11", "12", "20", "21", "22", "30", "31", "32", "40", "41", "42" })
                new GameObject(name).transform.SetParent(bars.transform, false);
            Wired<BattleUIController>("healthBarsParent", bars.transform);
            var battle = Spawn<BattleController>();

            bool initialized = false;
            CharacterBattleData waiting = null;
            TeamSide? winner = null;
            battle.OnBattleInitialized += () => initialized = true;
            battle.OnWaitingAction += c => waiting = c;
            battle.OnBattleEnd += side => winner = side;
            // Waits for either a turn or the end of the battle. It clears waiting so the next call
            // needs a fresh event, and returns null once only the winner was set, which ends the
            // loop below.
            CharacterBattleData Next()
            {
                Assert.True(Frames(() => waiting != null || winner != null), "no turn came");
                var c = waiting;
                waiting = null;
                return c;
            }

            // A cell's index is x * 3 + y, so (0,0) is 0, (0,1) is 1, (3,0) is 9 and (3,1) is 10.
            string Cells() => string.Join(",", Enumerable.Range(0, 15).Select(map.GetPositionCharacterId));
            battle.StartBattle("b1", new[] { "L1" }, new[] { "R1", "R2" });
            Assert.Equal("L1", Next().heroID);
            Assert.True(initialized);
            Assert.Equal("L1,,,,,,,,,R1,R2,,,,", Cells());              // each hero on one cell: the right team from column 3
            // Bar "30" is column 3, row 0, the cell where R1 stands.
            Assert.True(bars.transform.Find("30").gameObject.activeSelf);
            foreach (var hero in data.GetAllCharacters()) hero.currentSpeed = 100;      // each acts once a round (10000 / speed, a round is 100)

            // L1 moves from cell 0 to cell 1.
            battle.ExecuteAction(new ActionData { actionType = ActionType.Move, targetX = 0, targetY = 1 });
            Assert.Equal("R1", Next().heroID);
            Assert.Equal((0, 1), (data.GetCharacter("L1").positionX, data.GetCharacter("L1").positionY));
            Assert.Equal(",L1,,,,,,,,R1,R2,,,,", Cells());

            // L1 attacks (3,0); R1 and R2 skip until R1 falls, then R2 steps onto (3,0)
            var acted = new List<string> { "L1", "R1" };
            // R1 skips its first turn; acted already holds L1 and R1.
            battle.ExecuteAction(new ActionData { actionType = ActionType.Skip, skipCount = 1 });
            for (var c = Next(); c != null; c = Next())
            {
                acted.Add(c.heroID);
                // r2Waits holds once R1 is dead and R2 is still at (3,1). While it holds, L1 skips
                // and R2 moves onto (3,0); after that L1's attacks on (3,0) reach R2.
                bool r2Waits = data.GetCharacter("R1").isDead && data.GetCharacter("R2").positionY == 1;
                if (c.heroID == "L1" && !r2Waits) battle.ExecuteAction(new ActionData { actionType = ActionType.Attack, targetX = 3, targetY = 0 });
                else if (c.heroID == "R2" && r2Waits) battle.ExecuteAction(new ActionData { actionType = ActionType.Move, targetX = 3, targetY = 0 });
                else battle.ExecuteAction(new ActionData { actionType = ActionType.Skip, skipCount = 1 });
            }

            // a skip costs the hero its next turn, once: after R1's and R2's skips L1 acts three times, then R1 again
            Assert.Equal(new[] { "L1", "R1", "R2", "L1", "L1", "L1", "R1" }, acted.Take(7));
            // With three heroes each acting once a round, acted.Count / 3 uses integer division:
            // seven turns give 2.
            Assert.True(data.GetCurrentRound() > acted.Count / 3);                       // rounds advance with the turns
            Assert.Equal(TeamSide.Left, winner);
            Assert.True(data.GetCharacter("R2").isDead);                                // the attacks on (3,0) went to the living R2
            Assert.Equal(",L1,,,,,,,,,,,,,", Cells());                 // no dead hero left on the map
        }

        [Fact]
        public void JsonParserReadsGoodJsonAndFallsBackOnBadJson()
        {
            const string message = "{\"type\":\"matchmaking_joined\",\"data\":{\"queueId\":\"q7\",\"status\":\"waiting\",\"estimatedWaitTime\":30}}";
            var fallback = new MatchmakingJoinResponse { queueId = "none" };

            // A serialize-then-parse round trip keeps both the string and the int fields.
            var parsed = JsonParser.Parse<MatchmakingJoinResponse>(JsonParser.Serialize(new MatchmakingJoinResponse { queueId = "q1", estimatedWaitTime = 5 }));
            Assert.Equal(("q1", 5), (parsed.queueId, parsed.estimatedWaitTime));
            // ParseNested reads the object under "data", so it returns q7.
            Assert.Equal("q7", JsonParser.ParseNested<MatchmakingJoinResponse>(message).queueId);
            Assert.Equal(30, JsonParser.ParseWithKey<MatchmakingJoinResponse>(message, "data").estimatedWaitTime);
            // The key picks the object: "queue" gives q9 even though "data" also carries a
            // queueId.
            Assert.Equal("q9", JsonParser.ParseWithKey<MatchmakingJoinResponse>("{\"queue\":{\"queueId\":\"q9\"},\"data\":{\"queueId\":\"q7\"}}", "queue").queueId);
            Assert.Equal("matchmaking_joined", JsonParser.GetString(message, "type"));
            Assert.Equal("waiting", JsonParser.GetNestedString(message, "data", "status"));

            // On text that is not JSON, an array where an object is expected, or truncated JSON,
            // the very fallback instance comes back, as Assert.Same checks.
            Assert.Same(fallback, JsonParser.Parse("not json", fallback));
            Assert.Same(fallback, JsonParser.ParseNested("[1]", fallback));
            Assert.Same(fallback, JsonParser.ParseWithKey("{\"data\":", "data", fallback));
            // Missing keys at either level give null instead of an exception.
            Assert.Null(JsonParser.GetString(message, "missing"));
            Assert.Null(JsonParser.GetNestedString(message, "data", "missing"));
        }

        [Fact]
        public void SafeAccessorReturnsValuesAndDefaultsInsteadOfThrowing()
        {
            string nothing = null;
            bool ran = false;
            SafeAccessor.Execute(() => { ran = true; });
            // The null dereference is swallowed; the test reaching the next line shows that no
            // exception escaped.
            SafeAccessor.Execute(() => { _ = nothing.Length; });

            Assert.True(ran);
            Assert.Equal(3, SafeAccessor.GetValue(() => "abc".Length));
            Assert.Equal(-1, SafeAccessor.GetValue(() => nothing.Length, -1));
            Assert.Equal(-1, SafeAccessor.Execute<int>(() => throw new InvalidOperationException(), -1));
            Assert.Equal(3, SafeAccessor.SafeProperty("abc", s => s.Length, -1));
            Assert.Equal(-1, SafeAccessor.SafeProperty(nothing, s => s.Length, -1));
            // Null collections come back as empty ones and a null string as "", so callers can
            // enumerate them without null checks.
            Assert.Empty(SafeAccessor.SafeArray<int>(null));
            Assert.Empty(SafeAccessor.SafeList<int>(null));
            Assert.Empty(SafeAccessor.SafeDictionary<string, int>(null));
            Assert.Equal("", SafeAccessor.SafeString(null));
        }

        /// <summary>A component whose serialized field is set before it wakes, as the scene file sets it.</summary>
        private static T Wired<T>(string field, object value) where T : Component
        {
            // The object is inactive when the component is added, so Awake waits until
            // SetActive(true), after the private field is set. A misspelled field name makes
            // GetField return null and SetValue then throw.
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            var component = go.AddComponent<T>();
            typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);
            go.SetActive(true);
            return component;
        }

        /// <summary>Steps the frame loop, a twentieth of a second a frame, until the condition holds (at most a simulated minute).</summary>
        private static bool Frames(Func<bool> condition)
        {
            // 1200 steps of 0.05 s make 60 s. The condition is tested once more after the loop, so
            // the result reflects the last step.
            for (int i = 0; i < 1200 && !condition(); i++) Engine.Step(0.05f);
            return condition();
        }
    }
}
