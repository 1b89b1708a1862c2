/*
 * Tests the settings panel, the server address switching in ServerConfig, the health check, the
 * game log files, and the avatar lookup. Each test starts the game and acts through the panel's
 * controls, then reads back Screen, PlayerPrefs, ServerConfig, the log directory or the avatar
 * manager. Restart keeps the per-test persistentDataPath, so saved settings can be seen at the
 * next start. MoveServerTo rewrites ServerConfig's private port so health checks hit an address
 * where nothing listens.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Summon3D.Core;
using Summon3D.Host;
using Summon3D.Network;
using TMPro;
using UnityEngine;
using Xunit;

namespace Summon3D.Tests
{
    public class SettingsTests : Play
    {
        private const string Panel = "SettingsPanelController/settingsPanel";

        [Fact]
        public void SettingsChangeTheScreenAndComeBackAtTheNextStart()
        {
            StartGame();
            Do("click SettingsPanelController/settingsButton",
               $"toggle {Panel}/fullscreenToggle off", $"select {Panel}/resolutionDropdown 0");
            // Resolution option 0 gives a width of 1280, and the toggle makes the game windowed.
            Assert.Equal((1280, false), (Screen.width, Screen.fullScreen));

            Screen.SetResolution(1920, 1080, true); // the next start opens at the display's size
            // The same persistentDataPath is kept across the restart, since the test's constructor
            // set it only once.
            Restart();
            Assert.Equal((1280, false), (Screen.width, Screen.fullScreen));
            Do("click SettingsPanelController/settingsButton");
            Assert.Equal("1280 x 720", Dropdown().options[Dropdown().value].text);
            Assert.False(GameObject.Find($"{Panel}/fullscreenToggle").GetComponent<UnityEngine.UI.Toggle>().isOn);

            Do($"click {Panel}/autoFitButton");
            // Auto fit takes the display's 1920x1080 and selects the matching dropdown option,
            // index 2.
            Assert.Equal((1920, 1080, 2), (Screen.width, Screen.height, Dropdown().value));
            Do("click SettingsPanelController/settingsButton");
            // A second click on the settings button closes the panel.
            Assert.Null(GameObject.Find(Panel));
        }

        [Fact]
        public void CloudToggleAndResetSwitchServerConfigsAddresses()
        {
            StartGame();
            Object.FindObjectOfType<HealthCheck>().StopHealthCheck(); // no poll may go to the cloud address
            string local = ServerConfig.Instance.GetHttpBaseUrl();
            Do("click SettingsPanelController/settingsButton", $"toggle {Panel}/cloudServerToggle on");
            Assert.StartsWith("https://203.0.113.10:", ServerConfig.Instance.GetHttpBaseUrl());      // the cloud only over TLS
            Assert.StartsWith("wss://203.0.113.10:", ServerConfig.Instance.GetWebSocketUrl());
            Assert.StartsWith("https://203.0.113.10:", ServerConfig.Instance.GetHealthCheckUrl());

            Do($"select {Panel}/resolutionDropdown 1", $"toggle {Panel}/fullscreenToggle off", $"toggle {Panel}/cloudServerToggle off");
            // The local address is captured before the toggle and must come back unchanged: the
            // in-process server's port followed by /api/v1.
            Assert.Equal("http://127.0.0.1:" + Scenes.ServerPort + "/api/v1", local);
            Assert.Equal(local, ServerConfig.Instance.GetHttpBaseUrl());
            // A login with an unknown name only needs some reply text, which proves requests reach
            // the local server again.
            Do("type LoginPanel/usernameInput nobody", "type LoginPanel/passwordInput secret12", "click LoginPanel/loginButton");
            Until(() => Text("LoginPanel/messageText")?.Length > 0, "the local server's answer");

            // Reset turns the cloud option back on and stores 1 under UseCloudServer.
            Do($"click {Panel}/resetButton");
            Assert.True(ServerConfig.Instance.useCloudServer);
            Assert.Equal(1, PlayerPrefs.GetInt("UseCloudServer"));
            Do($"toggle {Panel}/cloudServerToggle off");
            // Reset also undid the windowed mode and resolution option 1 set earlier, giving 1920,
            // fullscreen and option 2.
            Assert.Equal((1920, true, 2), (Screen.width, Screen.fullScreen, Dropdown().value));
        }

        [Fact]
        public void HealthCheckFollowsTheServer()
        {
            StartGame();
            var health = Object.FindObjectOfType<HealthCheck>();
            // The server must first be healthy so that the events recorded afterwards come only
            // from the changes below.
            Until(() => health.IsServerHealthy, "the server online");
            var events = new List<string>();
            health.OnServerOnline += () => events.Add("online");
            health.OnServerOffline += () => events.Add("offline");
            health.OnHealthStatusChanged += healthy => events.Add(healthy.ToString());

            health.StopHealthCheck();
            MoveServerTo(FreePort()); // the server stops: nothing listens at its address
            health.CheckOnce();
            // Going offline raises two events: the status change to False and then offline.
            Until(() => events.Count == 2, "the offline event");
            Assert.False(health.IsServerHealthy);

            MoveServerTo(Scenes.ServerPort);
            health.StartHealthCheck();
            Until(() => events.Count == 4, "the online event");
            // In both directions the status-change event comes before the online or offline event.
            Assert.Equal(new[] { "False", "offline", "True", "online" }, events);
        }

        [Fact]
        public void GameLogHoldsTheRunsLinesWithStackTraces()
        {
            StartGame();
            Do("click SettingsPanelController/settingsButton");
            GameLogger.Instance.LogError("[Test] 出错了");

            string log = ReadShared(GameLogger.Instance.GetLogFilePath());
            // Backslashes are turned into slashes so the pattern also matches Windows paths.
            Assert.Matches(@"Logs/GameLog_[\d_-]+\.txt$", GameLogger.Instance.GetLogFilePath().Replace('\\', '/'));
            Assert.Contains("[LOG] [GameManager] 初始化完成", log);
            Assert.Contains("[LOG] [Settings] 打开设置面板", log);
            // The error line is followed by a stack trace header and a frame naming
            // GameLogger.LogError.
            Assert.Matches(@"\[ERROR\] \[Test\] 出错了\n\[STACK TRACE\]\n.*GameLogger\.LogError", log.Replace("\r", ""));
        }

        [Fact]
        public void GameLogRemovesTheOldestFilesBeyondMaxLogFiles()
        {
            string logs = Path.Combine(Application.persistentDataPath, "Logs");
            Directory.CreateDirectory(logs);
            // old9 is written first and old0 last, 15 ms apart, so old9 is the oldest by time
            // though it sorts last by name.
            for (int i = 9; i >= 0; i--) // created newest name first: names and ages disagree
            {
                File.WriteAllText(Path.Combine(logs, $"GameLog_old{i}.txt"), "");
                Thread.Sleep(15);
            }
            StartGame();
            string[] kept = Directory.GetFiles(logs).Select(Path.GetFileName).ToArray();
            // Ten old files plus the new log make eleven; ten remain, and the oldest by time,
            // old9, is the one removed.
            Assert.Equal(10, kept.Length);
            Assert.DoesNotContain("GameLog_old9.txt", kept);
            Assert.Contains("GameLog_old0.txt", kept);
            Assert.Contains(Path.GetFileName(GameLogger.Instance.GetLogFilePath()), kept);
        }

        [Fact]
        public void AvatarsComeFromTheSceneWithTheDefaultForUnknownHeroes()
        {
            StartGame();
            var avatars = CharacterAvatarManager.Instance;
            Sprite fallback = avatars.GetDefaultAvatar();
            Assert.NotNull(fallback);
            // The ids "1" to "16" map to the scene's sprites; "17" and "" fall back to the default
            // sprite.
            Assert.Equal("Knight", avatars.GetAvatar("1").name);
            Assert.Equal("Warlock", avatars.GetAvatar("16").name);
            Assert.Same(fallback, avatars.GetAvatar("17"));
            Assert.Same(fallback, avatars.GetAvatar(""));

            var summoner = new Sprite { name = "Summoner" };
            avatars.AddAvatar("17", summoner);
            avatars.RemoveAvatar("1");
            Assert.True(avatars.HasAvatar("17"));
            Assert.Same(summoner, avatars.GetAvatar("17"));
            Assert.False(avatars.HasAvatar("1"));
            // A removed id falls back to the default sprite rather than returning null.
            Assert.Same(fallback, avatars.GetAvatar("1"));
        }

        [Fact]
        public void AvatarsIgnoreEmptyIdsAndMissingSprites()
        {
            StartGame();
            var avatars = CharacterAvatarManager.Instance;
            // A null sprite is ignored, so "2" keeps Archer; an empty id is not added, so the
            // count stays at 16.
            avatars.AddAvatar("2", null);
            avatars.AddAvatar("", new Sprite());
            Assert.Equal("Archer", avatars.GetAvatar("2").name);
            Assert.False(avatars.HasAvatar(""));
            Assert.Equal(16, avatars.GetAllAvatarIDs().Count);
        }

        /// <summary>Quits and starts the game again, as a new run with the same persistentDataPath.</summary>
        private static void Restart()
        {
            Engine.Reset();
            StartGame();
        }

        private static TMP_Dropdown Dropdown() => GameObject.Find($"{Panel}/resolutionDropdown").GetComponent<TMP_Dropdown>();

        private static void MoveServerTo(int port) =>
            typeof(ServerConfig).GetField("port", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ServerConfig.Instance, port);

        private static string ReadShared(string path)
        {
            // Opened with FileShare.ReadWrite so the read succeeds while the logger may still hold
            // the file open for writing.
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }
    }
}
