/*
 * Keeps one manager alive across scene loads. When asked, it waits a set time for the battle scene
 * to load, then tells the server through the WebSocket manager that this side is ready. The
 * coroutine handles only the delay; the message is sent by an async void method that checks for a
 * WebSocket manager and a battle id, then awaits the send. Because that method is async void, the
 * coroutine does not wait for the send, and exceptions from it are not returned to the caller.
 */
using System;
using System.Collections;
using UnityEngine;
using Summon3D.Core;
using Summon3D.Core.DataModels;

namespace Summon3D.Managers
{
    public class BattleReadyManager : MonoBehaviour
    {
        public static BattleReadyManager Instance { get; private set; }

        /// <summary>
        /// Seconds to wait after StartBattleReadyProcess before the ready message goes out.
        /// </summary>
        [SerializeField]
        private float sceneLoadWaitTime = 2.0f;

        private void Awake()
        {
            // The first instance becomes the singleton and survives scene changes; later copies
            // destroy their GameObject.
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
                Debug.Log("[BattleReadyManager] Awake - 初始化完成，设置DontDestroyOnLoad");
            }
            else
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public void StartBattleReadyProcess(string battleId, string myTeam)
        {
            Debug.Log($"[BattleReadyManager] StartBattleReadyProcess - battleId={battleId}, myTeam={myTeam}");
            StartCoroutine(BattleReadyCoroutine(battleId, myTeam));
        }

        private IEnumerator BattleReadyCoroutine(string battleId, string myTeam)
        {
            Debug.Log("[BattleReadyManager] BattleReadyCoroutine - 协程开始");
            Debug.Log($"[BattleReadyManager] 等待{sceneLoadWaitTime}秒...");

            yield return new WaitForSeconds(sceneLoadWaitTime);

            Debug.Log("[BattleReadyManager] 等待完成，准备发送ready_for_battle");
            // Returns at its first await, so the end log below can appear before the send
            // completes.
            SendReadyForBattle(battleId, myTeam);

            Debug.Log("[BattleReadyManager] BattleReadyCoroutine - 协程结束");
        }

        private async void SendReadyForBattle(string battleId, string myTeam)
        {
            Debug.Log("[BattleReadyManager] SendReadyForBattle - 开始发送准备就绪消息");

            if (WebSocketManager.Instance == null)
            {
                Debug.LogError("[BattleReadyManager] WebSocketManager为null，无法发送准备就绪消息");
                return;
            }

            // Nothing is sent without a WebSocket manager and a non-empty battle id; myTeam is
            // passed through as given.
            if (string.IsNullOrEmpty(battleId))
            {
                Debug.LogError("[BattleReadyManager] battleId为null，无法发送准备就绪消息");
                return;
            }

            var readyData = new ReadyForBattleData
            {
                battleId = battleId,
                team = myTeam
            };

            Debug.Log($"[BattleReadyManager] SendReadyForBattle - 调用WebSocketManager.SendReadyForBattle, battleId={battleId}, team={myTeam}");
            await WebSocketManager.Instance.SendReadyForBattle(readyData);

            Debug.Log($"[BattleReadyManager] 发送准备就绪消息完成: team={myTeam}");
        }
    }
}
