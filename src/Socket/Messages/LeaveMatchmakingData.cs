/*
 * Serializable payload carrying only the id of the matchmaking queue.
 */
using System;
namespace Summon3D.Socket.Messages {
/// <summary>
/// 离开匹配数据
/// </summary>
[Serializable]
    public class LeaveMatchmakingData {
        public string queueId;
    }
}
