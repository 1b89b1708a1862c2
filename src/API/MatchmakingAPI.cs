/*
 * Sends matchmaking join and leave requests to the server over HTTP and reports each outcome
 * through an event rather than a return value. Each public method starts a coroutine that builds
 * the URL from GetBaseUrl, assembles the JSON body by hand, takes the token from AuthAPI when that
 * singleton exists, and posts through HttpClient. The response callback then raises the matching
 * event with a success flag and a message. Callers should subscribe to the events before calling,
 * because results arrive after later frames.
 */
using System;
using System.Collections;
using UnityEngine;
using Summon3D.Core;
using Summon3D.Core.DataModels;
using Summon3D.Core.ErrorHandling;

namespace Summon3D.API
{
    // 匹配系统API
    public class MatchmakingAPI : Singleton<MatchmakingAPI>
    {
        [SerializeField] private string baseURL = "https://203.0.113.10:3000/api/v1";

        // 获取动态BaseURL
        private string GetBaseUrl()
        {
            // ServerConfig wins whenever its singleton exists, so the serialized baseURL (and
            // anything set through SetBaseURL) is only used as a fallback.
            if (ServerConfig.Instance != null)
            {
                return ServerConfig.Instance.GetHttpBaseUrl();
            }
            return baseURL;
        }

        /// <summary>
        /// Arguments are the success flag, the response data (null on failure), and either a fixed
        /// text or the server's error message.
        /// </summary>
        public event Action<bool, MatchmakingJoinResponse, string> OnJoinMatchmakingResult;
        public event Action<bool, string> OnLeaveMatchmakingResult;

        // 加入匹配队列
        public void JoinMatchmaking(string userId, string[] preferredRoles)
        {
            StartCoroutine(JoinMatchmakingCoroutine(userId, preferredRoles));
        }

        private IEnumerator JoinMatchmakingCoroutine(string userId, string[] preferredRoles)
        {
            string url = GetBaseUrl() + "/matchmaking/join";
            // The roles array is inserted below as a raw JSON array, while userId is wrapped in
            // quotes.
            string rolesJson = FormatRolesArray(preferredRoles);
            string json = $"{{\"userId\":\"{userId}\",\"preferredRoles\":{rolesJson}}}";
            // Null when no AuthAPI instance exists; it is passed on to Post either way.
            string token = AuthAPI.Instance != null ? AuthAPI.Instance.Token : null;

            yield return HttpClient.Instance.Post<MatchmakingJoinResponse>(url, json, (response) =>
            {
                if (response.success)
                {
                    OnJoinMatchmakingResult?.Invoke(true, response.data, "加入匹配队列成功");
                }
                else
                {
                    // Falls back to the fixed text when either the error or its message is null.
                    OnJoinMatchmakingResult?.Invoke(false, null, response.error?.message ?? "加入匹配队列失败");
                }
            }, token);
        }

        // 离开匹配队列
        public void LeaveMatchmaking(string queueId)
        {
            StartCoroutine(LeaveMatchmakingCoroutine(queueId));
        }

        private IEnumerator LeaveMatchmakingCoroutine(string queueId)
        {
            string url = GetBaseUrl() + "/matchmaking/leave";
            string json = $"{{\"queueId\":\"{queueId}\"}}";
            string token = AuthAPI.Instance != null ? AuthAPI.Instance.Token : null;

            // The object type argument means the body of the leave response is never read; only
            // success and error are used.
            yield return HttpClient.Instance.Post<object>(url, json, (response) =>
            {
                if (response.success)
                {
                    OnLeaveMatchmakingResult?.Invoke(true, "离开匹配队列成功");
                }
                else
                {
                    OnLeaveMatchmakingResult?.Invoke(false, response.error?.message ?? "离开匹配队列失败");
                }
            }, token);
        }

        private string FormatRolesArray(string[] roles)
        {
            // Null and empty both give an empty JSON array, so the preferredRoles field is always
            // present in the request.
            if (roles == null || roles.Length == 0)
            {
                return "[]";
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("[");
            for (int i = 0; i < roles.Length; i++)
            {
                // For {"Tank","Mage"} this builds ["Tank","Mage"]; the comma is only added between
                // elements, never after the last one.
                sb.Append("\"").Append(roles[i]).Append("\"");
                if (i < roles.Length - 1)
                {
                    sb.Append(",");
                }
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// This only changes the fallback and has no effect while ServerConfig.Instance is present.
        /// </summary>
        public void SetBaseURL(string url)
        {
            baseURL = url;
        }
    }
}
