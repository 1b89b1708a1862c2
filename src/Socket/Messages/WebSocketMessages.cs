/*
 * Defines the serializable message shapes sent and received over the battle WebSocket. They are
 * plain classes with public fields, and most pair a type string with a nested data object. The
 * classes for websocket_ready, join_battle, bp_action, submit_character_order, join_matchmaking
 * and leave_matchmaking preset their type string; the rest leave type unset. The fields describe
 * matchmaking, bans and picks, each team's character order and the start of a battle.
 */
using System;
using UnityEngine;

namespace Summon3D.Socket.Messages
{
    /// <summary>
    /// 通用消息解析
    /// </summary>
    [Serializable]
    public class GenericMessage
    {
        /// <summary>
        /// Holds type together with flat fields that also appear in several data classes, such as
        /// team, action, characterId, currentTeam and currentStep. It has no data wrapper, so those
        /// fields are only filled when they sit at the top level of a message.
        /// </summary>
        public string type;
        public string battleId;
        public string team;
        public string action;
        public string characterId;
        public string currentTeam;
        public int currentStep;
        public string message;
    }

    /// <summary>
    /// WebSocket 就绪消息
    /// </summary>
    [Serializable]
    public class WebSocketReadyMessage
    {
        /// <summary>
        /// Type is preset, so a new instance needs only its timestamp set.
        /// </summary>
        public string type = "websocket_ready";
        public long timestamp;
    }

    /// <summary>
    /// 加入战斗消息
    /// </summary>
    [Serializable]
    public class JoinBattleMessage
    {
        /// <summary>
        /// Type is preset; only data.battleId has to be filled before sending.
        /// </summary>
        public string type = "join_battle";
        public JoinBattleData data;
    }

    [Serializable]
    public class JoinBattleData
    {
        public string battleId;
    }

    /// <summary>
    /// 匹配成功消息
    /// </summary>
    [Serializable]
    public class MatchFoundMessage
    {
        public string type;
        public SocketMatchFoundData data;
    }

    [Serializable]
    public class SocketMatchFoundData
    {
        public string battleId;
        public RoomData room;
        /// <summary>
        /// users appears both here and inside room. They are two separate fields with no link
        /// between them.
        /// </summary>
        public UserData[] users;
        public string team;
        /// <summary>
        /// Has the same fields as UserData but is a separate class, so the two cannot be assigned
        /// to each other.
        /// </summary>
        public SocketOpponentData opponent;
        public string message;
    }

    [Serializable]
    public class RoomData
    {
        public string battleId;
        public long createdAt;
        public UserData[] users;
        public GameStateData gameState;
        /// <summary>
        /// The room's own list of available characters, separate from the lists in the state
        /// messages.
        /// </summary>
        public string[] availableCharacters;
    }

    [Serializable]
    public class UserData
    {
        public string userId;
        public string username;
        public string team;
        public string[] preferredRoles;
    }

    [Serializable]
    public class SocketOpponentData
    {
        public string userId;
        public string username;
        public string team;
        public string[] preferredRoles;
    }

    /// <summary>
    /// BP状态消息
    /// </summary>
    [Serializable]
    public class BPStateMessage
    {
        public string type;
        public SocketBPStateData data;
    }

    [Serializable]
    public class SocketBPStateData
    {
        public string battleId;
        /// <summary>
        /// bpState is a plain string; this class places no limit on its values.
        /// </summary>
        public string bpState;
        public int currentStep;
        public string[] bannedCharacters;
        public SocketPickedCharacters pickedCharacters;
        public string[] availableCharacters;
        public string[] banOrder;
        public string[] pickOrder;
    }

    [Serializable]
    public class SocketPickedCharacters
    {
        /// <summary>
        /// One array per team, under the names "left" and "right". These match the team strings
        /// that SortingUIManager compares.
        /// </summary>
        public string[] left;
        public string[] right;
    }

    /// <summary>
    /// BP状态更新消息
    /// </summary>
    [Serializable]
    public class BPStateUpdatedMessage
    {
        /// <summary>
        /// Unlike BPStateMessage, this update carries its fields at the top level with no data
        /// wrapper, and it has no bpState or currentStep.
        /// </summary>
        public string type;
        public string battleId;
        public string[] availableCharacters;
        public string[] banOrder;
        public string[] pickOrder;
        public string[] bannedCharacters;
        public SocketPickedCharacters pickedCharacters;
    }

    /// <summary>
    /// 行动回合消息
    /// </summary>
    [Serializable]
    public class ActionTurnMessage
    {
        public string type;
        public SocketActionTurnData data;
    }

    [Serializable]
    public class SocketActionTurnData
    {
        public string battleId;
        public string currentTeam;
        public string action;
        /// <summary>
        /// currentStep appears both here and in GenericMessage, so the same step value can be read
        /// either way.
        /// </summary>
        public int currentStep;
        public string message;
    }

    /// <summary>
    /// BP选择消息
    /// </summary>
    [Serializable]
    public class BPSelectionMessage
    {
        public string type;
        public BPSelectionData data;
    }

    [Serializable]
    public class BPSelectionData
    {
        public string battleId;
        public string team;
        public string action;
        /// <summary>
        /// characterId together with team and action identifies a single ban or pick.
        /// </summary>
        public string characterId;
        public string message;
    }

    /// <summary>
    /// BP操作错误消息
    /// </summary>
    [Serializable]
    public class BPActionErrorMessage
    {
        public string type;
        public BPActionErrorData data;
    }

    [Serializable]
    public class BPActionErrorData
    {
        /// <summary>
        /// Carries only an error string. It has the same shape as SocketErrorData but is a separate
        /// class.
        /// </summary>
        public string error;
    }

    /// <summary>
    /// BP完成消息
    /// </summary>
    [Serializable]
    public class BPCompletedMessage
    {
        public string type;
        public SocketBPCompletedData data;
    }

    [Serializable]
    public class SocketBPCompletedData
    {
        public string battleId;
        /// <summary>
        /// The final bans and picks, using the same types as the BP state data.
        /// </summary>
        public string[] bannedCharacters;
        public SocketPickedCharacters pickedCharacters;
    }

    /// <summary>
    /// 排序开始消息
    /// </summary>
    [Serializable]
    public class SortingStartedMessage
    {
        public string type;
        public SocketSortingStartedData data;
    }

    [Serializable]
    public class SocketSortingStartedData
    {
        public string battleId;
        public string message;
    }

    /// <summary>
    /// 排序完成消息
    /// </summary>
    [Serializable]
    public class SortingCompletedMessage
    {
        public string type;
        public SocketSortingCompletedData data;
    }

    [Serializable]
    public class SocketSortingCompletedData
    {
        public string battleId;
        public string message;
        /// <summary>
        /// Each team's order of character ids. It is the same array shape that
        /// SubmitCharacterOrderData.characterOrder carries.
        /// </summary>
        public string[] leftOrder;
        public string[] rightOrder;
    }

    /// <summary>
    /// 战斗开始消息
    /// </summary>
    [Serializable]
    public class BattleStartedMessage
    {
        public string type;
        public SocketBattleStartedData data;
    }

    [Serializable]
    public class SocketBattleStartedData
    {
        public string battleId;
        public string message;
    }

    /// <summary>
    /// Prepare 完成消息
    /// </summary>
    [Serializable]
    public class PrepareCompletedMessage
    {
        /// <summary>
        /// Has no type field and no data wrapper, so it matches a payload whose fields sit at the
        /// top level.
        /// </summary>
        public string battleId;
        public string[] leftOrder;
        public string[] rightOrder;
    }

    /// <summary>
    /// 游戏状态数据
    /// </summary>
    [Serializable]
    public class GameStateData
    {
        public string phase;
        public int currentStep;
        public string currentTeam;
        public string[] banOrder;
        public string[] pickOrder;
        public string[] bannedCharacters;
        public SocketPickedCharacters pickedCharacters;
        /// <summary>
        /// characterOrder reuses the left/right layout of SocketPickedCharacters, but in its own
        /// class.
        /// </summary>
        public CharacterOrderData characterOrder;
    }

    [Serializable]
    public class CharacterOrderData
    {
        public string[] left;
        public string[] right;
    }

    /// <summary>
    /// 错误消息
    /// </summary>
    [Serializable]
    public class SocketErrorMessage
    {
        public string type;
        public SocketErrorData data;
    }

    [Serializable]
    public class SocketErrorData
    {
        public string error;
    }

    /// <summary>
    /// BP 操作发送消息
    /// </summary>
    [Serializable]
    public class BPActionSendMessage
    {
        /// <summary>
        /// Type is preset; data must carry the battle id, the team, the action and the character
        /// id.
        /// </summary>
        public string type = "bp_action";
        public BPActionSendData data;
    }

    [Serializable]
    public class BPActionSendData
    {
        public string battleId;
        public string team;
        public string action;
        public string characterId;
    }

    /// <summary>
    /// 提交角色排序消息
    /// </summary>
    [Serializable]
    public class SubmitCharacterOrderMessage
    {
        public string type = "submit_character_order";
        public SubmitCharacterOrderData data;
    }

    [Serializable]
    public class SubmitCharacterOrderData
    {
        public string battleId;
        public string team;
        /// <summary>
        /// The array's order is the order being submitted.
        /// </summary>
        public string[] characterOrder;
    }

    /// <summary>
    /// 加入匹配消息
    /// </summary>
    [Serializable]
    public class JoinMatchmakingMessage
    {
        public string type = "join_matchmaking";
        public JoinMatchmakingData data;
    }

    [Serializable]
    public class JoinMatchmakingData
    {
        /// <summary>
        /// queueId is the only matchmaking parameter carried.
        /// </summary>
        public string queueId;
    }

    /// <summary>
    /// 离开匹配消息
    /// </summary>
    [Serializable]
    public class LeaveMatchmakingMessage
    {
        public string type = "leave_matchmaking";
        /// <summary>
        /// Type is preset to leave_matchmaking.
        /// </summary>
        public LeaveMatchmakingData data;
    }
}
