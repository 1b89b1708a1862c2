/*
 * Serializable message whose type defaults to 'execute_action'; its data names the battle, team,
 * acting character, action type and zero or more target ids.
 */
using System;
namespace Summon3D.Socket.Messages {
/// <summary>
/// 执行动作消息
/// </summary>
[Serializable]
    public class ExecuteActionMessage {
        public string type = "execute_action";
        public ExecuteActionData data;
    }

/// <summary>
/// 执行动作数据
/// </summary>
[Serializable]
    public class ExecuteActionData {
        public string battleId;
        public string team;
        public string characterId;
        public string actionType;
        public string[] targetIds;
    }
}
