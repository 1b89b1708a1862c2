/*
 * Serializable message whose type defaults to 'request_character_markers', with data naming the
 * battle and the character whose markers are wanted.
 */
using System;
namespace Summon3D.Socket.Messages {
/// <summary>
/// 请求角色标记消息
/// </summary>
[Serializable]
    public class RequestCharacterMarkersMessage {
        public string type = "request_character_markers";
        public RequestCharacterMarkersData data;
    }

/// <summary>
/// 请求角色标记数据
/// </summary>
[Serializable]
    public class RequestCharacterMarkersData {
        public string battleId;
        public string characterId;
    }
}
