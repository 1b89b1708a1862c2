// Plain stand-in for the Summon3D game server: accounts, matchmaking and health over HTTP, the game over the WebSocket /ws.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Channels;
using GameServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:3000");
builder.Logging.ClearProviders();
builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
builder.Logging.AddFilter("GameServer", LogLevel.Information);

var app = builder.Build();
Game.Log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("GameServer");
app.UseWebSockets();

// ---------- HTTP, under /api/v1 ----------

app.MapPost("/api/v1/auth/register", async (HttpContext ctx) =>
{
    var body = await Http.Body(ctx);
    string name = Http.Str(body, "username")?.Trim(), password = Http.Str(body, "password"), email = Http.Str(body, "email");
    if (name == null || password == null) return Http.Fail(400, "username and password are required");
    if (name.Length < 3) return Http.Fail(400, "username must have at least 3 characters");
    if (password.Length < 6) return Http.Fail(400, "password must have at least 6 characters");
    var user = Users.Register(name, password, email);
    if (user == null) return Http.Fail(409, "username already taken: " + name);
    return Http.Ok(new { token = user.Token, userId = user.Id, username = user.Name });
});

app.MapPost("/api/v1/auth/login", async (HttpContext ctx) =>
{
    var body = await Http.Body(ctx);
    string name = Http.Str(body, "username")?.Trim(), password = Http.Str(body, "password");
    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password)) return Http.Fail(400, "username and password are required");
    var user = Users.ByName(name);
    if (user == null) return Http.Fail(401, "unknown user: " + name);
    if (!user.Checks(password)) return Http.Fail(401, "wrong password");
    return Http.Ok(new { token = user.Token, userId = user.Id, username = user.Name });
});

app.MapPost("/api/v1/matchmaking/join", async (HttpContext ctx) =>
{
    var user = Http.Bearer(ctx);
    if (user == null) return Http.Fail(401, "a valid Bearer token is required");
    var body = await Http.Body(ctx);
    string userId = Http.Str(body, "userId");
    if (!string.IsNullOrEmpty(userId) && userId != user.Id) return Http.Fail(403, "userId does not match the token");
    lock (user)
    {
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("preferredRoles", out var roles) && roles.ValueKind == JsonValueKind.Array)
            user.PreferredRoles = roles.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.String).Select(r => r.GetString()).ToArray();
        user.QueueId ??= "queue_" + Guid.NewGuid().ToString("N")[..12];
        return Http.Ok(new { queueId = user.QueueId, status = "waiting", estimatedWaitTime = 1 });
    }
});

app.MapPost("/api/v1/matchmaking/leave", async (HttpContext ctx) =>
{
    var user = Http.Bearer(ctx);
    if (user == null) return Http.Fail(401, "a valid Bearer token is required");
    var body = await Http.Body(ctx);
    string queueId = Http.Str(body, "queueId");
    lock (user)
    {
        if (user.QueueId == null || (!string.IsNullOrEmpty(queueId) && queueId != user.QueueId))
            return Http.Fail(404, "not in matchmaking queue: " + (queueId ?? "none"));
        string left = user.QueueId;
        user.LeaveQueue();
        return Http.Ok(new { queueId = left, status = "left", estimatedWaitTime = 0 });
    }
});

IResult Health() => Http.Ok(new
{
    status = "ok",
    timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    version = "stand-in-1.0",
    websocket = "ok",
    matchmaking = "ok",
});
app.MapGet("/health", Health);
app.MapGet("/api/v1/health", Health);
app.Map("/api/v1/{**rest}", (HttpContext ctx) => Http.Fail(404, $"no such endpoint: {ctx.Request.Method} {ctx.Request.Path}"));

// ---------- WebSocket /ws?token= ----------

app.Map("/ws", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { await Http.Fail(400, "WebSocket connection expected").ExecuteAsync(ctx); return; }
    var user = Users.ByToken(ctx.Request.Query["token"]);
    if (user == null) { await Http.Fail(401, "unknown token").ExecuteAsync(ctx); return; }

    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var conn = new Connection(ws);
    lock (user) user.Conn = conn;
    var sending = conn.RunSender();
    conn.Send("connected", new { userId = user.Id, username = user.Name, message = "Connected to the game server" });

    var buffer = new byte[16 * 1024];
    var message = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, r.Count);
            if (message.Length > 1 << 20) break;
            if (!r.EndOfMessage) continue;
            string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            if (r.MessageType != WebSocketMessageType.Text) continue;
            lock (user) Game.Handle(user, text);
        }
    }
    catch (Exception e) when (e is WebSocketException || e is OperationCanceledException) { }
    finally
    {
        lock (user) if (user.Conn == conn) user.Conn = null;
        conn.Complete();
        await sending;
        if (ws.State == WebSocketState.CloseReceived || ws.State == WebSocketState.Open)
        {
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch (WebSocketException) { }
        }
    }
});

app.Run();

namespace GameServer
{
    public class User
    {
        public string Id, Name, Email, Token, QueueId;
        public string[] PreferredRoles = Array.Empty<string>();
        public byte[] PasswordHash;
        public Connection Conn;
        public Battle Battle;
        public CancellationTokenSource PendingMatch;

        public bool Checks(string password) => CryptographicOperations.FixedTimeEquals(PasswordHash, Users.Hash(password));
        public void Send(string type, object data) => Conn?.Send(type, data);

        /// <summary>Leaves the queue and calls off a match the stand-in was about to find.</summary>
        public void LeaveQueue()
        {
            PendingMatch?.Cancel();
            PendingMatch = null;
            QueueId = null;
        }
    }

    /// <summary>Users live in memory.</summary>
    public static class Users
    {
        static readonly Dictionary<string, User> byName = new(StringComparer.OrdinalIgnoreCase), byToken = new();
        static int counter;

        public static byte[] Hash(string password) => SHA256.HashData(Encoding.UTF8.GetBytes(password));

        public static User Register(string name, string password, string email)
        {
            lock (byName)
            {
                if (byName.ContainsKey(name)) return null;
                var u = new User
                {
                    Id = "user_" + ++counter, Name = name, Email = email, PasswordHash = Hash(password),
                    Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
                };
                byName[name] = u;
                byToken[u.Token] = u;
                return u;
            }
        }

        public static User ByName(string name) { lock (byName) return byName.GetValueOrDefault(name); }
        public static User ByToken(string token) { lock (byName) return token == null ? null : byToken.GetValueOrDefault(token); }
    }

    /// <summary>One WebSocket; messages go out one at a time, in order, through a queue.</summary>
    public class Connection
    {
        readonly WebSocket ws;
        readonly Channel<string> outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

        public Connection(WebSocket ws) => this.ws = ws;

        public void Send(string type, object data) =>
            outbox.Writer.TryWrite(Json.Write(new { type, data, timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }));

        public void Complete() => outbox.Writer.TryComplete();

        public async Task RunSender()
        {
            try
            {
                await foreach (var text in outbox.Reader.ReadAllAsync())
                {
                    if (ws.State != WebSocketState.Open) break;
                    await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (WebSocketException) { }
        }
    }

    /// <summary>Compact JSON with the property names exactly as written (the client's field names).</summary>
    public static class Json
    {
        static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public static string Write(object value) => JsonSerializer.Serialize(value, Options);
    }

    public static class Http
    {
        public static IResult Ok(object data) => Results.Content(Json.Write(new { success = true, data }), "application/json", Encoding.UTF8, 200);

        public static IResult Fail(int status, string message) =>
            Results.Content(Json.Write(new { success = false, error = new { message, code = status } }), "application/json", Encoding.UTF8, status);

        public static async Task<JsonElement> Body(HttpContext ctx)
        {
            try { return (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement; }
            catch (JsonException) { return default; }
        }

        public static string Str(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        public static User Bearer(HttpContext ctx)
        {
            string header = ctx.Request.Headers.Authorization;
            return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Users.ByToken(header[7..].Trim()) : null;
        }
    }
}
