using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
        private static readonly Lazy<int> server = new Lazy<int>(StartServer);

        protected Play()
        {
            Engine.Reset();
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "summon3d-tests", Guid.NewGuid().ToString("N"));
        }

        public virtual void Dispose() => Engine.Reset();

        protected static T Spawn<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

        /// <summary>Starts the game as the host does, against the server stand-in, and runs its first frames.</summary>
        protected static void StartGame()
        {
            Scenes.ServerPort = server.Value;
            Scenes.Start();
            Engine.RunFor(0.2f);
        }

        /// <summary>The player's steps, as the host takes them from standard input, a frame apart.</summary>
        protected static void Do(params string[] steps)
        {
            foreach (string step in steps)
            {
                Player.Do(step);
                Engine.RunFor(0.02f);
            }
        }

        /// <summary>Runs frames until the condition holds (fails after ten seconds).</summary>
        protected static void Until(Func<bool> condition, string what)
        {
            Assert.True(Engine.RunFor(10f, condition), "timed out waiting for " + what);
        }

        protected static string Text(string path) => GameObject.Find(path)?.GetComponent<TMPro.TMP_Text>()?.text;

        private static int StartServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var entry = typeof(GameServer.Game).Assembly.EntryPoint;
            new Thread(() => entry.Invoke(null, new object[] { new[] { "--urls", $"http://127.0.0.1:{port}" } })) { IsBackground = true }.Start();
            using var probe = new System.Net.Http.HttpClient();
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
