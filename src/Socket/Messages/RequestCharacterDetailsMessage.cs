/*
 * Serializable message whose type defaults to 'request_character_details', with data naming the
 * battle and the character whose details are wanted.
 */
using System;
namespace Summon3D.Socket.Messages {
/// <summary>
/// 请求角色详情消息
/// </summary>
[Serializable]
    public class RequestCharacterDetailsMessage {
        public string type = "request_character_details";
        public RequestCharacterDetailsData data;
    }

/// <summary>
/// 请求角色详情数据
/// </summary>
[Serializable]
    public class RequestCharacterDetailsData {
        public string battleId;
        public string characterId;
    }
}
