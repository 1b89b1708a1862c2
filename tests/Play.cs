using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Summon3D.API;
using Summon3D.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Summon3D.Tests
{
    /// <summary>Each test starts a fresh run of the engine stand-in, with its own persistentDataPath,
    /// against the game server stand-in (started once, in this process, on a free port).</summary>
    public abstract class Play : IDisposable
    {
        /// <summary>
        /// The server starts on the first StartGame and is then shared by every later test in the
        /// process.
        /// </summary>
        private static readonly Lazy<int> server = new Lazy<int>(StartServer);

        protected Play()
        {
            Engine.Reset();
            // Each test gets its own data folder, so saved files and logs never carry over.
            // Restart in SettingsTests keeps the folder to act as a second run.
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "summon3d-tests", Guid.NewGuid().ToString("N"));
        }

        public virtual void Dispose() => Engine.Reset();

        protected static T Spawn<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

        /// <summary>Starts the game as the host does, against the server stand-in, and runs its first frames.</summary>
        protected static void StartGame()
        {
            // The port must be set before Start, so the game's server config points at the test
            // server.
            Scenes.ServerPort = server.Value;
            Scenes.Start();
            // 0.2 s of frames lets Awake and Start run before the first step.
            Engine.RunFor(0.2f);
        }

        /// <summary>The player's steps, as the host takes them from standard input, a frame apart.</summary>
        protected static void Do(params string[] steps)
        {
            foreach (string step in steps)
            {
                Player.Do(step);
                // Each step gets a 0.02 s frame so the UI reacts before the next step.
                Engine.RunFor(0.02f);
            }
        }

        /// <summary>Runs frames until the condition holds (fails after ten seconds).</summary>
        protected static void Until(Func<bool> condition, string what)
        {
            Assert.True(Engine.RunFor(10f, condition), "timed out waiting for " + what);
        }

        protected static string Text(string path) => GameObject.Find(path)?.GetComponent<TMPro.TMP_Text>()?.text;

        protected const string Phase = "BPUIManager/bpPanel/currentPhaseText";

        /// <summary>Registers and logs in a new player (a new name if none is given) through the register and login panels.</summary>
        protected static void LogIn(string name = null)
        {
            // The server outlives single tests, so each test registers a name not used before: ten
            // hex characters of a new GUID.
            name ??= "p" + Guid.NewGuid().ToString("N")[..10];
            Do("click LoginPanel/switchToRegisterButton", $"type RegisterPanel/usernameInput {name}", "type RegisterPanel/passwordInput secret12",
               "type RegisterPanel/confirmPasswordInput secret12", $"type RegisterPanel/emailInput {name}@example.com", "click RegisterPanel/registerButton");
            Until(() => Text("RegisterPanel/messageText") == "注册成功", "registration");
            Do("click RegisterPanel/switchToLoginButton", $"type LoginPanel/usernameInput {name}", "type LoginPanel/passwordInput secret12", "click LoginPanel/loginButton");
            // Both the login and the socket connection are needed before joining the queue.
            Until(() => AuthAPI.Instance.IsLoggedIn && WebSocketManager.Instance.IsConnected, "login");
        }

        /// <summary>Logs in, joins the queue and waits for the first ban step.</summary>
        protected static void Match(string name = null)
        {
            LogIn(name);
            Do("click MatchmakingPanel/joinQueueButton");
            Until(() => Text(Phase) == "步骤 1: left队 BAN (你的回合)", "ban/pick");
            Engine.RunFor(0.6f);   // a player's pause: the buttons learn their heroes frames after the first turn shows (WaitForBPState), and join_battle is sent again at 0.5 s
        }

        /// <summary>My ban/pick turns: waits for each turn's phase, clicks the hero, then confirm.</summary>
        protected static void TakeTurns(IEnumerable<(string hero, string phase)> turns)
        {
            foreach (var (hero, phase) in turns)
            {
                Until(() => Text(Phase) == phase + " (你的回合)", phase);
                Do($"click BPUIManager/bpPanel/{hero}", "click BPUIManager/bpPanel/confirmButton");
            }
        }

        protected static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped so the server can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static int StartServer()
        {
            int port = FreePort();
            var entry = typeof(GameServer.Game).Assembly.EntryPoint;
            // A background thread, so the server's entry point does not keep the test process
            // alive.
            new Thread(() => entry.Invoke(null, new object[] { new[] { "--urls", $"http://127.0.0.1:{port}" } })) { IsBackground = true }.Start();
            using var probe = new System.Net.Http.HttpClient();
            // Polls /health up to 100 times, 100 ms apart, about 10 s in all. Connection failures
            // before the server listens surface from .Result as AggregateException.
            for (int i = 0; i < 100; i++)
            {
                try { if (probe.GetAsync($"http://127.0.0.1:{port}/health").Result.IsSuccessStatusCode) return port; }
                catch (AggregateException) { }
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("the game server stand-in did not start");
        }
    }
}
