/*
 * Runs a two-step matchmaking flow in which a join request goes through MatchmakingAPI. On success
 * the panel stores the returned queue id, connects the WebSocket with the login token if needed,
 * and sends the same id over the socket. isInQueue and currentQueueId are the panel's shared
 * state; the join-result, leave-result and match-found handlers update them and then call
 * UpdateUIState, which shows whichever of the join and leave buttons fits. The loading panel shown
 * on joining stays up through a successful join and is hidden only when a match arrives or a
 * request fails.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Summon3D.Core;
using Summon3D.Core.DataModels;
using Summon3D.API;

namespace Summon3D.UI
{
    /// <summary>
    /// 匹配面板控制器
    /// 处理玩家匹配界面的交互逻辑
    /// </summary>
    public class MatchmakingPanel : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private Button joinQueueButton;
        [SerializeField] private Button leaveQueueButton;
        [SerializeField] private TextMeshProUGUI statusText;
        [SerializeField] private TextMeshProUGUI queueInfoText;
        [SerializeField] private TextMeshProUGUI estimatedTimeText;
        [SerializeField] private GameObject loadingPanel;

        /// <summary>
        /// isInQueue drives which button is visible, while currentQueueId decides whether leaving
        /// is allowed and which queue to leave.
        /// </summary>
        private bool isInQueue = false;
        private string currentQueueId;

        private void Start()
        {
            // 设置按钮监听器
            joinQueueButton.onClick.AddListener(OnJoinQueueClick);
            leaveQueueButton.onClick.AddListener(OnLeaveQueueClick);

            // 监听匹配事件
            if (MatchmakingAPI.Instance != null)
            {
                // These subscriptions depend on each singleton existing when Start runs; if one is
                // missing, its events never reach this panel.
                MatchmakingAPI.Instance.OnJoinMatchmakingResult += OnJoinResult;
                MatchmakingAPI.Instance.OnLeaveMatchmakingResult += OnLeaveResult;
            }

            // 监听WebSocket事件
            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.OnMatchFound += OnMatchFound;
            }

            // 隐藏加载面板
            ShowLoading(false);

            // 更新UI状态
            UpdateUIState();
        }

        private void OnDestroy()
        {
            // 取消监听
            joinQueueButton.onClick.RemoveListener(OnJoinQueueClick);
            leaveQueueButton.onClick.RemoveListener(OnLeaveQueueClick);

            if (MatchmakingAPI.Instance != null)
            {
                MatchmakingAPI.Instance.OnJoinMatchmakingResult -= OnJoinResult;
                MatchmakingAPI.Instance.OnLeaveMatchmakingResult -= OnLeaveResult;
            }

            if (WebSocketManager.Instance != null)
            {
                WebSocketManager.Instance.OnMatchFound -= OnMatchFound;
            }
        }

        /// <summary>
        /// 加入队列按钮点击事件
        /// </summary>
        private void OnJoinQueueClick()
        {
            // Login is checked before any UI change, so a logged-out click shows only the status
            // message.
            if (AuthAPI.Instance == null || !AuthAPI.Instance.IsLoggedIn)
            {
                ShowStatus("请先登录", Color.red);
                return;
            }

            // 显示加载状态
            ShowLoading(true);

            // 获取玩家可用的角色ID列表
            string[] preferredRoles = GetUserPreferredRoles();

            // Hides the loading panel again before returning, because it was already shown above.
            if (preferredRoles.Length == 0)
            {
                ShowLoading(false);
                ShowStatus("没有可用的角色", Color.red);
                return;
            }

            // 获取用户ID
            string userId = AuthAPI.Instance.UserId;

            // 加入匹配队列
            MatchmakingAPI.Instance.JoinMatchmaking(userId, preferredRoles);
        }

        /// <summary>
        /// 获取用户偏好角色
        /// </summary>
        private string[] GetUserPreferredRoles()
        {
            // 现在返回示例数据
            return new string[] { "hero_001", "hero_002", "hero_003" };
        }

        /// <summary>
        /// 离开队列按钮点击事件
        /// </summary>
        private void OnLeaveQueueClick()
        {
            // Leaving is gated on the stored queue id rather than on isInQueue.
            if (string.IsNullOrEmpty(currentQueueId))
            {
                ShowStatus("当前不在匹配队列中", Color.red);
                return;
            }

            // 显示加载状态
            ShowLoading(true);

            // 离开匹配队列
            MatchmakingAPI.Instance.LeaveMatchmaking(currentQueueId);
        }

        /// <summary>
        /// 加入匹配结果回调
        /// </summary>
        private async void OnJoinResult(bool success, MatchmakingJoinResponse data, string message)
        {
            // As async void handlers, the event raiser does not wait for the socket calls, and
            // UpdateUIState at the end runs only after they complete; state is set before any
            // await, so a leave click during the connection already has a queue id.
            if (success && data != null)
            {
                isInQueue = true;
                currentQueueId = data.queueId;

                ShowStatus("已进入匹配队列，等待匹配...", Color.green);
                UpdateQueueInfo(data);

                // 连接WebSocket（如果还没有连接）
                if (WebSocketManager.Instance != null && AuthAPI.Instance != null && !string.IsNullOrEmpty(AuthAPI.Instance.Token))
                {
                    // 如果WebSocket未连接，先连接
                    if (!WebSocketManager.Instance.IsConnected)
                    {
                        // Reached only when WebSocketManager, AuthAPI and a token all exist;
                        // otherwise the socket steps are skipped and the queue entry exists only
                        // through MatchmakingAPI. An open connection is reused rather than
                        // reconnected.
                        await WebSocketManager.Instance.Connect(AuthAPI.Instance.Token);
                    }

                    // 发送WebSocket消息加入匹配
                    await WebSocketManager.Instance.JoinMatchmaking(data.queueId);
                }
            }
            else
            {
                // On failure the loading panel is hidden here; on success it remains visible until
                // OnMatchFound.
                ShowLoading(false);
                ShowStatus(message, Color.red);
            }

            UpdateUIState();
        }

        /// <summary>
        /// 离开匹配结果回调
        /// </summary>
        private async void OnLeaveResult(bool success, string message)
        {
            // The loading panel is hidden first for both outcomes.
            ShowLoading(false);

            if (success)
            {
                // The id is copied because the fields are cleared before the socket leave message
                // is sent.
                string leftQueueId = currentQueueId;
                isInQueue = false;
                currentQueueId = null;

                ShowStatus("已离开匹配队列", Color.yellow);
                ClearQueueInfo();

                // 发送WebSocket消息
                if (WebSocketManager.Instance != null && WebSocketManager.Instance.IsConnected)
                {
                    // The socket leave is sent only over an already open connection, and no
                    // connection is attempted here.
                    await WebSocketManager.Instance.LeaveMatchmaking(leftQueueId);
                }
            }
            else
            {
                ShowStatus(message, Color.red);
            }

            UpdateUIState();
        }

        /// <summary>
        /// 匹配成功回调
        /// </summary>
        private async void OnMatchFound(MatchFoundData matchData)
        {
            // State is cleared and the buttons are swapped before the await, so the UI reflects
            // the match at once while the battle-room join is in flight.
            isInQueue = false;
            currentQueueId = null;

            UpdateUIState();
            ShowStatus("匹配成功！准备进入战斗...", Color.green);

            Debug.Log($"匹配成功！战斗ID: {matchData.battleId}");
            Debug.Log($"对手: {matchData.opponent?.username}");

            // 加入战斗房间
            if (WebSocketManager.Instance != null && WebSocketManager.Instance.IsConnected)
            {
                // Joining the battle room is skipped if the socket is not connected; the loading
                // panel is hidden afterwards either way.
                await WebSocketManager.Instance.JoinBattleRoom(matchData.battleId);
            }

            ShowLoading(false);
        }

        /// <summary>
        /// 更新UI状态
        /// </summary>
        private void UpdateUIState()
        {
            // Exactly one of the two buttons is active at a time.
            joinQueueButton.gameObject.SetActive(!isInQueue);
            leaveQueueButton.gameObject.SetActive(isInQueue);
        }

        /// <summary>
        /// 更新队列信息显示
        /// </summary>
        private void UpdateQueueInfo(MatchmakingJoinResponse data)
        {
            if (queueInfoText != null)
            {
                // Shows the queue id and status on two lines, and the estimated wait as a whole
                // number of seconds, so 30 is rendered with the seconds unit after it.
                queueInfoText.text = $"队列ID: {data.queueId}\n状态: {data.status}";
            }

            if (estimatedTimeText != null)
            {
                estimatedTimeText.text = $"预计等待: {data.estimatedWaitTime}秒";
            }
        }

        private void ClearQueueInfo()
        {
            if (queueInfoText != null)
            {
                queueInfoText.text = "";
            }

            if (estimatedTimeText != null)
            {
                estimatedTimeText.text = "";
            }
        }

        /// <summary>
        /// 显示状态信息
        /// </summary>
        private void ShowStatus(string message, Color color)
        {
            if (statusText != null)
            {
                statusText.text = message;
                statusText.color = color;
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
