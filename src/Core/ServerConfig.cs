using UnityEngine;

namespace Summon3D.Core
{
    /// <summary>
    /// 服务器地址配置：本地服务器（本机）或云端服务器，选择保存在 PlayerPrefs
    /// </summary>
    public class ServerConfig : Singleton<ServerConfig>
    {
        private const string UseCloudServerKey = "UseCloudServer";

        [SerializeField] private string cloudHost = "203.0.113.10";
        [SerializeField] private string localHost = "127.0.0.1";
        [SerializeField] private int port = 3000;

        public bool useCloudServer = false;

        /// <summary>
        /// A saved choice overrides the Inspector value. The Inspector value is used only as the
        /// default before anything has been saved.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            useCloudServer = PlayerPrefs.GetInt(UseCloudServerKey, useCloudServer ? 1 : 0) == 1;
        }

        private string Host => (useCloudServer ? cloudHost : localHost) + ":" + port;

        // 云端服务器走加密连接（https/wss），本机服务器不出本机
        private string SchemeSuffix => useCloudServer ? "s" : "";

        public string GetHttpBaseUrl() => "http" + SchemeSuffix + "://" + Host + "/api/v1";

        public string GetWebSocketUrl() => "ws" + SchemeSuffix + "://" + Host + "/ws";

        public string GetHealthCheckUrl() => "http" + SchemeSuffix + "://" + Host + "/health";

        /// <summary>
        /// Save writes the preference at once so the choice persists. URLs built after this call
        /// use the newly selected host.
        /// </summary>
        public void SetUseCloudServer(bool useCloud)
        {
            useCloudServer = useCloud;
            PlayerPrefs.SetInt(UseCloudServerKey, useCloud ? 1 : 0);
            PlayerPrefs.Save();
            Debug.Log($"[ServerConfig] 使用{(useCloud ? "云端" : "本地")}服务器: {GetHttpBaseUrl()}");
        }
    }
}
