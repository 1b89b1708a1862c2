/*
 * Tracks the client side of a ban-then-pick draft for one battle: which team acts at each step,
 * which characters are banned, picked or still available, and whether the phase is running. A
 * match-found event from WebSocketManager starts the phase. StartBPPhase then waits up to 30
 * seconds for HandleBPStateUpdate to mark a state as received before raising OnBPStateReceived.
 * The public Handle methods update the shared bpState, currentStep and isInBPPhase, then re-raise
 * each message as a C# event. Local actions are checked against the current step and sent through
 * WebSocketManager, and sending does not change bpState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Summon3D.Core;
using Summon3D.Core.DataModels;
using Summon3D.Socket.Messages;
using NativeWebSocket;

namespace Summon3D.Battle
{
    public class BPManager : Core.Singleton<BPManager>
    {
        public event Action<BPStateData> OnBPStateReceived;
        public event Action<ActionTurnData> OnActionTurn;
        public event Action<BPSelectionData> OnBPSelection;
        public event Action<string> OnBPActionError;
        public event Action<BPCompletedData> OnBPCompleted;
        public event Action<SortingStartedData> OnSortingStarted;
        public event Action<bool> OnMyTurnStarted;

        [Header("Settings")]
        [SerializeField] private string myTeam = "left";

        /// <summary>
        /// Null until StartBPPhase or HandleBPStateUpdate runs. GetCurrentTeam, GetCurrentAction,
        /// IsCharacterAvailable and HandleBPCompleted dereference it without a check.
        /// </summary>
        private BPStateData bpState;
        private string currentBattleId;
        private bool isInBPPhase;
        /// <summary>
        /// Polled by WaitForBPState. HandleBPCompleted clears it so the next match waits for a
        /// fresh state.
        /// </summary>
        private bool bpStateReceived;
        /// <summary>
        /// One-based index over the ban steps followed by the pick steps; 0 means no turn has been
        /// set.
        /// </summary>
        private int currentStep;

        private void Start()
        {
            // If WebSocketManager has no instance when Start runs, nothing is subscribed and
            // matches do not start the phase.
            RegisterSocketEvents();
        }

        protected override void OnDestroy()
        {
            UnregisterSocketEvents();
            base.OnDestroy();
        }

        private void RegisterSocketEvents()
        {
            if (WebSocketManager.Instance == null) return;

            Debug.Log("[BPManager] 注册BP事件监听器");

            WebSocketManager.Instance.OnMatchFound += HandleMatchFound;
        }

        private void UnregisterSocketEvents()
        {
            if (WebSocketManager.Instance == null) return;

            WebSocketManager.Instance.OnMatchFound -= HandleMatchFound;
        }

        private void HandleMatchFound(MatchFoundData matchData)
        {
            Debug.Log($"[BPManager] 收到匹配成功消息，开始BP阶段");
            
            // A match without team info is treated as the left team.
            string team = matchData.team?.teamId ?? "left";
            StartBPPhase(matchData.battleId, team);
        }

        public void StartBPPhase(string battleId, string team)
        {
            currentBattleId = battleId;
            myTeam = team;
            isInBPPhase = true;
            currentStep = 0;

            // A state that arrived before the match message is kept only if it has a non-empty
            // roster. Otherwise a placeholder with six-step default orders is used, so
            // GetCurrentTeam has orders to index.
            bool hasBPState = bpStateReceived && bpState != null && bpState.allCharacters != null && bpState.allCharacters.Length > 0;
            
            if (!hasBPState)
            {
                bpStateReceived = false;
                bpState = new BPStateData
                {
                    allCharacters = new string[0],
                    banOrder = new[] { "left", "right", "right", "left", "left", "right" },
                    pickOrder = new[] { "left", "right", "right", "left", "left", "right" },
                    availableCharacters = new string[0],
                    bannedCharacters = new string[0],
                    pickedCharacters = new PickedCharacters { left = new string[0], right = new string[0] }
                };
            }
            else
            {
                Debug.Log("[BPManager] 检测到已有BP状态，跳过初始化");
            }
            
            Debug.Log($"[BPManager] 开始BP阶段 - 战斗ID: {battleId}, 队伍: {team}, BP状态已接收: {bpStateReceived}");
            
            StartCoroutine(WaitForBPState());
        }

        private System.Collections.IEnumerator WaitForBPState()
        {
            Debug.Log($"[BPManager] 等待BP初始状态... 当前状态: bpStateReceived={bpStateReceived}");
            
            // Waits one frame first, so a state update handled during that frame takes the early
            // path below.
            yield return null;
            
            if (bpStateReceived)
            {
                Debug.Log("[BPManager] BP状态已存在，跳过等待");
                yield return null;
                
                AcknowledgeBPState();
                Debug.Log("[BPManager] 触发OnBPStateReceived事件");
                OnBPStateReceived?.Invoke(bpState);
                Debug.Log("[BPManager] BP状态已处理，等待服务端发送action_turn...");
                yield break;
            }
            
            float timeout = 30f;
            float elapsed = 0f;
            
            // Time.deltaTime is scaled game time, so the 30-second limit stretches when
            // Time.timeScale is lowered.
            while (!bpStateReceived && elapsed < timeout)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (!bpStateReceived)
            {
                Debug.LogError("[BPManager] 获取BP状态超时");
                // On timeout the phase ends without any event being raised, and ExecuteBPAction
                // then rejects input.
                isInBPPhase = false;
                yield break;
            }

            Debug.Log("[BPManager] BP状态已接收，发送确认...");
            AcknowledgeBPState();

            Debug.Log("[BPManager] 触发OnBPStateReceived事件");
            OnBPStateReceived?.Invoke(bpState);
        }

        /// <summary>
        /// An update with neither allCharacters nor availableCharacters, arriving while a roster is
        /// held, keeps the roster and availableCharacters and overwrites only the non-null orders,
        /// bans and picks. Any other update replaces bpState entirely.
        /// </summary>
        public void HandleBPStateUpdate(BPStateData state)
        {
            Debug.Log($"[BPManager] HandleBPStateUpdate - 接收到的allCharacters数量: {state.allCharacters?.Length ?? 0}");
            Debug.Log($"[BPManager] HandleBPStateUpdate - 接收到的availableCharacters数量: {state.availableCharacters?.Length ?? 0}");
            
            if (bpState != null && bpState.allCharacters != null && bpState.allCharacters.Length > 0)
            {
                if (state.allCharacters == null || state.allCharacters.Length == 0)
                {
                    if (state.availableCharacters == null || state.availableCharacters.Length == 0)
                    {
                        Debug.LogWarning("[BPManager] 新数据为空，保留现有allCharacters数据");
                        
                        bpState.banOrder = state.banOrder ?? bpState.banOrder;
                        bpState.pickOrder = state.pickOrder ?? bpState.pickOrder;
                        bpState.bannedCharacters = state.bannedCharacters ?? bpState.bannedCharacters;
                        bpState.pickedCharacters = state.pickedCharacters ?? bpState.pickedCharacters;
                        
                        // A missing or zero step is read as 1, the first ban slot.
                        currentStep = state.currentStep > 0 ? state.currentStep : 1;
                        bpStateReceived = true;
                        Debug.Log($"[BPManager] BP状态更新完成 - 保留allCharacters: {bpState.allCharacters.Length}, currentStep: {currentStep}");
                        return;
                    }
                }
            }
            
            bpState = state;
            bpStateReceived = true;
            currentStep = state.currentStep > 0 ? state.currentStep : 1;

            Debug.Log($"[BPManager] HandleBPStateUpdate - 更新currentStep为: {currentStep}");

            if (bpState.allCharacters == null)
            {
                Debug.LogWarning("[BPManager] allCharacters为null，初始化为空数组");
                bpState.allCharacters = new string[0];
            }

            if (bpState.availableCharacters == null)
            {
                Debug.LogWarning("[BPManager] availableCharacters为null，初始化为空数组");
                bpState.availableCharacters = new string[0];
            }

            // Example: an empty allCharacters with availableCharacters [a, b, c] gives a separate
            // allCharacters array [a, b, c].
            if (bpState.allCharacters.Length == 0 && bpState.availableCharacters.Length > 0)
            {
                Debug.Log($"[BPManager] allCharacters为空，从availableCharacters复制");
                bpState.allCharacters = new string[bpState.availableCharacters.Length];
                bpState.availableCharacters.CopyTo(bpState.allCharacters, 0);
            }

            Debug.Log($"[BPManager] BP状态更新完成 - allCharacters: {bpState.allCharacters.Length}, availableCharacters: {bpState.availableCharacters.Length}");
            Debug.Log($"[BPManager] Ban轮数: {bpState.banOrder?.Length ?? 0}, Pick轮数: {bpState.pickOrder?.Length ?? 0}");
        }

        /// <summary>
        /// Overwrites currentStep with the message's step. OnActionTurn is raised before
        /// OnMyTurnStarted, which gets true only when currentTeam equals myTeam.
        /// </summary>
        public void HandleActionTurn(ActionTurnData data)
        {
            Debug.Log($"[BPManager] HandleActionTurn - 开始处理，步骤: {data.currentStep}, 队伍: {data.currentTeam}, 动作: {data.action}");

            currentStep = data.currentStep;

            Debug.Log($"[BPManager] 行动回合 - 步骤: {data.currentStep}, 队伍: {data.currentTeam}, 动作: {data.action}, myTeam={myTeam}");

            string bannedStr = bpState?.bannedCharacters != null ? string.Join(", ", bpState.bannedCharacters) : "无";
            string pickedLeftStr = bpState?.pickedCharacters?.left != null ? string.Join(", ", bpState.pickedCharacters.left) : "无";
            string pickedRightStr = bpState?.pickedCharacters?.right != null ? string.Join(", ", bpState.pickedCharacters.right) : "无";
            Debug.Log($"[BPManager] 已Ban: {bannedStr}");
            Debug.Log($"[BPManager] 已Pick: Left[{pickedLeftStr}] Right[{pickedRightStr}]");

            Debug.Log("[BPManager] 触发OnActionTurn事件");
            OnActionTurn?.Invoke(data);

            if (data.currentTeam == myTeam)
            {
                Debug.Log("[BPManager] 触发OnMyTurnStarted(true) - 我的回合");
                OnMyTurnStarted?.Invoke(true);
            }
            else
            {
                Debug.Log("[BPManager] 触发OnMyTurnStarted(false) - 等待对手");
                OnMyTurnStarted?.Invoke(false);
            }
            
            Debug.Log("[BPManager] HandleActionTurn - 处理完成");
        }

        /// <summary>
        /// Because this is async void, callers cannot await it. The turn check uses GetCurrentTeam
        /// from the locally stored step and orders, not the team named in the last turn message.
        /// </summary>
        public async void ExecuteBPAction(string action, string characterId)
        {
            if (!isInBPPhase)
            {
                Debug.LogWarning("[BPManager] 当前不在BP阶段");
                return;
            }

            string currentTeam = GetCurrentTeam();
            if (currentTeam != myTeam)
            {
                Debug.LogWarning("[BPManager] 当前不是你的回合");
                return;
            }

            Debug.Log($"[BPManager] 执行BP操作 - {action}: {characterId}");

            if (WebSocketManager.Instance != null)
            {
                await WebSocketManager.Instance.SendBPAction(currentBattleId, myTeam, action, characterId);
            }
        }

        /// <summary>
        /// A ban appends the id to bannedCharacters and removes its first match from
        /// availableCharacters. A pick goes to the left list when team is "left", and to the right
        /// list for any other value. Empty ids and other actions change nothing, but OnBPSelection
        /// still fires whenever bpState exists.
        /// </summary>
        public void HandleBPSelection(BPSelectionData data)
        {
            Debug.Log($"[BPManager] BP选择 - {data.team} {data.action}: {data.characterId}");

            if (bpState == null)
            {
                Debug.LogError("[BPManager] HandleBPSelection - bpState为null");
                return;
            }

            // Null arrays are replaced first so the List copies below never receive null.
            if (bpState.bannedCharacters == null)
            {
                bpState.bannedCharacters = new string[0];
            }
            if (bpState.availableCharacters == null)
            {
                bpState.availableCharacters = new string[0];
            }

            if (data.action == "ban")
            {
                if (!string.IsNullOrEmpty(data.characterId))
                {
                    var bannedList = new List<string>(bpState.bannedCharacters);
                    bannedList.Add(data.characterId);
                    bpState.bannedCharacters = bannedList.ToArray();

                    var availableList = new List<string>(bpState.availableCharacters);
                    availableList.Remove(data.characterId);
                    bpState.availableCharacters = availableList.ToArray();
                }
            }
            else if (data.action == "pick" && !string.IsNullOrEmpty(data.characterId))
            {
                if (bpState.pickedCharacters == null)
                {
                    bpState.pickedCharacters = new PickedCharacters();
                }
                if (bpState.pickedCharacters.left == null)
                {
                    bpState.pickedCharacters.left = new string[0];
                }
                if (bpState.pickedCharacters.right == null)
                {
                    bpState.pickedCharacters.right = new string[0];
                }

                // Example: team "left", left [x] and id y gives left [x, y], and y is then removed
                // from availableCharacters if it is present.
                var pickedArray = data.team == "left" ? bpState.pickedCharacters.left : bpState.pickedCharacters.right;
                var pickedList = new List<string>(pickedArray);
                pickedList.Add(data.characterId);
                
                if (data.team == "left")
                {
                    bpState.pickedCharacters.left = pickedList.ToArray();
                }
                else
                {
                    bpState.pickedCharacters.right = pickedList.ToArray();
                }

                var availableList = new List<string>(bpState.availableCharacters);
                availableList.Remove(data.characterId);
                bpState.availableCharacters = availableList.ToArray();
            }

            OnBPSelection?.Invoke(data);
        }

        public void HandleBPActionError(string error)
        {
            Debug.LogError($"[BPManager] BP操作错误: {error}");
            OnBPActionError?.Invoke(error);
        }

        public void HandleBPCompleted(BPCompletedData data)
        {
            // Clearing the flag makes the next StartBPPhase build a fresh placeholder instead of
            // reusing this draft. bpState must already exist here.
            isInBPPhase = false;
            bpStateReceived = false;   // 下一场匹配重新接收BP状态
            bpState.bannedCharacters = data.bannedCharacters ?? new string[0];
            
            // Null sides become empty arrays so the string.Join logging below and
            // GetPickedCharacters callers always get arrays.
            if (data.pickedCharacters != null)
            {
                bpState.pickedCharacters = data.pickedCharacters;
                
                if (bpState.pickedCharacters.left == null)
                {
                    bpState.pickedCharacters.left = new string[0];
                }
                if (bpState.pickedCharacters.right == null)
                {
                    bpState.pickedCharacters.right = new string[0];
                }
            }
            else
            {
                bpState.pickedCharacters = new PickedCharacters
                {
                    left = new string[0],
                    right = new string[0]
                };
            }

            Debug.Log("[BPManager] BP阶段已完成");
            Debug.Log($"[BPManager] 最终Ban: {string.Join(", ", bpState.bannedCharacters)}");
            Debug.Log($"[BPManager] 最终Pick: Left[{string.Join(", ", bpState.pickedCharacters.left)}] Right[{string.Join(", ", bpState.pickedCharacters.right)}]");
            OnBPCompleted?.Invoke(data);
        }

        public void HandleSortingStarted(SortingStartedData data)
        {
            // Ends the phase independently of HandleBPCompleted, so ExecuteBPAction is rejected
            // during sorting.
            isInBPPhase = false;
            Debug.Log("[BPManager] 开始角色排序阶段");
            OnSortingStarted?.Invoke(data);
        }

        /// <summary>
        /// Sends without checking isInBPPhase, using the battle id and team from the last
        /// StartBPPhase. characterOrder must be non-null, because string.Join throws on a null
        /// array.
        /// </summary>
        public async void SubmitCharacterOrder(string[] characterOrder)
        {
            Debug.Log($"[BPManager] 提交角色顺序: {string.Join(", ", characterOrder)}");

            if (WebSocketManager.Instance != null)
            {
                await WebSocketManager.Instance.SubmitCharacterOrder(currentBattleId, myTeam, characterOrder);
            }
        }

        private void AcknowledgeBPState()
        {
            // Only logs and sends nothing, though WaitForBPState still calls it before raising
            // OnBPStateReceived.
            Debug.Log("[BPManager] BP状态确认（服务端不处理此消息，跳过发送）");
        }

        /// <summary>
        /// Steps 1 to banOrder.Length index banOrder, and the next pickOrder.Length steps index
        /// pickOrder. With the default orders, step 3 gives banOrder[2] = "right", step 8 gives
        /// pickOrder[8 - 6 - 1] = "right", and step 13 or a step of 0 or less gives "".
        /// </summary>
        private string GetCurrentTeam()
        {
            if (currentStep <= 0)
            {
                Debug.LogWarning($"[BPManager] GetCurrentTeam - currentStep为{currentStep}，无效值");
                return "";
            }

            int totalSteps = bpState.banOrder.Length + bpState.pickOrder.Length;
            
            if (currentStep <= bpState.banOrder.Length)
            {
                return bpState.banOrder[currentStep - 1];
            }

            if (currentStep <= totalSteps)
            {
                int pickIndex = currentStep - bpState.banOrder.Length - 1;
                return bpState.pickOrder[pickIndex];
            }

            return "";
        }

        /// <summary>
        /// Uses the same boundaries but without the lower check, so a step of 0 or less reports
        /// "ban".
        /// </summary>
        public string GetCurrentAction()
        {
            if (currentStep <= bpState.banOrder.Length)
            {
                return "ban";
            }
            else if (currentStep <= bpState.banOrder.Length + bpState.pickOrder.Length)
            {
                return "pick";
            }
            return "";
        }

        public bool IsCharacterAvailable(string characterId)
        {
            return Array.Exists(bpState.availableCharacters, c => c == characterId);
        }

        /// <summary>
        /// These getters return the stored arrays themselves, so changing an element changes
        /// bpState. A new empty value is returned only when nothing is stored.
        /// </summary>
        public string[] GetAvailableCharacters()
        {
            return bpState?.availableCharacters ?? new string[0];
        }

        public string[] GetAllCharacters()
        {
            return bpState?.allCharacters ?? new string[0];
        }

        public string[] GetBannedCharacters()
        {
            return bpState?.bannedCharacters ?? new string[0];
        }

        public PickedCharacters GetPickedCharacters()
        {
            return bpState?.pickedCharacters ?? new PickedCharacters { left = new string[0], right = new string[0] };
        }

        public bool IsInBPPhase => isInBPPhase;
        public string CurrentBattleId => currentBattleId;
        public string MyTeam => myTeam;
        public int CurrentStep => currentStep;
        /// <summary>
        /// This is 12 for the default placeholder and 0 while bpState is null.
        /// </summary>
        public int TotalSteps => (bpState?.banOrder?.Length ?? 0) + (bpState?.pickOrder?.Length ?? 0);
        public BPStateData GetBPState() => bpState;
    }
}
