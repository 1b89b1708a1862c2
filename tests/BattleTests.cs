/*
 * Tests battles at two levels. EnterBattle plays a full match from the lobby through ban/pick and
 * hero order onto the map, and ABattleIsPlayedToItsEnd then clicks through it to victory. The
 * FedBattle tests build only the battle scene and push server JSON into BattleMessageHandler, then
 * read cell levels, health bars, panels, the action bar and the result. Cells are named by two
 * digits, x then y, and position ids are x*3+y on a map three cells tall, so cell "31" is id 10.
 * Small helpers turn sprites, bar widths and action bar text into plain values for the assertions.
 */
using System.Linq;
using Summon3D.API;
using Summon3D.Battle;
using Summon3D.Core;
using Summon3D.Host;
using Summon3D.Map;
using Summon3D.Socket.Handlers;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Summon3D.Tests
{
    public class BattleTests : Play
    {
        /// <summary>From the lobby: bans Lancer, Guardian, Ranger, picks Assassin (4), Ninja (11), Hunter (13) and orders them
        /// Hunter, Assassin, Ninja; the stand-in gets Cleric (8) at 31, Berserker (9) at 40, Sorcerer (10) at 42. Returns once the map is set.</summary>
        private static void EnterBattle(string name)
        {
            // Each pair gives the hero to ban or pick and the phase text that marks my turn for
            // it.
            StartGame();
            Match(name);
            TakeTurns(new[] { ("Lancer", "步骤 1: left队 BAN"), ("Guardian", "步骤 4: left队 BAN"), ("Ranger", "步骤 5: left队 BAN"),
                ("Assassin", "步骤 7: left队 PICK"), ("Ninja", "步骤 10: left队 PICK"), ("Hunter", "步骤 11: left队 PICK") });
            Until(() => GameObject.Find("SortingUIManager/sortingPanel") != null, "the sorting panel");
            Do("click SortingUIManager/sortingPanel/characterButton3", "click SortingUIManager/sortingPanel/characterButton1",
               "click SortingUIManager/sortingPanel/characterButton2", "click SortingUIManager/sortingPanel/confirmButton");
            // The controller is checked first because it is null until the battle scene loads. "8"
            // on cell 31 shows that battle_state has placed the opponent's heroes.
            Until(() => BattleMapController.Instance != null && Hero("31") == "8", "battle_state");
        }

        /// <summary>The hero shown on a map cell ("xy"), or null.</summary>
        private static string Hero(string cell)
        {
            // Finds the cell's Character child. A disabled renderer means the cell is empty and
            // gives null; otherwise the result is the sprite name, which the map sets to the hero
            // id, e.g. "8" on 31.
            var art = BattleMapController.Instance.transform.Find(cell + "/Character").GetComponent<SpriteRenderer>();
            return art.enabled ? art.sprite?.name : null;
        }

        /// <summary>The width of a cell's health bar, or -1 when it is hidden.</summary>
        private static float Bar(string cell)
        {
            // Returns the inner Health bar's width. A full bar is 350 and the width scales with
            // health, e.g. 51 of 85 gives 350 * 51 / 85 = 210.
            Transform bar = UI.BattleUIController.Instance.transform.Find("HealthBars/" + cell);
            return bar.gameObject.activeSelf ? ((RectTransform)bar.Find("Health/Health")).sizeDelta.x : -1;
        }

        /// <summary>
        /// GameObject.Find skips inactive objects, so a panel that is switched off counts as not
        /// shown.
        /// </summary>
        private static bool Shown(string path) => GameObject.Find(path) != null;

        /// <summary>The action bar, top down: each hero with the action value it has still to go.</summary>
        private static string ActionBar() => string.Join(", ",
            GameObject.Find("ActionBarController/Panel").GetComponentsInChildren<UI.ActionBarItem>().Select(i => i.heroID + " " + i.actionValueText.text));

        /// <summary>Clicks a map cell twice, then waits for my next turn, the next choice of hero or the result.</summary>
        private static void Twice(string cell)
        {
            // The first click chooses the cell and the second confirms it. The wait ends on any of
            // three states, so a row of Twice calls can cross the opponent's turns with no extra
            // waits.
            Do($"click BattleMapController/{cell}/Choose/Button", $"click BattleMapController/{cell}/Choose/Button");
            Until(() => SceneManager.GetActiveScene().name == "ResultScene" || BattleMapController.Instance.IsActionSelecting() || BattleMapController.Instance.IsSelecting(), "my next turn");
        }

        [Fact]
        public void ABattleIsPlayedToItsEnd()
        {
            EnterBattle("fighter");
            var map = BattleMapController.Instance;
            var sent = new System.Collections.Generic.List<string>();
            // Keeps only the lines logged for sent WebSocket messages, so the
            // enemy_action_completed report can be found later.
            Application.logMessageReceived += (line, _, _) => { if (line.StartsWith("[WebSocket] 发送消息: ")) sent.Add(line); };

            // Both teams on their cells with full bars; the battle opens with the choice between my two fastest heroes.
            Assert.Equal(new[] { "4", null, "11", null, "13", null, null, null, null, null, "8", null, "9", null, "10" },
                map.GetAllPositions().Select(p => Hero($"{p.positionId / 3}{p.positionId % 3}")).ToArray());
            // Cells 31 and 00 hold the Cleric and the Assassin, and both bars must reach the full
            // width of 350.
            Until(() => Bar("31") == 350f && Bar("00") == 350f, "full health bars");
            Until(() => map.IsSelecting(), "the choice of hero");
            Assert.True(Shown("TurnStatusPanelController/selectActionCharacterPanel"));

            // Choosing 00 gives the turn to the Assassin, which swaps the hero-choice panel for
            // the player-turn panel.
            Twice("00");                                           // the Assassin acts first
            Assert.False(Shown("TurnStatusPanelController/selectActionCharacterPanel"));
            Assert.True(Shown("TurnStatusPanelController/playerTurnPanel"));
            Assert.Equal("4", BattleManager.Instance.GetCurrentActiveCharacter().heroID);
            // After 0.4 s the cell levels mark the turn: Upper for the acting hero, Middle for
            // reachable cells, Lower for the rest.
            Engine.RunFor(0.4f);
            Assert.Equal(PositionLevel.Upper, map.GetPosition(0).currentLevel);
            Assert.Equal(PositionLevel.Middle, map.GetPosition(6).currentLevel);     // (2,0): two cells ahead
            Assert.Equal(PositionLevel.Lower, map.GetPosition(4).currentLevel);      // (1,1): the Hunter stands there

            Twice("20");                                           // Assassin moves
            Assert.Equal("4", Hero("20"));
            Assert.Null(Hero("00"));
            // The bar reads top down as hero id and remaining action value. The Ninja at 0.0 goes
            // next, and the Assassin, having just acted, is last at 76.9.
            Until(() => ActionBar() == "11 0.0, 13 14.0, 9 14.0, 8 23.1, 10 34.2, 4 76.9", "the server's turn order after the Assassin's turn");
            Twice("22");                                           // Ninja moves
            // Clicking the acting hero's own cell twice skips the turn. The opponent's turns that
            // follow kill the Ninja, so cell 22 is empty and its bar hidden.
            Twice("11");                                           // Hunter skips; Cleric and Sorcerer kill the Ninja
            Assert.Null(Hero("22"));
            Assert.Equal(-1, Bar("22"));
            Engine.RunFor(1.1f);                                   // the enemies' attacks have played: the server hears of each
            // The match needs the battle id's prefix and the Cleric's id, so the client has told
            // the server of that enemy action after it played.
            Assert.Contains(sent, line => line.Contains("{\"type\":\"enemy_action_completed\",\"data\":{\"battleId\":\"battle_") && line.Contains("\"characterId\":\"8\",\"team\":\"left\""));

            Twice("31");                                           // Assassin attacks the Cleric: 44 - 10
            var damage = map.transform.Find("31/Character").GetComponentInChildren<TextMeshPro>();
            // The damage number is a TextMeshPro child of the Cleric's Character: 44 attack less
            // 10 defence gives 34. That leaves 85 - 34 = 51 health, so the bar narrows to 350 * 51
            // / 85 = 210.
            Assert.Equal("34", damage.text);
            Until(() => System.Math.Abs(Bar("31") - 350f * 51 / 85) < 0.01f, "the Cleric's bar lowered");
            // Each cell is one choice, move or attack on the coming turns, with the opponent
            // acting between them. Afterwards the Cleric and the Berserker are gone.
            foreach (string cell in new[] { "31", "31", "10", "30", "40", "40", "40", "20", "30", "42" }) Twice(cell);
            Assert.Null(Hero("31"));
            Assert.Null(Hero("40"));
            Assert.Equal("13", Hero("30"));                        // the Hunter stands where the Berserker killed my Assassin, after its attack
            Twice("42");                                           // the Sorcerer falls: the stand-in has no hero left

            // Victory loads ResultScene, and the winner is saved as left, the team this client
            // plays.
            Until(() => SceneManager.GetActiveScene().name == "ResultScene" && Text("BattleResultController/resultTitleText") == "Victory", "the result");
            Assert.Equal("left", PlayerPrefs.GetString("BattleResult_Winner"));
        }

        [Fact]
        public void ClickingAHeroShowsItsPanelAndClickingAgainHidesIt()
        {
            EnterBattle("viewer");
            // Clicks are only taken once the map is waiting for the choice of hero.
            Until(() => BattleMapController.Instance.IsSelecting(), "the choice of hero");

            Do("click BattleMapController/31/Choose/Button");      // the Cleric, on the right half: the left panel
            Until(() => Text("CharacterPanelPositionController/LeftPanel/characterNameText") == "Cleric", "the Cleric's panel");
            string panel = "CharacterPanelPositionController/LeftPanel/";
            // The panel fields in order: current and max health, attack, max speed, skill name,
            // skill type and effects text.
            Assert.Equal(new[] { "85", "/ 85", "34", "/ 100", "Holy Light", "ranged", "无效果" },
                new[] { "healthText", "healthMaxText", "attackText", "speedMaxText", "skillNameText", "skillTypeText", "effectsText" }.Select(t => Text(panel + t)));
            // Maps each enabled mini-map image's name to its sprite name, so a cell's marker can
            // be looked up and no circle marker may appear.
            var cells = GameObject.Find(panel + "Map").GetComponentsInChildren<UnityEngine.UI.Image>().Where(i => i.enabled).ToDictionary(i => i.name, i => i.sprite.name);
            Assert.Equal("triangleMarkerSprite", cells["21"]);    // the mini-map is centred on 22: (3,0), a move and attack cell
            Assert.DoesNotContain("circleMarkerSprite", cells.Values);
            // An anchored position of zero means the slide-in has finished. A second click slides
            // the panel to x = -500 and clears its name.
            Until(() => ((RectTransform)GameObject.Find(panel.TrimEnd('/')).transform).anchoredPosition == Vector2.zero, "the panel slid in");

            Do("click BattleMapController/31/Choose/Button");
            Until(() => ((RectTransform)GameObject.Find(panel.TrimEnd('/')).transform).anchoredPosition == new Vector2(-500, 0)
                && Text(panel + "characterNameText") == "", "the panel hidden");

            Do("click BattleMapController/11/Choose/Button");      // my Hunter, on the left half: the right panel
            Until(() => Text("CharacterPanelPositionController/RightPanel/characterNameText") == "Hunter", "the Hunter's panel");
            // The panel's own hide button clears it the same way a second click on the hero does.
            Do("click CharacterPanelPositionController/RightPanel/hidePanelButton");
            Until(() => Text("CharacterPanelPositionController/RightPanel/characterNameText") == "", "the panel hidden by its button");
        }

        /// <summary>The battle scene alone, fed the server's messages the way the client receives them.</summary>
        private static BattleMessageHandler FedBattle()
        {
            // Builds BattleScene directly and runs a tenth of a second so its singletons exist
            // before the handler is made on a new WebSocketManager.
            Scenes.Build("BattleScene");
            Engine.RunFor(0.1f);
            return new BattleMessageHandler(Spawn<WebSocketManager>());
        }

        /// <summary>
        /// Writes one hero as the server sends it: 80 health, 40 attack, 8 defence, speed 100, four
        /// one-cell orthogonal moves and the given attack offsets. The offsets count from the
        /// hero's own cell.
        /// </summary>
        private static string HeroJson(string id, string team, int x, int y, string attackRange) =>
            $"{{\"heroID\":\"{id}\",\"displayName\":\"H{id}\",\"team\":\"{team}\",\"position\":{{\"x\":{x},\"y\":{y}}}," +
            "\"currentStats\":{\"speed\":100,\"health\":80,\"attack\":40,\"defense\":8},\"baseStats\":{\"_maxSpeed\":100,\"_maxHealth\":80}," +
            $"\"isDead\":false,\"moveRange\":[{{\"offsetX\":1,\"offsetY\":0}},{{\"offsetX\":-1,\"offsetY\":0}},{{\"offsetX\":0,\"offsetY\":1}},{{\"offsetX\":0,\"offsetY\":-1}}],\"attackRange\":[{attackRange}]}}";

        [Fact]
        public void MyTurnOffersFreeCellsAndEnemiesAndTheEnemyTurnShowsItsRange()
        {
            var handler = FedBattle();
            string near = "{\"offsetX\":1,\"offsetY\":0},{\"offsetX\":0,\"offsetY\":-1}";
            // Places me at (1,1), the ally at (1,0), the foe at (2,1) and the far enemy at (4,2),
            // which reaches only two cells to its left.
            string me = HeroJson("1", "left", 1, 1, near), ally = HeroJson("6", "left", 1, 0, near);
            string foe = HeroJson("3", "right", 2, 1, near), far = HeroJson("9", "right", 4, 2, "{\"offsetX\":-2,\"offsetY\":0}");
            handler.HandleMessage($"{{\"type\":\"battle_state\",\"data\":{{\"battleId\":\"b1\",\"state\":{{\"battleState\":\"in_progress\",\"teams\":{{\"left\":[{me},{ally}],\"right\":[{foe},{far}]}}}}}}}}");
            handler.HandleMessage($"{{\"type\":\"turn_start\",\"data\":{{\"battleId\":\"b1\",\"character\":{me},\"turnCount\":1}}}}");
            Engine.RunFor(0.4f);
            var map = BattleMapController.Instance;
            // Turns (x, y) into position id x*3+y, so (1,1) is 4.
            PositionLevel Level(int x, int y) => map.GetPosition(x * 3 + y).currentLevel;
            Assert.Equal(PositionLevel.Upper, Level(1, 1));
            Assert.Equal(new[] { PositionLevel.Middle, PositionLevel.Middle, PositionLevel.Middle },
                new[] { Level(0, 1), Level(1, 2), Level(2, 1) });           // two free cells to move to, the foe to attack
            Assert.Equal(PositionLevel.Lower, Level(1, 0));                 // the ally: neither a move nor a target

            // On the far enemy's turn, (5,2) and (4,3) lie off the five-by-three map, so its moves
            // are (3,2) and (4,1). Its (-2,0) reach lands on (2,2), and (2,1) holds a hero of its
            // own team.
            handler.HandleMessage($"{{\"type\":\"turn_start\",\"data\":{{\"battleId\":\"b1\",\"character\":{far},\"turnCount\":2}}}}");
            Engine.RunFor(0.4f);
            Assert.Equal(new[] { PositionLevel.Upper, PositionLevel.Middle, PositionLevel.Middle, PositionLevel.Middle, PositionLevel.Lower },
                new[] { Level(4, 2), Level(3, 2), Level(4, 1), Level(2, 2), Level(2, 1) });   // its cell, moves, reach; not the foe
            Assert.True(Shown("TurnStatusPanelController/enemyTurnPanel"));

            // my own cell clicked once (ready to skip), then the choice is cancelled: my next turn starts afresh
            handler.HandleMessage($"{{\"type\":\"turn_start\",\"data\":{{\"battleId\":\"b1\",\"character\":{me},\"turnCount\":3}}}}");
            // One click on the acting hero's own cell enters cancel mode. Cancelling must clear
            // it, so on turn 4 the same single click opens action selection instead.
            Do("click BattleMapController/11/Choose/Button");
            Assert.True(map.IsCancelMode());
            UI.BattleUIManager.Instance.CancelActionSelection();
            handler.HandleMessage($"{{\"type\":\"turn_start\",\"data\":{{\"battleId\":\"b1\",\"character\":{me},\"turnCount\":4}}}}");
            Do("click BattleMapController/11/Choose/Button");
            Assert.True(map.IsActionSelecting());

            // A null in a team list leaves that seat empty. Left heroes fill ids from 0 and right
            // heroes from 9, which is cell (3,0).
            map.InitializeBattle(new[] { null, "1" }, new[] { "3" });      // an empty seat in a team list
            Assert.Equal(new[] { null, "1", "3" }, new[] { 0, 1, 9 }.Select(map.GetPositionCharacterId));
        }

        [Fact]
        public void RefusedActionsAndTheChoiceOfHeroReachTheBattle()
        {
            var handler = FedBattle();
            // A handled action_error returns true, and its error text appears after the failure
            // prefix.
            Assert.True(handler.HandleMessage("{\"type\":\"action_error\",\"data\":{\"battleId\":\"b1\",\"error\":\"Cell (1,0) is taken\"}}"));
            Assert.Equal("行动失败: Cell (1,0) is taken", Text("BattleUIController/battleInfoText"));
            handler.HandleMessage("{\"type\":\"action_error\",\"data\":\"{\\\"battleId\\\":\\\"b1\\\",\\\"error\\\":\\\"Not your turn\\\"}\"}");
            Assert.Equal("行动失败: Not your turn", Text("BattleUIController/battleInfoText"));    // data sent as a JSON string

            // Two candidates open the hero-choice panel. A failed selection of an unknown id keeps
            // it open and shows the error after the selection prefix; a success closes it.
            handler.HandleMessage("{\"type\":\"select_action_character\",\"data\":{\"battleId\":\"b1\",\"candidates\":[" +
                "{\"heroID\":\"3\",\"team\":\"left\",\"position\":{\"x\":1,\"y\":1}},{\"heroID\":\"5\",\"team\":\"left\",\"position\":{\"x\":0,\"y\":0}}]}}");
            Assert.True(Shown("TurnStatusPanelController/selectActionCharacterPanel"));
            Assert.True(handler.HandleMessage("{\"type\":\"action_character_selected\",\"data\":{\"battleId\":\"b1\",\"characterId\":\"9\",\"success\":false,\"error\":\"9 is not one of the heroes\"}}"));
            Assert.Equal("行动失败: 选择角色失败: 9 is not one of the heroes", Text("BattleUIController/battleInfoText"));
            Assert.True(Shown("TurnStatusPanelController/selectActionCharacterPanel"));
            handler.HandleMessage("{\"type\":\"action_character_selected\",\"data\":{\"battleId\":\"b1\",\"characterId\":\"3\",\"success\":true}}");
            Assert.False(Shown("TurnStatusPanelController/selectActionCharacterPanel"));
        }

        [Fact]
        public void AnAttackIsShownOnceAndTheEndIsJudgedForMyTeam()
        {
            var handler = FedBattle();
            // Starting a ban/pick as right tells the battle which team is mine, so a right win
            // later counts as my victory.
            Spawn<BPManager>().StartBPPhase("b1", "right");                // I play the right team
            string near = "{\"offsetX\":-1,\"offsetY\":0}";
            handler.HandleMessage($"{{\"type\":\"battle_state\",\"data\":{{\"battleId\":\"b1\",\"state\":{{\"battleState\":\"in_progress\",\"teams\":{{\"left\":[{HeroJson("1", "left", 2, 1, near)}],\"right\":[{HeroJson("3", "right", 3, 1, near)}]}}}}}}}}");
            Engine.RunFor(0.1f);
            int completed = 0;
            // Counts finished attack animations to prove that attack_info plays once.
            UI.BattleUIManager.Instance.OnAttackAnimationComplete += _ => completed++;

            // Hero 3 at (3,1) hits hero 1 on cell 21 for 30, leaving 50 of 80.
            handler.HandleMessage("{\"type\":\"attack_info\",\"data\":{\"attackId\":\"a1\",\"battleId\":\"b1\",\"sourceId\":\"3\",\"targetId\":\"1\",\"damage\":30,\"targetRemainingHealth\":50,\"targetMaxHealth\":80}}");
            var target = BattleMapController.Instance.transform.Find("21/Character");
            Engine.RunFor(0.5f);
            Assert.Empty(target.GetComponentsInChildren<TextMeshPro>());      // the damage shows once the hit has played
            Until(() => completed > 0, "the attack played");
            Assert.Single(target.GetComponentsInChildren<TextMeshPro>());
            // More frames must not fire a second completion.
            Engine.RunFor(0.2f);
            Assert.Equal(1, completed);

            // The winner matches my team, so the battle's own result panel shows the win title.
            handler.HandleMessage("{\"type\":\"battle_end\",\"data\":{\"battleId\":\"b1\",\"winner\":\"right\",\"battleState\":\"ended\"}}");
            Assert.Equal("胜利!", Text("BattleUIController/battleResultPanel/resultTitleText"));
        }

        [Fact]
        public void AnotherHerosLateDetailsAreNotShownForTheHeroIClicked()
        {
            var handler = FedBattle();
            string near = "{\"offsetX\":1,\"offsetY\":0}";
            string first = HeroJson("1", "left", 1, 1, near), second = HeroJson("3", "right", 3, 1, near);
            handler.HandleMessage($"{{\"type\":\"battle_state\",\"data\":{{\"battleId\":\"b1\",\"state\":{{\"battleState\":\"in_progress\",\"teams\":{{\"left\":[{first}],\"right\":[{second}]}}}}}}}}");
            Engine.RunFor(0.1f);
            // Builds a character_markers message with empty marker lists for a hero at (x,1) on a
            // five-by-three map.
            string Markers(string id, int x) => $"{{\"type\":\"character_markers\",\"data\":{{\"battleId\":\"b1\",\"characterId\":\"{id}\",\"characterPosition\":{{\"x\":{x},\"y\":1}},\"mapWidth\":5,\"mapHeight\":3,\"team\":\"left\",\"markers\":{{\"square\":[],\"triangle\":[],\"cross\":[],\"star\":[]}}}}}}";
            // Joins both panels' names, so the check holds whichever side the panel opens on.
            string Name() => Text("CharacterPanelPositionController/LeftPanel/characterNameText") + Text("CharacterPanelPositionController/RightPanel/characterNameText");

            // Only the later click on hero 3 should count. Details and markers for hero 1 must
            // fill no panel, and hero 3's panel appears once its markers arrive.
            Do("click BattleMapController/11/Choose/Button", "click BattleMapController/31/Choose/Button");    // the second click comes before any answer
            handler.HandleMessage($"{{\"type\":\"character_details\",\"data\":{{\"battleId\":\"b1\",\"character\":{second}}}}}");
            handler.HandleMessage($"{{\"type\":\"character_details\",\"data\":{{\"battleId\":\"b1\",\"character\":{first}}}}}");
            handler.HandleMessage(Markers("1", 1));
            Engine.RunFor(0.1f);
            Assert.Equal("", Name());
            handler.HandleMessage(Markers("3", 3));
            Until(() => Name() == "H3", "the second hero's panel");
        }

        [Fact]
        public void TheActionBarKeepsItsSortedOrderWhenAHeroIsBroughtToTheFront()
        {
            FedBattle();
            var bar = UI.ActionBarController.Instance;
            System.Collections.Generic.List<UI.ActionBarItemData> Heroes(params float[] values) =>
                values.Select((v, i) => new UI.ActionBarItemData { heroID = "h" + i, actionValue = v, currentSpeed = 100, team = TeamSide.Left }).ToList();
            // Reads the items top to bottom by anchored y, not by their order in the hierarchy.
            string Order() => string.Join(",", GameObject.Find("ActionBarController/Panel").GetComponentsInChildren<UI.ActionBarItem>()
                .OrderByDescending(i => ((RectTransform)i.transform).anchoredPosition.y).Select(i => i.heroID));

            bar.ShowActionBar(Heroes(10, 20, 30));
            // After the update the order follows the new values upward: h2 at 10, h0 at 20, h1 at
            // 30.
            bar.UpdateActionBar(Heroes(20, 30, 10));
            Assert.Equal("h2,h0,h1", Order());
            // Bringing h1 to the front puts it on top and leaves the others in their sorted order.
            bar.BringCharacterToFront("h1");
            Assert.Equal("h1,h2,h0", Order());
        }

        [Fact]
        public void TheResultShowsDefeatAndReturnKeepsMeLoggedIn()
        {
            // Logs in, then seeds the keys the result screen reads and loads that screen directly.
            // The screen must show Defeat and name the right team, with the saved battle id.
            StartGame();
            LogIn("loser");
            PlayerPrefs.SetString("BattleResult_Winner", "right");      // as BattleManager saves it on battle_end
            PlayerPrefs.SetString("BattleResult_BattleId", "battle_9");
            GameSceneManager.Instance.LoadResultScene();
            Until(() => Text("BattleResultController/resultTitleText") == "Defeat", "the result screen");
            Assert.Equal("获胜方: 右队", Text("BattleResultController/winnerText"));
            Assert.Equal("战斗ID: battle_9", Text("BattleResultController/battleIdText"));

            // Returning to the lobby deletes the saved result but keeps the login, and the lobby
            // can start a new match at once.
            Do("click BattleResultController/returnButton");
            Until(() => SceneManager.GetActiveScene().name == "MainMenu" && GameObject.Find("MatchmakingPanel/joinQueueButton") != null, "the lobby");
            Assert.True(AuthAPI.Instance.IsLoggedIn);
            Assert.False(PlayerPrefs.HasKey("BattleResult_Winner"));
            Do("click MatchmakingPanel/joinQueueButton");
            Until(() => Text("MatchmakingPanel/statusText") == "匹配成功！准备进入战斗...", "a new match");
        }
    }
}
