// Plain stand-in for the Summon3D game server: the heroes, ban/pick, sorting and battle rules, and the WebSocket messages.
using System.Text.Json;

namespace GameServer;

/// <summary>A hero of the roster: stats, one skill, and the kind that gives its move and attack ranges.</summary>
public record HeroDef(string Id, string Name, int Speed, int Health, int Attack, int Defense, string Kind, string Skill, string SkillText);

public static class Roster
{
    // ids "1".."16": the client maps button number n to availableCharacters[n-1].
    public static readonly HeroDef[] All =
    {
        new("1", "Knight", 90, 110, 38, 14, "melee", "Shield Bash", "Strikes an adjacent enemy."),
        new("2", "Archer", 110, 75, 40, 6, "archer", "Long Shot", "Shoots an enemy 2-3 cells away."),
        new("3", "Mage", 100, 70, 46, 5, "mage", "Fire Bolt", "Hits an enemy up to 2 cells away."),
        new("4", "Assassin", 130, 70, 44, 6, "assassin", "Shadow Step", "Moves up to 2 cells, strikes all around."),
        new("5", "Lancer", 100, 95, 40, 10, "lancer", "Pierce", "Thrusts up to 2 cells ahead or behind."),
        new("6", "Guardian", 80, 130, 32, 18, "melee", "Bulwark", "Strikes an adjacent enemy."),
        new("7", "Ranger", 100, 80, 38, 8, "archer", "Volley", "Shoots an enemy 2-3 cells away."),
        new("8", "Cleric", 100, 85, 34, 10, "mage", "Holy Light", "Hits an enemy up to 2 cells away."),
        new("9", "Berserker", 110, 100, 48, 6, "melee", "Rage", "Strikes an adjacent enemy."),
        new("10", "Sorcerer", 90, 70, 50, 4, "mage", "Arcane Blast", "Hits an enemy up to 2 cells away."),
        new("11", "Ninja", 130, 65, 42, 7, "assassin", "Shuriken", "Moves up to 2 cells, strikes all around."),
        new("12", "Paladin", 90, 115, 36, 16, "melee", "Smite", "Strikes an adjacent enemy."),
        new("13", "Hunter", 110, 80, 40, 7, "archer", "Snipe", "Shoots an enemy 2-3 cells away."),
        new("14", "Duelist", 120, 85, 44, 9, "lancer", "Lunge", "Thrusts up to 2 cells ahead or behind."),
        new("15", "Monk", 120, 90, 38, 12, "melee", "Palm Strike", "Strikes an adjacent enemy."),
        new("16", "Warlock", 100, 75, 45, 5, "mage", "Curse", "Hits an enemy up to 2 cells away."),
    };

    public static HeroDef Get(string id) => All.FirstOrDefault(h => h.Id == id);

    // Offsets (dx, dy) by distance; the map is symmetric, so one set serves both teams.
    static List<(int dx, int dy)> Ring(int min, int max, bool chebyshev = false, int maxDy = 2)
    {
        var list = new List<(int, int)>();
        for (int dx = -4; dx <= 4; dx++)
            for (int dy = -maxDy; dy <= maxDy; dy++)
            {
                int d = chebyshev ? Math.Max(Math.Abs(dx), Math.Abs(dy)) : Math.Abs(dx) + Math.Abs(dy);
                if (d >= min && d <= max) list.Add((dx, dy));
            }
        return list;
    }

    public static List<(int dx, int dy)> MoveRange(string kind) => kind == "assassin" ? Ring(1, 2) : Ring(1, 1);

    public static List<(int dx, int dy)> AttackRange(string kind) => kind switch
    {
        "archer" => Ring(2, 3),
        "mage" => Ring(1, 2),
        "assassin" => Ring(1, 1, chebyshev: true),
        "lancer" => new List<(int, int)> { (-2, 0), (-1, 0), (1, 0), (2, 0), (0, -1), (0, 1) },
        _ => Ring(1, 1),
    };
}

public class Hero
{
    public HeroDef Def;
    public string Team;
    public int X, Y, Hp;
    public double NextActionValue;
    public int Turns;
    public bool Dead;
    public List<(int dx, int dy)> Move, Attack;
    public string Id => Def.Id;
    public double Delay => 10000.0 / Def.Speed;   // action value: a hero acts every 10000/speed

    public Hero(HeroDef def, string team, int x, int y)
    {
        Def = def; Team = team; X = x; Y = y; Hp = def.Health;
        Move = Roster.MoveRange(def.Kind); Attack = Roster.AttackRange(def.Kind);
        NextActionValue = Delay;
    }

    object Stats(int health) => new
    {
        speed = Def.Speed, health, attack = Def.Attack, defense = Def.Defense,
        _maxSpeed = Def.Speed, _maxHealth = Def.Health, _maxAttack = Def.Attack, _maxDefense = Def.Defense,
    };

    public object Json() => new
    {
        heroID = Id,
        displayName = Def.Name,
        team = Team,
        position = new { x = X, y = Y },
        currentStats = Stats(Hp),
        baseStats = Stats(Def.Health),
        actionValue = Delay,
        nextActionGlobalValue = NextActionValue,
        extraTurnCount = 0,
        isDead = Dead,
        skills = new[] { new { skillName = Def.Skill, description = Def.SkillText, skillTypes = new[] { Def.Kind == "archer" || Def.Kind == "mage" ? "ranged" : "melee" } } },
        effects = Array.Empty<object>(),
        moveRange = Move.Select(o => new { offsetX = o.dx, offsetY = o.dy }),
        attackRange = Attack.Select(o => new { offsetX = o.dx, offsetY = o.dy }),
    };

    public object Candidate() => new { heroID = Id, displayName = Def.Name, team = Team, position = new { x = X, y = Y } };
}

/// <summary>One match: the user on "left", the stand-in on "right".</summary>
public class Battle
{
    public const string Me = "left", Bot = "right";
    public const int Width = 5, Height = 3;
    public static readonly string[] BanOrder = { "left", "right", "right", "left", "left", "right" };
    public static readonly string[] PickOrder = { "left", "right", "right", "left", "left", "right" };
    // Slots for the 1st, 2nd and 3rd hero of an order; the right team mirrors them (x -> 4 - x).
    static readonly (int x, int y)[] Slots = { (1, 1), (0, 0), (0, 2) };

    public string Id, BotId, BotName;
    public long CreatedAt;
    public string Phase = "bp";                     // bp, sorting, ready, battle, ended
    public int Step = 1;                            // 1..12 over banOrder then pickOrder
    public List<string> Available = Roster.All.Select(h => h.Id).ToList();
    public List<string> Banned = new();
    public Dictionary<string, List<string>> Picked = new() { [Me] = new(), [Bot] = new() };
    public string[] LeftOrder, RightOrder;
    public List<Hero> Heroes = new();
    public Hero Current;                            // whose turn it is, awaiting an action
    public List<Hero> Choice;                       // the user's heroes due together, awaiting select_character
    public int TurnCount;
    public double GlobalActionValue;
    public string Winner;

    public bool StepIsBan => Step <= BanOrder.Length;
    public string StepTeam => StepIsBan ? BanOrder[Step - 1] : PickOrder[Step - BanOrder.Length - 1];
    public string StepAction => StepIsBan ? "ban" : "pick";
    public bool BpDone => Step > BanOrder.Length + PickOrder.Length;

    public object PickedJson() => new { left = Picked[Me].ToArray(), right = Picked[Bot].ToArray() };

    public Hero HeroAt(int x, int y) => Heroes.FirstOrDefault(h => !h.Dead && h.X == x && h.Y == y);
    public static bool OnMap(int x, int y) => x >= 0 && x < Width && y >= 0 && y < Height;

    public void BuildTeams()
    {
        Heroes.Clear();
        for (int i = 0; i < Slots.Length; i++)
        {
            Heroes.Add(new Hero(Roster.Get(LeftOrder[i]), Me, Slots[i].x, Slots[i].y));
            Heroes.Add(new Hero(Roster.Get(RightOrder[i]), Bot, Width - 1 - Slots[i].x, Slots[i].y));
        }
    }

    public object StateJson() => new
    {
        battleId = Id,
        state = new
        {
            battleState = Phase == "ended" ? "ended" : "in_progress",
            winner = Winner,
            teams = new
            {
                left = Heroes.Where(h => h.Team == Me).Select(h => h.Json()),
                right = Heroes.Where(h => h.Team == Bot).Select(h => h.Json()),
            },
            actionState = new { globalActionValue = GlobalActionValue, currentRound = 1 + (int)(GlobalActionValue / 100), priority = Me },
            mapState = new { width = Width, height = Height },
        },
    };
}

public static class Game
{
    public static ILogger Log;
    static int battleCounter;

    // ---------- reading the client's messages ----------

    static int Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0;

    static JsonElement Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

    static string[] StrArray(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : null).ToArray() : null;

    /// <summary>Handles one text message from the user's WebSocket (called under lock(user)).</summary>
    public static void Handle(User u, string text)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { Log.LogInformation("ws <- (not JSON, ignored) from {User}", u.Name); return; }
        string type = Http.Str(root, "type");
        Log.LogInformation("ws <- {Type} from {User}", type ?? "(no type)", u.Name);
        if (type == null) return;                   // e.g. "{}": tolerated, nothing to answer
        JsonElement d = Obj(root, "data");

        switch (type)
        {
            case "websocket_ready":
                u.Send("websocket_ready_confirmed", new { userId = u.Id, username = u.Name, message = "WebSocket ready", timestamp = Now() });
                break;
            case "join_matchmaking": JoinMatchmaking(u, Http.Str(d, "queueId")); break;
            case "leave_matchmaking":
                string queueId = Http.Str(d, "queueId") ?? u.QueueId;
                u.LeaveQueue();
                u.Send("matchmaking_left", new { queueId, message = "Left the matchmaking queue" });
                break;
            case "join_battle": JoinBattle(u, Http.Str(d, "battleId")); break;
            case "bp_action": BpAction(u, d); break;
            case "submit_character_order": SubmitOrder(u, d); break;
            case "ready_for_battle": ReadyForBattle(u, Http.Str(d, "battleId")); break;
            case "execute_action": ExecuteAction(u, d); break;
            case "select_character": SelectCharacter(u, d); break;
            case "request_character_details": CharacterDetails(u, d); break;
            case "request_character_markers": CharacterMarkers(u, d); break;
            default: break;                         // other client notices (enemy_action_completed, ...) need no answer
        }
    }

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static Battle FindBattle(User u, string battleId) =>
        u.Battle != null && !string.IsNullOrEmpty(battleId) && u.Battle.Id == battleId ? u.Battle : null;

    // ---------- matchmaking ----------

    static void JoinMatchmaking(User u, string queueId)
    {
        u.LeaveQueue();
        u.QueueId = !string.IsNullOrEmpty(queueId) ? queueId : "queue_" + Guid.NewGuid().ToString("N")[..12];
        string joined = u.QueueId;
        u.Send("matchmaking_joined", new { queueId = joined, status = "waiting", estimatedWaitTime = 1, message = "Joined the matchmaking queue" });

        // The stand-in is the opponent; it "arrives" after a moment unless the user leaves first.
        var cts = new CancellationTokenSource();
        u.PendingMatch = cts;
        _ = Task.Delay(800, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            lock (u)
            {
                if (cts.IsCancellationRequested || u.QueueId != joined) return;
                u.PendingMatch = null;
                u.QueueId = null;
                MatchFound(u);
            }
        }, TaskScheduler.Default);
    }

    static void MatchFound(User u)
    {
        int n = Interlocked.Increment(ref battleCounter);
        var b = new Battle
        {
            Id = $"battle_{n}_{Guid.NewGuid().ToString("N")[..8]}",
            BotId = "bot_" + n,
            BotName = "StandInBot",
            CreatedAt = Now(),
        };
        u.Battle = b;
        var me = new { userId = u.Id, username = u.Name, team = Battle.Me, preferredRoles = u.PreferredRoles };
        var bot = new { userId = b.BotId, username = b.BotName, team = Battle.Bot, preferredRoles = Array.Empty<string>() };
        u.Send("match_found", new
        {
            battleId = b.Id,
            team = Battle.Me,
            users = new[] { me },
            opponent = bot,
            message = "Match found",
            room = new
            {
                battleId = b.Id,
                createdAt = b.CreatedAt,
                users = new object[] { me, bot },
                availableCharacters = b.Available.ToArray(),
                gameState = new
                {
                    phase = "bp",
                    currentStep = b.Step,
                    currentTeam = b.StepTeam,
                    banOrder = Battle.BanOrder,
                    pickOrder = Battle.PickOrder,
                    bannedCharacters = b.Banned.ToArray(),
                    pickedCharacters = b.PickedJson(),
                },
            },
        });
    }

    // ---------- ban/pick ----------

    static void JoinBattle(User u, string battleId)
    {
        var b = FindBattle(u, battleId);
        if (b == null) { u.Send("error", new { error = "Battle not found: " + battleId }); return; }
        u.Send("join_battle_confirmed", new { battleId = b.Id, team = Battle.Me, message = "Joined the battle room" });
        if (b.Phase != "bp") return;
        u.Send("bp_state", new
        {
            battleId = b.Id,
            bpState = b.StepIsBan ? "banning" : "picking",
            currentStep = b.Step,
            bannedCharacters = b.Banned.ToArray(),
            pickedCharacters = b.PickedJson(),
            availableCharacters = b.Available.ToArray(),
            banOrder = Battle.BanOrder,
            pickOrder = Battle.PickOrder,
        });
        NextBpStep(u, b);
    }

    static void BpAction(User u, JsonElement d)
    {
        string battleId = Http.Str(d, "battleId"), team = Http.Str(d, "team"), action = Http.Str(d, "action"), id = Http.Str(d, "characterId");
        var b = FindBattle(u, battleId);
        string error =
            b == null ? "Battle not found: " + battleId :
            b.Phase != "bp" ? "Ban/pick is over" :
            team != Battle.Me ? "You play the " + Battle.Me + " team" :
            b.StepTeam != team ? "Not your turn: step " + b.Step + " belongs to " + b.StepTeam :
            action != b.StepAction ? "Step " + b.Step + " is a " + b.StepAction + ", not " + (action ?? "nothing") :
            id == null || !b.Available.Contains(id) ? "Character not available: " + (id ?? "none") :
            null;
        if (error != null) { u.Send("bp_action_error", new { error }); return; }
        ApplyBp(u, b, team, action, id);
        NextBpStep(u, b);
    }

    static void ApplyBp(User u, Battle b, string team, string action, string id)
    {
        b.Available.Remove(id);
        if (action == "ban") b.Banned.Add(id); else b.Picked[team].Add(id);
        u.Send("bp_selection", new { battleId = b.Id, team, action, characterId = id, message = $"{team} {action}s {Roster.Get(id).Name}" });
        b.Step++;
    }

    /// <summary>Announces the current step; the stand-in takes its own steps at once (the first available hero).</summary>
    static void NextBpStep(User u, Battle b)
    {
        while (!b.BpDone)
        {
            string team = b.StepTeam, action = b.StepAction;
            u.Send("action_turn", new
            {
                battleId = b.Id, currentTeam = team, action, currentStep = b.Step,
                message = team == Battle.Me ? $"Your turn: {action}" : $"Opponent's turn: {action}",
            });
            if (team == Battle.Me) return;
            ApplyBp(u, b, team, action, b.Available[0]);
        }
        b.Phase = "sorting";
        b.RightOrder = b.Picked[Battle.Bot].ToArray();   // the stand-in orders its heroes as picked
        u.Send("bp_completed", new { battleId = b.Id, bannedCharacters = b.Banned.ToArray(), pickedCharacters = b.PickedJson() });
        u.Send("sorting_started", new { battleId = b.Id, message = "Order your heroes" });
    }

    // ---------- sorting ----------

    static void SubmitOrder(User u, JsonElement d)
    {
        string battleId = Http.Str(d, "battleId"), team = Http.Str(d, "team");
        string[] order = StrArray(d, "characterOrder");
        var b = FindBattle(u, battleId);
        var mine = b?.Picked[Battle.Me];
        string error =
            b == null ? "Battle not found: " + battleId :
            b.Phase != "sorting" ? "Not in the sorting phase" :
            team != Battle.Me ? "You play the " + Battle.Me + " team" :
            order == null || order.Length != mine.Count || order.Distinct().Count() != order.Length || order.Any(id => !mine.Contains(id))
                ? "The order must hold each of your picks once: " + string.Join(", ", mine) :
            null;
        if (error != null) { u.Send("error", new { error }); return; }
        b.LeftOrder = order;
        b.Phase = "ready";
        u.Send("character_order_submitted", new { battleId = b.Id, team, characterOrder = order, message = "Order received" });
        u.Send("sorting_completed", new { battleId = b.Id, message = "Both teams are ordered", leftOrder = b.LeftOrder, rightOrder = b.RightOrder });
    }

    // ---------- battle ----------

    static void ReadyForBattle(User u, string battleId)
    {
        var b = FindBattle(u, battleId);
        if (b == null) { u.Send("error", new { error = "Battle not found: " + battleId }); return; }
        if (b.Phase == "ready")
        {
            b.BuildTeams();
            b.Phase = "battle";
            u.Send("battle_state", b.StateJson());
            Advance(u, b);
        }
        else if (b.Phase == "battle")
        {
            // Sent again (e.g. the scene was reloaded): the state as it stands, and whose turn it is.
            u.Send("battle_state", b.StateJson());
            if (b.Current != null) SendTurnStart(u, b, b.Current);
            else if (b.Choice != null) SendChoice(u, b);
        }
        else u.Send("error", new { error = "The battle cannot start in phase " + b.Phase });
    }

    /// <summary>Moves the timeline on to the next hero due; plays the stand-in's heroes until it is the user's move.</summary>
    static void Advance(User u, Battle b)
    {
        while (!CheckEnd(u, b))
        {
            var living = b.Heroes.Where(h => !h.Dead).ToList();
            double min = living.Min(h => h.NextActionValue);
            var due = living.Where(h => h.NextActionValue - min < 1e-6).ToList();
            string team = due.Any(h => h.Team == Battle.Me) ? Battle.Me : Battle.Bot;   // the left team has priority on ties
            var ofTeam = due.Where(h => h.Team == team).ToList();
            if (team == Battle.Me && ofTeam.Count > 1)
            {
                b.Current = null;
                b.Choice = ofTeam;
                SendChoice(u, b);
                return;
            }
            StartTurn(u, b, ofTeam[0]);
            if (team == Battle.Me) return;
            BotTurn(u, b, ofTeam[0]);
        }
    }

    static void SendChoice(User u, Battle b)
    {
        SendActionBar(u, b);
        u.Send("select_action_character", new { battleId = b.Id, candidates = b.Choice.Select(h => h.Candidate()) });
        u.Send("waiting_for_selection", new { battleId = b.Id, message = "Choose which hero acts", selectingTeam = Battle.Me });
    }

    static void StartTurn(User u, Battle b, Hero h)
    {
        b.Choice = null;
        b.Current = h;
        b.GlobalActionValue = h.NextActionValue;
        b.TurnCount++;
        h.Turns++;
        SendTurnStart(u, b, h);
    }

    static void SendTurnStart(User u, Battle b, Hero h)
    {
        u.Send("turn_start", new { battleId = b.Id, character = h.Json(), turnCount = b.TurnCount, needsPlayerSelection = false, globalActionValue = b.GlobalActionValue });
        SendActionBar(u, b);
    }

    /// <summary>The living heroes in the order they act (the left team first on ties); sent after turn_start, which redraws the bar from the client's own data.</summary>
    static void SendActionBar(User u, Battle b) => u.Send("action_bar_updated", new
    {
        battleId = b.Id,
        globalActionValue = b.GlobalActionValue,
        priority = Battle.Me,
        currentTurn = b.TurnCount,
        characters = b.Heroes.Where(h => !h.Dead).OrderBy(h => h.NextActionValue).ThenBy(h => h.Team == Battle.Me ? 0 : 1).Select(h => new
        {
            heroID = h.Id, displayName = h.Def.Name, team = h.Team, speed = h.Def.Speed,
            actionValue = h.Delay, nextActionValue = h.NextActionValue, turns = h.Turns, position = new { x = h.X, y = h.Y },
        }),
    });

    static bool CheckEnd(User u, Battle b)
    {
        if (b.Phase == "ended") return true;
        bool leftAlive = b.Heroes.Any(h => h.Team == Battle.Me && !h.Dead);
        bool rightAlive = b.Heroes.Any(h => h.Team == Battle.Bot && !h.Dead);
        if (leftAlive && rightAlive) return false;
        b.Phase = "ended";
        b.Winner = leftAlive ? Battle.Me : Battle.Bot;
        b.Current = null;
        b.Choice = null;
        u.Send("battle_end", new { battleId = b.Id, winner = b.Winner, battleState = "ended", turnCount = b.TurnCount });
        return true;
    }

    /// <summary>The stand-in's hero: attacks the weakest enemy in range, else skips.</summary>
    static void BotTurn(User u, Battle b, Hero h)
    {
        var target = h.Attack
            .Select(o => (x: h.X + o.dx, y: h.Y + o.dy))
            .Where(p => Battle.OnMap(p.x, p.y))
            .Select(p => b.HeroAt(p.x, p.y))
            .Where(t => t != null && t.Team != h.Team)
            .OrderBy(t => t.Hp)
            .FirstOrDefault();
        if (target != null) Perform(u, b, h, "attack", target.X, target.Y, 0, 0);
        else Perform(u, b, h, "skip", h.X, h.Y, 0, 0);
    }

    static void ExecuteAction(User u, JsonElement d)
    {
        string battleId = Http.Str(d, "battleId"), characterId = Http.Str(d, "characterId");
        var a = Obj(d, "action");
        string type = Http.Str(a, "type");
        int x = Int(a, "targetX"), y = Int(a, "targetY");
        var b = FindBattle(u, battleId);
        var h = b?.Current;
        string error =
            b == null ? "Battle not found: " + battleId :
            b.Phase != "battle" ? "The battle is not in progress" :
            h == null ? (b.Choice != null ? "Choose which hero acts first" : "Not your turn") :
            h.Team != Battle.Me ? "Not your turn" :
            characterId != h.Id ? $"It is {h.Def.Name} ({h.Id})'s turn, not {characterId}" :
            a.ValueKind != JsonValueKind.Object ? "No action given" :
            !Battle.OnMap(x, y) ? $"Cell ({x},{y}) is not on the 5x3 map" :
            type == "move" ? MoveError(b, h, x, y) :
            type == "attack" ? AttackError(b, h, x, y) :
            type == "skip" ? null :
            "Unknown action type: " + (type ?? "none");
        if (error != null) { u.Send("action_error", new { battleId = b?.Id ?? battleId, error }); return; }
        Perform(u, b, h, type, x, y, Int(a, "skillIndex"), Int(a, "skipCount"));
        Advance(u, b);
    }

    static string MoveError(Battle b, Hero h, int x, int y) =>
        b.HeroAt(x, y) != null ? $"Cell ({x},{y}) is taken" :
        !h.Move.Contains((x - h.X, y - h.Y)) ? $"Cell ({x},{y}) is out of move range" :
        null;

    static string AttackError(Battle b, Hero h, int x, int y)
    {
        var t = b.HeroAt(x, y);
        return t == null ? $"No hero at ({x},{y})" :
            t.Team == h.Team ? "Cannot attack an ally" :
            !h.Attack.Contains((x - h.X, y - h.Y)) ? $"({x},{y}) is out of attack range" :
            null;
    }

    /// <summary>Carries out a checked action and sends action_executed and turn_end.</summary>
    static void Perform(User u, Battle b, Hero h, string type, int x, int y, int skillIndex, int skipCount)
    {
        Hero target = h;
        int before = h.Hp, baseDamage = 0, damage = 0;
        if (type == "move") { h.X = x; h.Y = y; }
        else if (type == "attack")
        {
            target = b.HeroAt(x, y);
            before = target.Hp;
            baseDamage = h.Def.Attack;
            damage = Math.Max(1, h.Def.Attack - target.Def.Defense);
            target.Hp = Math.Max(0, target.Hp - damage);
            target.Dead = target.Hp == 0;
        }
        u.Send("action_executed", new
        {
            battleId = b.Id,
            characterId = h.Id,
            action = new { type, targetX = x, targetY = y, skillIndex, skipCount },
            result = new
            {
                baseDamage,
                finalDamage = damage,
                damageType = type == "attack" ? "normal" : "none",
                targetInfo = new { heroID = target.Id, healthBefore = before, healthAfter = target.Hp, maxHealth = target.Def.Health, damageDealt = before - target.Hp },
            },
        });
        h.NextActionValue = b.GlobalActionValue + h.Delay;
        b.Current = null;
        u.Send("turn_end", new { battleId = b.Id, characterId = h.Id, turnCount = b.TurnCount, damage });
    }

    static void SelectCharacter(User u, JsonElement d)
    {
        string battleId = Http.Str(d, "battleId"), characterId = Http.Str(d, "characterId");
        var b = FindBattle(u, battleId);
        var h = b?.Choice?.FirstOrDefault(c => c.Id == characterId);
        string error =
            b == null ? "Battle not found: " + battleId :
            b.Choice == null ? "No choice of hero is pending" :
            h == null ? $"{characterId} is not one of the heroes to choose from" :
            null;
        if (error != null) { u.Send("action_character_selected", new { battleId = b?.Id ?? battleId, characterId, success = false, error }); return; }
        u.Send("action_character_selected", new { battleId = b.Id, characterId, success = true });
        StartTurn(u, b, h);
    }

    // ---------- character info ----------

    static Hero FindHero(Battle b, string id) => b?.Heroes.FirstOrDefault(h => h.Id == id);

    static void CharacterDetails(User u, JsonElement d)
    {
        string battleId = Http.Str(d, "battleId"), characterId = Http.Str(d, "characterId");
        var b = FindBattle(u, battleId);
        var h = FindHero(b, characterId);
        if (h == null) { u.Send("character_details", new { battleId, error = b == null ? "Battle not found: " + battleId : "Hero not in this battle: " + characterId }); return; }
        u.Send("character_details", new { battleId = b.Id, character = h.Json() });
    }

    static void CharacterMarkers(User u, JsonElement d)
    {
        string battleId = Http.Str(d, "battleId"), characterId = Http.Str(d, "characterId");
        var b = FindBattle(u, battleId);
        var h = FindHero(b, characterId);
        if (h == null) { u.Send("error", new { error = b == null ? "Battle not found: " + battleId : "Hero not in this battle: " + characterId }); return; }
        var moves = h.Move.Select(o => (x: h.X + o.dx, y: h.Y + o.dy)).Where(p => Battle.OnMap(p.x, p.y) && b.HeroAt(p.x, p.y) == null);
        var attacks = h.Attack.Select(o => (x: h.X + o.dx, y: h.Y + o.dy)).Where(p => Battle.OnMap(p.x, p.y));
        u.Send("character_markers", new
        {
            battleId = b.Id,
            characterId = h.Id,
            characterPosition = new { x = h.X, y = h.Y },
            mapWidth = Battle.Width,
            mapHeight = Battle.Height,
            team = h.Team,
            markers = new
            {
                square = moves.Select(p => new { x = p.x, y = p.y }),
                triangle = attacks.Select(p => new { x = p.x, y = p.y }),
                cross = Array.Empty<object>(),
                star = Array.Empty<object>(),
            },
        });
    }
}
