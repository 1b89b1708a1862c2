/*
 * Logs a notice only; the factory maps both 'matchmaking:found' and 'match_found' to instances of
 * this class.
 */
using UnityEngine;
using Summon3D.Socket.Handlers;
namespace Summon3D.Socket.Handlers {
/// <summary>
/// 匹配成功消息处理器
/// </summary>
    public class MatchmakingFoundHandler : IMessageHandler {
        public void Handle(string json) {
            Debug.Log("🎮 匹配成功");

        }

        public string MessageType => "matchmaking:found";
    }
}
