/*
 * Handles account login, registration and logout against an HTTP API, and keeps the returned
 * token, user id and user name both in memory and in PlayerPrefs. AuthAPI builds each JSON body by
 * hand and takes the base URL from ServerConfig when that singleton exists. It then yields to
 * HttpClient.Post inside a coroutine. HttpClient sends the request with UnityWebRequest, turns
 * either the reply or the failure into an APIResponse, and passes it to a callback. AuthAPI's
 * callback stores the credentials before raising its events, so listeners already see the new
 * Token and IsLoggedIn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Summon3D.Core;

namespace Summon3D.API
{
    /// <summary>
    /// Every reply body is parsed into this envelope; AuthAPI reads data when success is true and
    /// error when it is false.
    /// </summary>
    [Serializable]
    public class APIResponse<T>
    {
        public bool success;
        public T data;
        public APIError error;
    }

    [Serializable]
    public class APIError
    {
        public string message;
        public int code;
    }

    [Serializable]
    public class LoginData
    {
        public string token;
        public string userId;
        public string username;
    }

    [Serializable]
    public class RegisterData
    {
        public string token;
        public string userId;
        public string username;
    }

    /// <summary>
    /// A null or empty token is what IsLoggedIn treats as logged out.
    /// </summary>
    public class AuthAPI : Core.Singleton<AuthAPI>
    {
        [SerializeField] private string baseURL = "https://203.0.113.10:3000/api/v1";
        /// <summary>
        /// When true, Awake reloads the last saved credentials, so IsLoggedIn can be true before
        /// any request. When false, the saved values stay in PlayerPrefs but are not read.
        /// </summary>
        [SerializeField] private bool enableAutoLogin = false;

        private string token;
        private string userId;
        private string username;

        /// <summary>
        /// ServerConfig wins whenever its instance exists, so the serialized baseURL and SetBaseURL
        /// only take effect when it does not.
        /// </summary>
        private string GetBaseUrl()
        {
            if (Core.ServerConfig.Instance != null)
            {
                return Core.ServerConfig.Instance.GetHttpBaseUrl();
            }
            return baseURL;
        }

        public string Token => token;
        public string UserId => userId;
        public string Username => username;
        public bool IsLoggedIn => !string.IsNullOrEmpty(token);

        public event Action<bool, string> OnLoginResult;
        public event Action<bool, string> OnRegisterResult;
        public event Action OnLoginSuccess;
        public event Action OnLogout;

        protected override void Awake()
        {
            base.Awake();
            if (enableAutoLogin)
            {
                LoadSavedCredentials();
            }
        }

        private void LoadSavedCredentials()
        {
            token = PlayerPrefs.GetString("AuthToken", "");
            userId = PlayerPrefs.GetString("UserId", "");
            username = PlayerPrefs.GetString("Username", "");
        }

        private void SaveCredentials()
        {
            // Null fields are written as empty strings, which is also what LoadSavedCredentials
            // reads back for absent keys.
            PlayerPrefs.SetString("AuthToken", token ?? "");
            PlayerPrefs.SetString("UserId", userId ?? "");
            PlayerPrefs.SetString("Username", username ?? "");
            PlayerPrefs.Save();
        }

        private void ClearCredentials()
        {
            PlayerPrefs.DeleteKey("AuthToken");
            PlayerPrefs.DeleteKey("UserId");
            PlayerPrefs.DeleteKey("Username");
            PlayerPrefs.Save();
        }

        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var builder = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (ch < ' ') builder.Append("\\u").Append(((int)ch).ToString("x4"));
                        else builder.Append(ch);
                        break;
                }
            }
            return builder.ToString();
        }

        public void Login(string username, string password)
        {
            StartCoroutine(LoginCoroutine(username, password));
        }

        private IEnumerator LoginCoroutine(string username, string password)
        {
            string url = GetBaseUrl() + "/auth/login";
            // Because the body is concatenated by hand, every user-supplied value must pass
            // through EscapeJson for the body to stay valid JSON.
            string jsonBody = "{\"username\":\"" + EscapeJson(username) + "\",\"password\":\"" + EscapeJson(password) + "\"}";

            // Yielding the enumerator runs the request as a nested coroutine, so this coroutine
            // ends only after the callback below has run.
            yield return HttpClient.Instance.Post<LoginData>(url, jsonBody, (response) =>
            {
                if (response.success)
                {
                    token = response.data.token;
                    userId = response.data.userId;
                    this.username = response.data.username;
                    // Credentials are persisted whatever enableAutoLogin is set to; that flag only
                    // controls whether Awake reads them back.
                    SaveCredentials();
                    OnLoginResult?.Invoke(true, "登录成功");
                    OnLoginSuccess?.Invoke();
                }
                else
                {
                    // If no error object was parsed, or it has no message, a fixed failure text is
                    // reported instead.
                    OnLoginResult?.Invoke(false, response.error?.message ?? "登录失败");
                }
            });
        }

        public void Register(string username, string password, string email)
        {
            StartCoroutine(RegisterCoroutine(username, password, email));
        }

        private IEnumerator RegisterCoroutine(string username, string password, string email)
        {
            string url = GetBaseUrl() + "/auth/register";
            string jsonBody = "{\"username\":\"" + EscapeJson(username) + "\",\"password\":\"" + EscapeJson(password) + "\",\"email\":\"" + EscapeJson(email) + "\"}";

            yield return HttpClient.Instance.Post<RegisterData>(url, jsonBody, (response) =>
            {
                if (response.success)
                {
                    token = response.data.token;
                    userId = response.data.userId;
                    this.username = response.data.username;
                    SaveCredentials();
                    // Registration stores the returned token like a login does, but it raises only
                    // OnRegisterResult and not OnLoginSuccess.
                    OnRegisterResult?.Invoke(true, "注册成功");
                }
                else
                {
                    OnRegisterResult?.Invoke(false, response.error?.message ?? "注册失败");
                }
            });
        }

        /// <summary>
        /// Memory and PlayerPrefs are cleared before OnLogout fires, so listeners already see
        /// IsLoggedIn as false.
        /// </summary>
        public void Logout()
        {
            token = null;
            userId = null;
            username = null;
            ClearCredentials();
            OnLogout?.Invoke();
        }

        public void SetBaseURL(string url)
        {
            baseURL = url;
        }
    }

    public class HttpClient : Core.Singleton<HttpClient>
    {
        /// <summary>
        /// Invokes callback once, with either the parsed body or a failure response; the request is
        /// disposed after that. A null or empty jsonBody sends no body and no Content-Type header,
        /// and an empty token sends no Authorization header.
        /// </summary>
        public IEnumerator SendRequest<T>(string url, string method, string jsonBody, Action<APIResponse<T>> callback, string token = null)
        {
            using (UnityWebRequest request = new UnityWebRequest(url, method))
            {
                if (!string.IsNullOrEmpty(jsonBody))
                {
                    byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody);
                    request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    request.SetRequestHeader("Content-Type", "application/json");
                }

                if (!string.IsNullOrEmpty(token))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + token);
                }

                // The buffer handler is attached on every request so both the success and error
                // paths can read downloadHandler.text.
                request.downloadHandler = new DownloadHandlerBuffer();

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.Success)
                {
                    HandleSuccessResponse(request.downloadHandler.text, callback);
                }
                else
                {
                    HandleErrorResponse(request, callback);
                }
            }
        }

        private void HandleSuccessResponse<T>(string responseText, Action<APIResponse<T>> callback)
        {
            APIResponse<T> response;
            try
            {
                // A parse exception becomes a failure response carrying the exception text, so
                // callers only need to branch on success.
                response = JsonUtility.FromJson<APIResponse<T>>(responseText);
            }
            catch (Exception e)
            {
                callback.Invoke(new APIResponse<T> { success = false, error = new APIError { message = "解析响应失败: " + e.Message } });
                return;
            }
            callback.Invoke(response);
        }

        private void HandleErrorResponse<T>(UnityWebRequest request, Action<APIResponse<T>> callback)
        {
            // Starts from the transport error text and replaces it with the server's error.message
            // when the error body parses and holds an error object. Parse failures are swallowed,
            // which keeps the transport text. A null message passes through and is handled by
            // AuthAPI's fallback.
            string errorMessage = request.error;
            try
            {
                var apiResponse = JsonUtility.FromJson<APIResponse<object>>(request.downloadHandler.text);
                if (apiResponse.error != null)
                {
                    errorMessage = apiResponse.error.message;
                }
            }
            catch {}

            callback.Invoke(new APIResponse<T> { success = false, error = new APIError { message = errorMessage } });
        }

        public IEnumerator Post<T>(string url, string jsonBody, Action<APIResponse<T>> callback, string token = null)
        {
            // Post and Get only fix the HTTP method; Get never sends a body.
            return SendRequest(url, "POST", jsonBody, callback, token);
        }

        public IEnumerator Get<T>(string url, Action<APIResponse<T>> callback, string token = null)
        {
            return SendRequest(url, "GET", null, callback, token);
        }
    }
}
