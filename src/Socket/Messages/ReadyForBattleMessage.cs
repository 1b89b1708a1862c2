using System;
namespace Summon3D.Socket.Messages {
/// <summary>
/// 准备战斗消息
/// </summary>
[Serializable]
    public class ReadyForBattleMessage {
        /// <summary>
        /// The initializer sets type, so every new instance is serialized as ready_for_battle.
        /// </summary>
        public string type = "ready_for_battle";
        public SocketReadyForBattleData data;
    }

/// <summary>
/// 准备战斗消息数据
/// </summary>
[Serializable]
    public class SocketReadyForBattleData {
        public string battleId;
        public string team; // "left" or "right"

    }
}
