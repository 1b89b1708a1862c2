using UnityEngine;
using UnityEngine.SceneManagement;

namespace Summon3D.Core
{
    /// <summary>
    /// 场景切换管理器
    /// </summary>
    public class GameSceneManager : Singleton<GameSceneManager>
    {
        public void LoadBattleScene() => LoadScene("BattleScene");

        public void LoadResultScene() => LoadScene("ResultScene");

        public void LoadMainMenu() => LoadScene("MainMenu");

        /// <summary>
        /// The name must match a scene in the build settings. This manager survives the load
        /// because its Singleton base marks it DontDestroyOnLoad.
        /// </summary>
        private void LoadScene(string sceneName)
        {
            Debug.Log($"[GameSceneManager] 加载场景: {sceneName}");
            SceneManager.LoadScene(sceneName);
        }
    }
}
