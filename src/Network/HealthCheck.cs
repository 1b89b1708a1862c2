/*
 * Polls a server health endpoint over HTTP on a repeating coroutine and tracks whether the last
 * check succeeded. Start launches HealthCheckRoutine, which runs CheckHealthOnce, waits
 * checkInterval seconds and repeats until StopHealthCheck or OnDestroy stops it. Each check
 * resolves the URL, sends a GET, parses the JSON body into HealthResponse and sets
 * isServerHealthy. The three events fire only when that flag differs from its value before the
 * check. CheckOnce runs an extra check alongside the loop, and both write the same flag.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Summon3D.Core;

namespace Summon3D.Network
{
    /// <summary>
    /// 服务器健康检查工具
    /// 定期检查服务端是否可用
    /// </summary>
    public class HealthCheck : MonoBehaviour
    {
        [Header("健康检查配置")]
        [SerializeField] private string healthCheckUrl = "https://203.0.113.10:3000/health";
        /// <summary>
        /// Measured from the end of one check to the start of the next, so a request that times out
        /// after 5 s gives an effective period of about 35 s.
        /// </summary>
        [SerializeField] private float checkInterval = 30f; // 每30秒检查一次
        /// <summary>
        /// Seconds; cast to int before use, so fractions are dropped, e.g. 5.9 becomes 5.
        /// </summary>
        [SerializeField] private float timeout = 5f;
        /// <summary>
        /// When false, or when no ServerConfig instance exists, GetHealthCheckUrl returns the
        /// serialized healthCheckUrl instead.
        /// </summary>
        [SerializeField] private bool useServerConfig = true; // 使用ServerConfig的配置

        [Header("事件")]
        public Action<bool> OnHealthStatusChanged; // 健康状态改变事件
        public Action OnServerOnline; // 服务器上线事件
        public Action OnServerOffline; // 服务器离线事件

        /// <summary>
        /// Starts false, so a successful first check counts as a change and fires
        /// OnHealthStatusChanged(true) and OnServerOnline, while a failing first check fires
        /// nothing.
        /// </summary>
        private bool isServerHealthy = false;
        /// <summary>
        /// Holds only the looping routine; the coroutine started by CheckOnce is not stored here.
        /// </summary>
        private Coroutine checkCoroutine;

        private string GetHealthCheckUrl()
        {
            // 优先使用ServerConfig的配置
            if (useServerConfig && ServerConfig.Instance != null)
            {
                return ServerConfig.Instance.GetHealthCheckUrl();
            }
            return healthCheckUrl;
        }

        /// <summary>
        /// 健康状态
        /// </summary>
        public bool IsServerHealthy => isServerHealthy;

        private void Start()
        {
            StartHealthCheck();
        }

        private void OnDestroy()
        {
            StopHealthCheck();
        }

        /// <summary>
        /// 开始健康检查
        /// </summary>
        public void StartHealthCheck()
        {
            // Stopping the old loop first keeps repeated calls from running two polling loops at
            // once.
            if (checkCoroutine != null)
            {
                StopCoroutine(checkCoroutine);
            }
            checkCoroutine = StartCoroutine(HealthCheckRoutine());
        }

        /// <summary>
        /// 停止健康检查
        /// </summary>
        public void StopHealthCheck()
        {
            if (checkCoroutine != null)
            {
                StopCoroutine(checkCoroutine);
                // Cleared so the null check reflects that no loop is running.
                checkCoroutine = null;
            }
        }

        /// <summary>
        /// 立即进行一次检查
        /// </summary>
        public void CheckOnce()
        {
            // Not stored in checkCoroutine, so StopHealthCheck does not cancel it; it can overlap
            // a loop check, and whichever finishes last sets the flag.
            StartCoroutine(CheckHealthOnce());
        }

        /// <summary>
        /// 健康检查协程
        /// </summary>
        private IEnumerator HealthCheckRoutine()
        {
            while (true)
            {
                // Yielding the nested enumerator makes the loop wait until the request and any
                // event dispatch finish before the interval wait starts.
                yield return CheckHealthOnce();
                yield return new WaitForSeconds(checkInterval);
            }
        }

        /// <summary>
        /// 进行一次健康检查
        /// </summary>
        private IEnumerator CheckHealthOnce()
        {
            string url = GetHealthCheckUrl();
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.timeout = (int)timeout;

                Debug.Log($"[HealthCheck] 检查服务端健康状态: {url}");

                yield return request.SendWebRequest();

                // Read after the response arrives, so a concurrent check that finished in the
                // meantime is the baseline for the change test.
                bool wasHealthy = isServerHealthy;

                if (request.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        string responseText = request.downloadHandler.text;
                        HealthResponse response = JsonUtility.FromJson<HealthResponse>(responseText);
                        
                        // All three conditions must hold: success true, a data object, and status
                        // exactly "ok"; a body of {"success":true,"data":{"status":"degraded"}}
                        // counts as unhealthy and is logged as a warning.
                        isServerHealthy = response.success && response.data != null && response.data.status == "ok";

                        if (isServerHealthy)
                        {
                            Debug.Log($"[HealthCheck] 服务端健康 - 版本: {response.data.version}, 时间: {response.data.timestamp}");
                        }
                        else
                        {
                            Debug.LogWarning($"[HealthCheck] 服务端状态异常: {responseText}");
                        }
                    }
                    catch (Exception e)
                    {
                        // A body that fails to parse counts as unhealthy, the same as a transport
                        // or HTTP failure below.
                        Debug.LogError($"[HealthCheck] 解析响应失败: {e.Message}");
                        isServerHealthy = false;
                    }
                }
                else
                {
                    Debug.LogError($"[HealthCheck] 健康检查失败: {request.error}");
                    isServerHealthy = false;
                }

                // 状态改变时触发事件
                if (wasHealthy != isServerHealthy)
                {
                    // The generic event fires before the specific online or offline one, and
                    // IsServerHealthy already holds the new value when each runs.
                    OnHealthStatusChanged?.Invoke(isServerHealthy);

                    if (isServerHealthy)
                    {
                        OnServerOnline?.Invoke();
                    }
                    else
                    {
                        OnServerOffline?.Invoke();
                    }
                }
            }
        }

        /// <summary>
        /// 健康检查响应数据结构
        /// </summary>
        [System.Serializable]
        private class HealthResponse
        {
            /// <summary>
            /// Field names must match the response JSON keys exactly for JsonUtility to fill them.
            /// </summary>
            public bool success;
            public HealthData data;
            public object error;
        }

        [System.Serializable]
        private class HealthData
        {
            public string status;
            public long timestamp;
            public string version;
            public string websocket;
            public string matchmaking;
        }
    }
}
