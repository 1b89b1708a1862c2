/*
 * Checks the typed credentials, shows a loading panel and sends them through AuthAPI.Login. The
 * outcome comes back on AuthAPI's OnLoginResult event, which hides the loading panel and shows the
 * returned message in green or red. The event handler and both button listeners are attached once
 * in Start and removed only in OnDestroy, so they stay attached while this panel is hidden in
 * favour of the register panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Summon3D.Core;
using Summon3D.API;

namespace Summon3D.UI
{
    /// <summary>
    /// 登录面板控制器
    /// 处理用户登录界面的交互逻辑
    /// </summary>
    public class LoginPanel : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TMP_InputField usernameInput;
        [SerializeField] private TMP_InputField passwordInput;
        [SerializeField] private Button loginButton;
        [SerializeField] private Button switchToRegisterButton;
        [SerializeField] private TextMeshProUGUI messageText;
        [SerializeField] private GameObject loadingPanel;

        [Header("Panel References")]
        [SerializeField] private GameObject registerPanel;

        private void OnEnable()
        {
            Debug.Log("[LoginPanel] 登录面板已显示");
        }

        private void OnDisable()
        {
            Debug.Log("[LoginPanel] 登录面板已隐藏");
        }

        private void Start()
        {
            Debug.Log("[LoginPanel] 登录面板初始化完成");

            // 设置按钮监听器
            loginButton.onClick.AddListener(OnLoginClick);
            switchToRegisterButton.onClick.AddListener(OnSwitchToRegister);

            // 监听登录结果
            if (AuthAPI.Instance != null)
            {
                // The subscription happens only if AuthAPI exists when Start runs; otherwise no
                // login result reaches this panel and the loading panel shown on login is not
                // hidden by it.
                AuthAPI.Instance.OnLoginResult += OnLoginResult;
            }

            // 清空提示信息
            ClearMessage();
        }

        private void OnDestroy()
        {
            // 取消监听
            loginButton.onClick.RemoveListener(OnLoginClick);
            switchToRegisterButton.onClick.RemoveListener(OnSwitchToRegister);

            if (AuthAPI.Instance != null)
            {
                AuthAPI.Instance.OnLoginResult -= OnLoginResult;
            }
        }

        /// <summary>
        /// 登录按钮点击事件
        /// </summary>
        private void OnLoginClick()
        {
            // 验证输入
            string username = usernameInput.text.Trim();
            // The username is trimmed, so whitespace-only input counts as empty, while the
            // password is sent exactly as typed, spaces included.
            string password = passwordInput.text;

            if (string.IsNullOrEmpty(username))
            {
                ShowMessage("请输入用户名", Color.red);
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowMessage("请输入密码", Color.red);
                return;
            }

            // 显示加载状态
            ShowLoading(true);

            // 发起登录请求
            AuthAPI.Instance.Login(username, password);
        }

        /// <summary>
        /// 登录结果回调
        /// </summary>
        private void OnLoginResult(bool success, string message)
        {
            // Hides the loading panel that OnLoginClick showed, for both outcomes.
            ShowLoading(false);

            if (success)
            {
                // The success text comes from the result message, not from this panel.
                ShowMessage(message, Color.green);
                // 登录成功处理
                OnLoginSuccess();
            }
            else
            {
                ShowMessage(message, Color.red);
            }
        }

        /// <summary>
        /// 登录成功处理
        /// </summary>
        private void OnLoginSuccess()
        {
            // Reads Username from AuthAPI after a successful result; apart from this log nothing
            // else happens on success here.
            Debug.Log($"登录成功，欢迎 {AuthAPI.Instance.Username}");
        }

        /// <summary>
        /// 切换到注册面板
        /// </summary>
        private void OnSwitchToRegister()
        {
            Debug.Log("[LoginPanel] 切换到注册面板");
            // Deactivates this panel first; the register panel is shown only if it is assigned,
            // otherwise this panel simply hides.
            gameObject.SetActive(false);
            if (registerPanel != null)
            {
                registerPanel.SetActive(true);
            }
        }

        /// <summary>
        /// 显示提示信息
        /// </summary>
        private void ShowMessage(string message, Color color)
        {
            if (messageText != null)
            {
                messageText.text = message;
                messageText.color = color;
            }
        }

        /// <summary>
        /// 清空提示信息
        /// </summary>
        private void ClearMessage()
        {
            if (messageText != null)
            {
                messageText.text = "";
            }
        }

        /// <summary>
        /// 显示加载状态
        /// </summary>
        private void ShowLoading(bool show)
        {
            if (loadingPanel != null)
            {
                loadingPanel.SetActive(show);
            }
        }
    }
}
