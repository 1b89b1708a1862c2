/*
 * Sets up the networking layer. Awake creates the HTTP client, auth, scene and WebSocket managers
 * on new GameObjects when their instances are missing, then listens for login success. Each login
 * success, or a manual call, starts a WebSocket connection with the current auth token. OnDestroy
 * removes the login handler.
 */
using UnityEngine;
using Summon3D.API;

namespace Summon3D.Core
{
    public class GameManager : MonoBehaviour
    {
        private void Awake()
        {
            // Runs before the subscription so AuthAPI has a chance to exist when it is checked
            // below.
            EnsureManagersExist();
            
            if (AuthAPI.Instance != null)
            {
                AuthAPI.Instance.OnLoginSuccess += OnLoginSuccess;
            }
        }
        
        private void Start()
        {
            Debug.Log("[GameManager] 初始化完成，等待用户登录后连接WebSocket");
        }

        private void EnsureManagersExist()
        {
            if (Summon3D.API.HttpClient.Instance == null)
            {
                GameObject httpClient = new GameObject("HttpClient");
                httpClient.AddComponent<Summon3D.API.HttpClient>();
                Debug.Log("[GameManager] 创建 HttpClient");
            }

            if (AuthAPI.Instance == null)
            {
                GameObject authManager = new GameObject("AuthManager");
                authManager.AddComponent<AuthAPI>();
                Debug.Log("[GameManager] 创建 AuthManager");
            }

            if (GameSceneManager.Instance == null)
            {
                GameObject sceneManager = new GameObject("GameSceneManager");
                sceneManager.AddComponent<GameSceneManager>();
                Debug.Log("[GameManager] 创建 GameSceneManager");
            }

            if (WebSocketManager.Instance == null)
            {
                GameObject wsManager = new GameObject("WebSocketManager");
                wsManager.AddComponent<WebSocketManager>();
                Debug.Log("[GameManager] 创建 WebSocketManager");
            }
        }

        /// <summary>
        /// Declared async void so an event handler can start it; the connection is awaited here,
        /// but callers get nothing to wait on.
        /// </summary>
        private async void ConnectWebSocket()
        {
            // Skips connecting when either manager is missing or no token has been issued yet.
            if (WebSocketManager.Instance != null && 
                AuthAPI.Instance != null && 
                !string.IsNullOrEmpty(AuthAPI.Instance.Token))
            {
                Debug.Log("[GameManager] 尝试连接 WebSocket...");
                await WebSocketManager.Instance.Connect(AuthAPI.Instance.Token);
            }
        }

        private void OnLoginSuccess()
        {
            Debug.Log("[GameManager] 登录成功，开始连接WebSocket...");
            ConnectWebSocket();
        }

        public void ConnectWebSocketManually()
        {
            ConnectWebSocket();
        }

        private void OnDestroy()
        {
            if (AuthAPI.Instance != null)
            {
                // Detaches the handler so the auth manager no longer calls into this destroyed
                // object.
                AuthAPI.Instance.OnLoginSuccess -= OnLoginSuccess;
            }
        }
    }
}
