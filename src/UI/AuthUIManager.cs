/*
 * Activates exactly one of three panels at start: the main menu when skipAuthCheck is set or the
 * AuthAPI instance reports a login, otherwise the login panel. Each public Show method first hides
 * all three, so at most one panel is active after any call. Unassigned panels are skipped.
 */
using UnityEngine;
using Summon3D.Core;

namespace Summon3D.UI
{
    /// <summary>
    /// 鉴权UI管理器
    /// </summary>
    public class AuthUIManager : MonoBehaviour
    {
        [Header("Panels")]
        [SerializeField] private GameObject loginPanel;
        [SerializeField] private GameObject registerPanel;
        [SerializeField] private GameObject mainMenuPanel;
        
        [Header("Settings")]
        [SerializeField] private bool skipAuthCheck = false;

        private void Start()
        {
            InitializePanels();
        }
        
        private void InitializePanels()
        {
            // This bypasses AuthAPI entirely, so the main menu opens even when no AuthAPI instance
            // exists.
            if (skipAuthCheck)
            {
                ShowMainMenu();
                return;
            }
            
            // 检查是否已登录
            if (API.AuthAPI.Instance != null && API.AuthAPI.Instance.IsLoggedIn)
            {
                ShowMainMenu();
            }
            else
            {
                // A missing AuthAPI instance counts as logged out.
                ShowLoginPanel();
            }
        }
        
        public void ShowLoginPanel()
        {
            HideAllPanels();
            if (loginPanel != null) loginPanel.SetActive(true);
        }
        
        public void ShowRegisterPanel()
        {
            HideAllPanels();
            if (registerPanel != null) registerPanel.SetActive(true);
        }
        
        public void ShowMainMenu()
        {
            HideAllPanels();
            if (mainMenuPanel != null) mainMenuPanel.SetActive(true);
        }
        
        private void HideAllPanels()
        {
            if (loginPanel != null) loginPanel.SetActive(false);
            if (registerPanel != null) registerPanel.SetActive(false);
            if (mainMenuPanel != null) mainMenuPanel.SetActive(false);
        }
    }
}
