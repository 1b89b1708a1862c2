using System;

namespace Summon3D.Core.DataModels
{
    /// <summary>
    /// Unity serialization fills these classes by field name. Each name must stay identical to its
    /// incoming key, because a renamed field is silently left at its default.
    /// </summary>
    [Serializable]
    public class MatchFoundData
    {
        public string battleId;
        public TeamData team;
        public OpponentData opponent;
    }

    [Serializable]
    public class TeamData
    {
        public string teamId;
        public PlayerData[] players;
    }

    [Serializable]
    public class PlayerData
    {
        public string userId;
        public string username;
        public string role;
    }

    [Serializable]
    public class OpponentData
    {
        public string userId;
        public string username;
        public int level;
    }

    [Serializable]
    public class BPStateData
    {
        public string[] allCharacters;
        public string[] banOrder;
        public string[] pickOrder;
        public string[] availableCharacters;
        public string[] bannedCharacters;
        public PickedCharacters pickedCharacters;
        public int currentStep;
    }

    /// <summary>
    /// Shared by BPStateData and BPCompletedData, so a change to it alters both messages.
    /// </summary>
    [Serializable]
    public class PickedCharacters
    {
        public string[] left;
        public string[] right;
    }

    [Serializable]
    public class ActionTurnData
    {
        public string battleId;
        public string currentTeam;
        public string action;
        public int currentStep;
        public string message;
    }

    [Serializable]
    public class BPCompletedData
    {
        public string battleId;
        public string[] bannedCharacters;
        public PickedCharacters pickedCharacters;
    }

    [Serializable]
    public class SortingStartedData
    {
        public string battleId;
        public string message;
    }

    [Serializable]
    public class SortingCompletedData
    {
        public string battleId;
        public string message;
        public string[] leftOrder;
        public string[] rightOrder;
    }

    [Serializable]
    public class BattleStartedData
    {
        public string battleId;
        public string message;
    }

    [Serializable]
    public class SortingData
    {
        public string[] characterOrder;
    }

    [Serializable]
    public class ReadyForBattleData
    {
        public string battleId;
        /// <summary>
        /// A free-form string. CharacterBattleData.GetTeamSide treats anything other than "left" as
        /// Right.
        /// </summary>
        public string team;
    }

    [Serializable]
    public class MatchmakingJoinResponse
    {
        public string queueId;
        public string status;
        public int estimatedWaitTime;
    }
}
