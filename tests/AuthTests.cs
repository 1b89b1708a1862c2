/*
 * Drives the login and registration screens end to end with scripted type and click commands. The
 * tests check panel visibility, local field checks, server replies, saved PlayerPrefs and the
 * WebSocket link. Most tests begin from StartGame. The auto-login test instead seeds PlayerPrefs
 * and builds its own AuthAPI first. Tests that reach the server register a fresh name from
 * NewName, so reruns never meet an account made earlier. Register fills all four register fields
 * and presses the button in one Do call, so each assertion after it reads the message from that
 * single submission.
 */
using System;
using System.Collections.Generic;
using Summon3D.API;
using Summon3D.Core;
using UnityEngine;
using Xunit;

namespace Summon3D.Tests
{
    public class AuthTests : Play
    {
        /// <summary>
        /// Builds "u" plus the first ten hex digits of a new GUID. Format N has no hyphens, so the
        /// name is eleven characters: long enough for the three-character minimum and new on each
        /// run.
        /// </summary>
        private static string NewName() => "u" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Types the fields in order, then clicks register. The confirm value is passed on its own
        /// so a test can make it differ from the password.
        /// </summary>
        private static void Register(string name, string password, string confirm, string email) =>
            Do("type RegisterPanel/usernameInput " + name, "type RegisterPanel/passwordInput " + password,
               "type RegisterPanel/confirmPasswordInput " + confirm, "type RegisterPanel/emailInput " + email,
               "click RegisterPanel/registerButton");

        [Fact]
        public void StartCreatesTheManagersAndShowsTheLoginPanel()
        {
            // Right after start all four singletons must exist and only the login panel is
            // present. GameObject.Find returns null for inactive objects, so an inactive
            // RegisterPanel counts as absent.
            StartGame();

            Assert.NotNull(HttpClient.Instance);
            Assert.NotNull(AuthAPI.Instance);
            Assert.NotNull(GameSceneManager.Instance);
            Assert.NotNull(WebSocketManager.Instance);
            Assert.NotNull(GameObject.Find("LoginPanel/loginButton"));
            Assert.Null(GameObject.Find("RegisterPanel"));
        }

        [Fact]
        public void RegisterPanelChecksItsFieldsBeforeAskingTheServer()
        {
            StartGame();
            Do("click LoginPanel/switchToRegisterButton");

            // Each submission breaks one rule while the others hold, so the message names the
            // check that fired. The messages are read right after the click with no wait, so these
            // checks run before any request is sent.
            Register("ab", "secret12", "secret12", "a@example.com");
            Assert.Equal("用户名至少需要3个字符", Text("RegisterPanel/messageText"));
            Register("abc", "short", "short", "a@example.com");
            Assert.Equal("密码至少需要6个字符", Text("RegisterPanel/messageText"));
            Register("abc", "secret12", "secret13", "a@example.com");
            Assert.Equal("两次输入的密码不一致", Text("RegisterPanel/messageText"));
            Register("abc", "secret12", "secret12", "not-an-email");
            Assert.Equal("请输入有效的邮箱地址", Text("RegisterPanel/messageText"));
        }

        [Fact]
        public void RegisterSucceedsOnceThenTheServerRefusesTheTakenName()
        {
            string name = NewName();
            StartGame();
            Do("click LoginPanel/switchToRegisterButton");
            Assert.NotNull(GameObject.Find("RegisterPanel/registerButton"));
            // Runs the engine briefly so a panel switch made on a later frame would show before
            // the login panel is checked.
            Engine.RunFor(0.1f);
            Assert.Null(GameObject.Find("LoginPanel"));                  // the login panel stays hidden

            Register(name, "secret12", "secret12", name + "@example.com");
            Until(() => Text("RegisterPanel/messageText") == "注册成功", "registration");
            // Clicking again resubmits the same values still in the inputs, so the server sees a
            // duplicate name and its error text is shown as sent.
            Do("click RegisterPanel/registerButton");
            Until(() => Text("RegisterPanel/messageText") == "username already taken: " + name, "the refusal");

            Do("click RegisterPanel/switchToLoginButton");
            Assert.Null(GameObject.Find("RegisterPanel"));
            Assert.NotNull(GameObject.Find("LoginPanel/loginButton"));
        }

        [Fact]
        public void LoginSavesTheUserAndConnectsTheWebSocket()
        {
            string name = NewName();
            var logs = new List<string>();
            // Captures every logged line so the test can wait for the connection handler's ready
            // line, which here is the sign that the WebSocket handshake finished.
            Application.logMessageReceived += (text, stack, type) => logs.Add(text);
            StartGame();
            Do("click LoginPanel/switchToRegisterButton");
            Register(name, "secret12", "secret12", name + "@example.com");
            Until(() => Text("RegisterPanel/messageText") == "注册成功", "registration");

            // An empty username and then an empty password are refused at once, in that order. The
            // wrong password goes to the server and must leave the socket unconnected.
            Do("click RegisterPanel/switchToLoginButton", "click LoginPanel/loginButton");
            Assert.Equal("请输入用户名", Text("LoginPanel/messageText"));
            Do("type LoginPanel/usernameInput " + name, "click LoginPanel/loginButton");
            Assert.Equal("请输入密码", Text("LoginPanel/messageText"));
            Do("type LoginPanel/passwordInput wrong-password", "click LoginPanel/loginButton");
            Until(() => Text("LoginPanel/messageText") == "wrong password", "the refusal");
            Assert.False(WebSocketManager.Instance.IsConnected);

            Do("type LoginPanel/passwordInput secret12", "click LoginPanel/loginButton");
            Until(() => logs.Contains("[ConnectionMessageHandler] 处理 websocket_ready_confirmed - 准备就绪"), "websocket_ready_confirmed");
            Assert.Equal("登录成功", Text("LoginPanel/messageText"));
            // After a successful login the username, user id and token are saved under these
            // PlayerPrefs keys and match what AuthAPI holds.
            Assert.Equal(name, PlayerPrefs.GetString("Username"));
            Assert.Equal(AuthAPI.Instance.UserId, PlayerPrefs.GetString("UserId"));
            Assert.Equal(AuthAPI.Instance.Token, PlayerPrefs.GetString("AuthToken"));

            // The returned task is discarded. Three seconds of engine time give any reconnect
            // logic the chance to run before the link is checked again.
            _ = WebSocketManager.Instance.Disconnect();                 // closed on purpose: no reconnect
            Engine.RunFor(3f);
            Assert.False(WebSocketManager.Instance.IsConnected);
        }

        [Fact]
        public void AutoLoginRestoresTheSavedUserAfterARestartUntilLogout()
        {
            // The saved credentials are written first and must outlast Engine.Reset, as a previous
            // session's saved login would.
            PlayerPrefs.SetString("AuthToken", "token-1");
            PlayerPrefs.SetString("UserId", "user-1");
            PlayerPrefs.SetString("Username", "dave");
            Engine.Reset();

            // The object is created inactive so that enableAutoLogin, a private field set by
            // reflection, is in place before the component's activation callbacks run. Activating
            // it afterwards lets those callbacks see the flag.
            var go = new GameObject("AuthAPI");
            go.SetActive(false);
            var auth = go.AddComponent<AuthAPI>();
            typeof(AuthAPI).GetField("enableAutoLogin", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(auth, true);
            go.SetActive(true);
            StartGame();
            // StartGame must keep this pre-built AuthAPI as the singleton rather than make
            // another. Auto-login then restores the saved name and opens the main menu panel.
            Assert.Same(auth, AuthAPI.Instance);
            Assert.True(auth.IsLoggedIn);
            Assert.Equal("dave", auth.Username);
            Assert.NotNull(GameObject.Find("AuthUIManager/mainMenuPanel"));

            // Logout clears the login state and deletes the saved token key.
            auth.Logout();
            Assert.False(auth.IsLoggedIn);
            Assert.False(PlayerPrefs.HasKey("AuthToken"));
        }
    }
}
