/*
 * Builds a resolution dropdown from the monitor's reported modes and applies fullscreen and
 * resolution changes to Screen at once. These are persisted in PlayerPrefs under Fullscreen,
 * ResolutionWidth and ResolutionHeight, and the cloud toggle is forwarded to ServerConfig. Awake
 * fills availableResolutions before LoadSettings, which can only apply a saved size found in that
 * list. Listeners are attached in OnEnable and detached in OnDisable, so isOn and value
 * assignments made during Awake do not fire the handlers, while the same assignments from an
 * enabled component do. Opening the panel reloads the saved values.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using Summon3D.Core;
using System.Collections.Generic;

namespace Summon3D.UI
{
    /// <summary>
    /// 设置面板控制器 - 负责游戏设置的UI管理
    /// 包含：全屏切换、分辨率调整（自动适配当前显示器）、本地/云端服务器切换
    /// </summary>
    public class SettingsPanelController : MonoBehaviour
    {
        [Header("UI 引用")]
        [Tooltip("设置按钮（点击打开/关闭设置面板）")]
        [SerializeField] private Button settingsButton;
        [Tooltip("设置面板")]
        [SerializeField] private GameObject settingsPanel;
        
        [Header("显示设置")]
        [SerializeField] private Toggle fullscreenToggle;
        [SerializeField] private TMP_Dropdown resolutionDropdown;
        [SerializeField] private Button autoFitButton; // 自动适配显示器按钮
        
        [Header("网络设置")]
        [SerializeField] private Toggle cloudServerToggle;

        // 可用分辨率列表
        private List<Resolution> availableResolutions = new List<Resolution>();
        
        #region 生命周期方法
        
        private void Awake()
        {
            // Order matters: the list built here is what LoadSettings searches when restoring the
            // saved resolution.
            InitializeUI();
            LoadSettings();
        }
        
        private void OnEnable()
        {
            RegisterEvents();
        }
        
        private void OnDisable()
        {
            UnregisterEvents();
        }
        
        #endregion
        
        #region 初始化
        
        private void InitializeUI()
        {
            // 默认隐藏设置面板
            if (settingsPanel != null)
            {
                settingsPanel.SetActive(false);
            }
            
            // 初始化分辨率下拉框（使用显示器支持的分辨率）
            InitializeResolutionDropdown();
        }
        
        /// <summary>
        /// 初始化分辨率下拉框
        /// 使用显示器支持的分辨率
        /// </summary>
        private void InitializeResolutionDropdown()
        {
            // Without a dropdown the list stays empty, so LoadSettings never re-applies a saved
            // resolution.
            if (resolutionDropdown == null) return;
            
            // 获取显示器支持的分辨率
            Resolution[] resolutions = Screen.resolutions;
            
            // 移除重复的分辨率
            availableResolutions.Clear();
            HashSet<string> addedResolutions = new HashSet<string>();
            
            // Walking backwards and keeping the first size seen keeps, for each width and height,
            // the last matching entry of Screen.resolutions; for example two 1920x1080 entries at
            // different refresh rates leave only the later one. The Reverse below restores the
            // original relative order of the kept entries.
            for (int i = resolutions.Length - 1; i >= 0; i--)
            {
                string resString = resolutions[i].width + "x" + resolutions[i].height;
                if (!addedResolutions.Contains(resString))
                {
                    addedResolutions.Add(resString);
                    availableResolutions.Add(resolutions[i]);
                }
            }
            
            // 反转列表
            availableResolutions.Reverse();
            
            // 添加到下拉框
            List<string> options = new List<string>();
            // Stays 0, the first option, when the monitor's current size is not among the entries.
            int currentIndex = 0;
            
            for (int i = 0; i < availableResolutions.Count; i++)
            {
                Resolution res = availableResolutions[i];
                string option = res.width + " x " + res.height;
                options.Add(option);
                
                // 选中当前分辨率
                if (res.width == Screen.currentResolution.width && 
                    res.height == Screen.currentResolution.height)
                {
                    currentIndex = i;
                }
            }
            
            resolutionDropdown.ClearOptions();
            resolutionDropdown.AddOptions(options);
            // Assigned in Awake before OnEnable attaches OnResolutionChanged, so this selection
            // does not trigger a SetResolution.
            resolutionDropdown.value = currentIndex;
            resolutionDropdown.RefreshShownValue();
        }
        
        #endregion
        
        #region 事件注册
        
        private void RegisterEvents()
        {
            if (settingsButton != null)
            {
                settingsButton.onClick.AddListener(OnSettingsButtonClick);
            }
            
            if (fullscreenToggle != null)
            {
                fullscreenToggle.onValueChanged.AddListener(OnFullscreenToggleChanged);
            }
            
            if (resolutionDropdown != null)
            {
                resolutionDropdown.onValueChanged.AddListener(OnResolutionChanged);
            }
            
            if (autoFitButton != null)
            {
                autoFitButton.onClick.AddListener(OnAutoFitButtonClick);
            }
            
            if (cloudServerToggle != null)
            {
                cloudServerToggle.onValueChanged.AddListener(OnCloudServerToggleChanged);
            }
        }
        
        private void UnregisterEvents()
        {
            if (settingsButton != null)
            {
                settingsButton.onClick.RemoveListener(OnSettingsButtonClick);
            }
            
            if (fullscreenToggle != null)
            {
                fullscreenToggle.onValueChanged.RemoveListener(OnFullscreenToggleChanged);
            }
            
            if (resolutionDropdown != null)
            {
                resolutionDropdown.onValueChanged.RemoveListener(OnResolutionChanged);
            }
            
            if (autoFitButton != null)
            {
                autoFitButton.onClick.RemoveListener(OnAutoFitButtonClick);
            }
            
            if (cloudServerToggle != null)
            {
                cloudServerToggle.onValueChanged.RemoveListener(OnCloudServerToggleChanged);
            }
        }
        
        #endregion
        
        #region 按钮事件
        
        /// <summary>
        /// 设置按钮点击事件（打开/关闭设置面板）
        /// </summary>
        private void OnSettingsButtonClick()
        {
            if (settingsPanel != null)
            {
                // The panel's own active state is the only open flag, so each click inverts it.
                bool isOpen = !settingsPanel.activeSelf;
                settingsPanel.SetActive(isOpen);
                
                if (isOpen)
                {
                    // 打开设置面板时加载设置
                    LoadSettings();
                    Debug.Log("[Settings] 打开设置面板");
                }
                else
                {
                    Debug.Log("[Settings] 关闭设置面板");
                }
            }
        }
        
        #endregion
        
        #region 显示设置事件
        
        /// <summary>
        /// 全屏切换事件
        /// </summary>
        private void OnFullscreenToggleChanged(bool isFullscreen)
        {
            // The Screen change and the saved flag are written together; LoadSettings and
            // AutoFitToDisplay read the Fullscreen key back as 1 or 0.
            Screen.fullScreen = isFullscreen;
            
            // 保存设置
            PlayerPrefs.SetInt("Fullscreen", isFullscreen ? 1 : 0);
            PlayerPrefs.Save();
            
            Debug.Log($"[Settings] 全屏模式: {isFullscreen}");
        }
        
        /// <summary>
        /// 分辨率变化事件
        /// </summary>
        private void OnResolutionChanged(int index)
        {
            // Indices outside the list are ignored, including every index when the list is empty;
            // the current Screen.fullScreen is kept when the size changes.
            if (index >= 0 && index < availableResolutions.Count)
            {
                Resolution selectedResolution = availableResolutions[index];
                Screen.SetResolution(selectedResolution.width, selectedResolution.height, Screen.fullScreen);
                
                // 保存设置
                PlayerPrefs.SetInt("ResolutionWidth", selectedResolution.width);
                PlayerPrefs.SetInt("ResolutionHeight", selectedResolution.height);
                PlayerPrefs.Save();
                
                Debug.Log($"[Settings] 分辨率: {selectedResolution.width}x{selectedResolution.height}");
            }
        }
        
        /// <summary>
        /// 自动适配显示器按钮点击事件
        /// </summary>
        private void OnAutoFitButtonClick()
        {
            AutoFitToDisplay();
        }
        
        #endregion
        
        #region 网络设置事件
        
        /// <summary>
        /// 云端服务器切换事件
        /// ToggleOn: 本地服务器 -> 云端服务器
        /// ToggleOff: 云端服务器 -> 本地服务器
        /// </summary>
        private void OnCloudServerToggleChanged(bool useCloud)
        {
            // 更新ServerConfig
            if (ServerConfig.Instance != null)
            {
                // The choice is not written to PlayerPrefs here; LoadSettings reads it back from
                // ServerConfig.Instance.useCloudServer instead.
                ServerConfig.Instance.SetUseCloudServer(useCloud);
            }
            
            Debug.Log($"[Settings] 使用云端服务器: {useCloud}");
        }
        
        #endregion
        
        #region 公共方法
        
        /// <summary>
        /// 自动适配到当前显示器分辨率
        /// </summary>
        public void AutoFitToDisplay()
        {
            // Takes the size from Screen.currentResolution and the fullscreen flag from the saved
            // Fullscreen key, falling back to the live Screen.fullScreen when nothing is saved.
            Resolution native = Screen.currentResolution;
            Screen.SetResolution(native.width, native.height, PlayerPrefs.GetInt("Fullscreen", Screen.fullScreen ? 1 : 0) == 1);
            
            // 更新下拉框选中项
            if (resolutionDropdown != null)
            {
                // If the size matches an entry, setting value while listeners are attached also
                // fires OnResolutionChanged, which sets the same resolution and saves the same
                // keys again; with no match the dropdown keeps its old selection while the new
                // size is still saved below.
                for (int i = 0; i < availableResolutions.Count; i++)
                {
                    if (availableResolutions[i].width == native.width && 
                        availableResolutions[i].height == native.height)
                    {
                        resolutionDropdown.value = i;
                        resolutionDropdown.RefreshShownValue();
                        break;
                    }
                }
            }
            
            // 保存设置
            PlayerPrefs.SetInt("ResolutionWidth", native.width);
            PlayerPrefs.SetInt("ResolutionHeight", native.height);
            PlayerPrefs.Save();
            
            Debug.Log($"[Settings] 自动适配显示器: {native.width}x{native.height}");
        }
        
        /// <summary>
        /// 加载设置
        /// </summary>
        private void LoadSettings()
        {
            // 加载全屏设置
            bool savedFullscreen = PlayerPrefs.GetInt("Fullscreen", Screen.fullScreen ? 1 : 0) == 1;
            if (fullscreenToggle != null)
            {
                fullscreenToggle.isOn = savedFullscreen;
            }
            // The saved flag is applied to Screen even when no toggle is assigned; with no saved
            // key the current Screen.fullScreen is the default, so nothing changes.
            Screen.fullScreen = savedFullscreen;
            
            // 加载分辨率设置
            int savedWidth = PlayerPrefs.GetInt("ResolutionWidth", Screen.currentResolution.width);
            // Both defaults come from Screen.currentResolution, so on a first run the dropdown
            // moves to the monitor's current size if that size is listed.
            int savedHeight = PlayerPrefs.GetInt("ResolutionHeight", Screen.currentResolution.height);
            
            // 查找匹配的分辨率并设置下拉框
            for (int i = 0; i < availableResolutions.Count; i++)
            {
                // The resolution is applied only when the saved size is in availableResolutions;
                // otherwise the screen and dropdown are left untouched.
                if (availableResolutions[i].width == savedWidth && 
                    availableResolutions[i].height == savedHeight)
                {
                    if (resolutionDropdown != null)
                    {
                        resolutionDropdown.value = i;
                        resolutionDropdown.RefreshShownValue();
                    }
                    Screen.SetResolution(savedWidth, savedHeight, savedFullscreen);
                    break;
                }
            }
            
            // 加载服务器设置
            if (ServerConfig.Instance != null)
            {
                // The cloud toggle mirrors ServerConfig; when ServerConfig.Instance is null the
                // toggle keeps its previous state.
                bool useCloud = ServerConfig.Instance.useCloudServer;
                if (cloudServerToggle != null)
                {
                    cloudServerToggle.isOn = useCloud;
                }
            }
            
            Debug.Log("[Settings] 设置已加载");
        }
        
        /// <summary>
        /// 保存所有设置
        /// </summary>
        public void SaveAllSettings()
        {
            // Only flushes PlayerPrefs to storage; the handlers above already call Save after each
            // of their writes.
            PlayerPrefs.Save();
            Debug.Log("[Settings] 所有设置已保存");
        }
        
        /// <summary>
        /// 重置为默认设置
        /// </summary>
        public void ResetToDefault()
        {
            // 显示设置重置为自动适配
            if (fullscreenToggle != null)
            {
                // Setting isOn may fire OnFullscreenToggleChanged when enabled; the explicit
                // Screen and PlayerPrefs writes below still apply when no toggle is assigned or
                // listeners are detached. The Fullscreen key must be 1 before AutoFitToDisplay
                // runs, because that method reads it to choose fullscreen.
                fullscreenToggle.isOn = true;
            }
            Screen.fullScreen = true;
            PlayerPrefs.SetInt("Fullscreen", 1);
            
            // 自动适配到当前显示器
            AutoFitToDisplay();
            
            // 服务器设置重置为云端服务器
            if (ServerConfig.Instance != null)
            {
                // The cloud setting is reset only when ServerConfig.Instance exists;
                // SetUseCloudServer is also called directly, so the reset applies even when the
                // toggle is missing or its change does not fire the handler.
                bool defaultUseCloud = true;
                if (cloudServerToggle != null)
                {
                    cloudServerToggle.isOn = defaultUseCloud;
                }
                ServerConfig.Instance.SetUseCloudServer(defaultUseCloud);
            }
            
            PlayerPrefs.Save();
            Debug.Log("[Settings] 已重置为默认设置");
        }
        
        #endregion
    }
}
