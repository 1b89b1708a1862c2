/*
 * Validates a registration form on the client, then passes the trimmed username, the raw password
 * and the trimmed email to AuthAPI.Instance.Register and waits for the OnRegisterResult event to
 * report back. The loading panel is shown before the request and hidden when the result arrives.
 * Failures are shown in red and success in green. Button listeners and the auth event subscription
 * are added in Start and removed in OnDestroy. The login button switches panels either through the
 * AuthUIManager or by toggling GameObjects directly.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Summon3D.Core;
using Summon3D.API;

namespace Summon3D.UI
{
    /// <summary>
    /// 注册面板控制器 - 负责用户注册功能
    /// 包含：用户名输入、密码输入、确认密码、邮箱输入、注册按钮
    /// </summary>
    public class RegisterPanel : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private TMP_InputField usernameInput;
        [SerializeField] private TMP_InputField passwordInput;
        [SerializeField] private TMP_InputField confirmPasswordInput;
        [SerializeField] private TMP_InputField emailInput;
        [SerializeField] private Button registerButton;
        [SerializeField] private Button switchToLoginButton;
        [SerializeField] private TextMeshProUGUI messageText;
        [SerializeField] private GameObject loadingPanel;
        
        [Header("Panel References")]
        [SerializeField] private GameObject loginPanel;
        /// <summary>
        /// Optional; when assigned it takes over the switch to the login panel, otherwise
        /// loginPanel is activated directly.
        /// </summary>
        [SerializeField] private AuthUIManager authUIManager; // 认证面板管理器
        
        private void OnEnable()
        {
            Debug.Log("[RegisterPanel] 注册面板已显示");
        }

        private void OnDisable()
        {
            Debug.Log("[RegisterPanel] 注册面板已隐藏");
        }
        
        private void Start()
        {
            Debug.Log("[RegisterPanel] 注册面板初始化完成");
            
            // 绑定按钮事件
            registerButton.onClick.AddListener(OnRegisterClick);
            switchToLoginButton.onClick.AddListener(OnSwitchToLogin);
            
            // 绑定认证系统事件
            if (AuthAPI.Instance != null)
            {
                // The subscription is made only here, so if AuthAPI.Instance does not exist yet
                // when Start runs, registration results never reach this panel.
                AuthAPI.Instance.OnRegisterResult += OnRegisterResult;
            }
            
            // 初始化UI状态
            ClearMessage();
        }
        
        private void OnDestroy()
        {
            // 移除事件监听
            registerButton.onClick.RemoveListener(OnRegisterClick);
            switchToLoginButton.onClick.RemoveListener(OnSwitchToLogin);
            
            if (AuthAPI.Instance != null)
            {
                AuthAPI.Instance.OnRegisterResult -= OnRegisterResult;
            }
        }
        
        /// <summary>
        /// 注册按钮点击事件
        /// </summary>
        private void OnRegisterClick()
        {
            // Username and email are trimmed, but the passwords are compared exactly as typed, so
            // leading or trailing spaces count toward the six-character minimum and must match in
            // both fields.
            string username = usernameInput.text.Trim();
            string password = passwordInput.text;
            string confirmPassword = confirmPasswordInput.text;
            string email = emailInput.text.Trim();
            
            // 验证输入
            if (string.IsNullOrEmpty(username))
            {
                ShowMessage("请输入用户名", Color.red);
                return;
            }
            
            if (username.Length < 3)
            {
                ShowMessage("用户名至少需要3个字符", Color.red);
                return;
            }
            
            if (string.IsNullOrEmpty(password))
            {
                ShowMessage("请输入密码", Color.red);
                return;
            }
            
            if (password.Length < 6)
            {
                ShowMessage("密码至少需要6个字符", Color.red);
                return;
            }
            
            if (password != confirmPassword)
            {
                ShowMessage("两次输入的密码不一致", Color.red);
                return;
            }
            
            if (string.IsNullOrEmpty(email))
            {
                ShowMessage("请输入邮箱", Color.red);
                return;
            }
            
            if (!IsValidEmail(email))
            {
                ShowMessage("请输入有效的邮箱地址", Color.red);
                return;
            }
            
            // 显示加载中
            ShowLoading(true);
            
            // 发送注册请求
            AuthAPI.Instance.Register(username, password, email);
        }
        
        /// <summary>
        /// 注册结果回调
        /// </summary>
        private void OnRegisterResult(bool success, string message)
        {
            // The loading panel is hidden for both outcomes, so after a failed request the form is
            // usable again with the returned message shown in red.
            ShowLoading(false);
            
            if (success)
            {
                ShowMessage(message, Color.green);
                
                OnRegisterSuccess();
            }
            else
            {
                ShowMessage(message, Color.red);
            }
        }
        
        /// <summary>
        /// 注册成功
        /// </summary>
        private void OnRegisterSuccess()
        {
            Debug.Log($"注册成功，欢迎 {AuthAPI.Instance.Username}");
        }
        
        /// <summary>
        /// 切换到登录面板
        /// </summary>
        private void OnSwitchToLogin()
        {
            Debug.Log("[RegisterPanel] 切换到登录面板");
            
            // 如果有AuthUIManager，让它处理面板切换
            if (authUIManager != null)
            {
                authUIManager.ShowLoginPanel();
            }
            else
            {
                // 否则直接切换
                gameObject.SetActive(false);
                // This panel was deactivated just above, which triggers OnDisable; the login panel
                // is shown only if one is assigned, otherwise neither panel is left visible.
                if (loginPanel != null)
                {
                    loginPanel.SetActive(true);
                }
            }
        }
        
        /// <summary>
        /// 验证邮箱格式
        /// </summary>
        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                // MailAddress throws for unparseable input, which the catch turns into false;
                // comparing Address to the input also rejects strings that parse only with a
                // display name and angle brackets, because Address then holds just the part inside
                // the brackets.
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// 显示消息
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
        /// 清除消息
        /// </summary>
        private void ClearMessage()
        {
            if (messageText != null)
            {
                // Only the text is cleared; the color from the last ShowMessage stays on the
                // component.
                messageText.text = "";
            }
        }
        
        /// <summary>
        /// 显示/隐藏加载中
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
