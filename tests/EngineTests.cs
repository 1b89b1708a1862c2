/*
 * Checks two behaviours on the test engine. A singleton manager survives a scene load that
 * destroys ordinary scene objects, and a second copy removes itself. HttpClient's Post coroutine
 * reports a failed connection through its callback with success false.
 */
using Summon3D.API;
using Summon3D.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Summon3D.Tests
{
    /// <summary>The project's classes on the engine stand-in: singletons across scene loads, HTTP error paths.</summary>
    public class EngineTests : Play
    {
        [Fact]
        public void TheFirstSingletonStaysAcrossSceneLoadsAndALaterOneDestroysItself()
        {
            var first = Spawn<GameSceneManager>();
            var second = Spawn<GameSceneManager>();
            var sceneObject = new GameObject("SceneObject");
            // One step lets the managers' start-up checks run. Unity's overloaded == then reports
            // the destroyed second component as null.
            Engine.Step(0.02f);
            Assert.Same(first, GameSceneManager.Instance);
            Assert.True(second == null);

            string loaded = null;
            SceneManager.sceneLoaded += (scene, mode) => loaded = scene.name;
            // Loading the battle scene raises sceneLoaded with its name and destroys SceneObject,
            // while the first manager stays as Instance.
            first.LoadBattleScene();
            Engine.Step(0.02f);
            Assert.Equal("BattleScene", loaded);
            Assert.True(sceneObject == null);
            Assert.Same(first, GameSceneManager.Instance);

            // Destroying the surviving manager's object sets Instance back to null.
            Object.Destroy(first.gameObject);
            Engine.Step(0.02f);
            Assert.Null(GameSceneManager.Instance);
        }

        [Fact]
        public void HttpClientReportsAConnectionErrorToItsCallback()
        {
            var http = Spawn<HttpClient>();
            APIResponse<LoginData> response = null;
            // Loopback port 1 is expected to refuse the connection. The callback gets success
            // false and an error message naming the failed host connection.
            http.StartCoroutine(http.Post<LoginData>("http://127.0.0.1:1/api/v1/auth/login", "{}", r => response = r));
            Until(() => response != null, "the callback");
            Assert.False(response.success);
            Assert.StartsWith("Cannot connect to destination host", response.error.message);
        }
    }
}
