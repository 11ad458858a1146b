/*
 * Data carriers for the online mode: lobby and slot state, client requests, match start, move
 * commands, the steps of a battle, full state snapshots, and disconnect and reconnect messages.
 * Each class is marked [Serializable], holds only public fields and has no methods. Several fields
 * keep enum values as plain ints (phase, botDifficulty, the card fields), while OnlineMoveCommand
 * keeps commandType as the CommandType enum. Field initializers such as protocolVersion and the -1
 * defaults apply only when an object is constructed.
 */
using System;
using System.Collections.Generic;

namespace BraleMex.Online
{
    [Serializable]
    public class OnlinePlayerSlotInfo
    {
        public int slotIndex;
        public int playerIndex;
        public int teamId;
        public bool isBot;
        public ulong clientId;
        public string playerName;
        public bool isConnected;
        public bool isReady;
        public bool isHost;
        public bool hasReservation;
        public int remainingReservationSeconds;
        public bool isMobile;
        /// <summary>
        /// Defaults to -1 instead of 0, so a newly created slot does not look as if it had color
        /// index 0.
        /// </summary>
        public int colorIndex = -1;
    }

    [Serializable]
    public class OnlineLobbyState
    {
        public string matchId;
        public string roomCode;
        /// <summary>
        /// Both lists start empty rather than null, so a freshly constructed state can be iterated
        /// or appended to at once.
        /// </summary>
        public List<OnlinePlayerSlotInfo> humanSlots = new List<OnlinePlayerSlotInfo>();
        public List<string> botNames = new List<string>();
        public bool matchStarted;
        public MatchConfig config;
        public int botDifficulty;
        /// <summary>
        /// Set from OnlineProtocol.ProtocolVersion, currently 5, each time an object is
        /// constructed, so every new state carries that number unless it is overwritten.
        /// </summary>
        public int protocolVersion = OnlineProtocol.ProtocolVersion;
    }

    [Serializable]
    public class SwitchSlotRequestData
    {
        public string matchId;
        public int targetSlotIndex;
    }

    [Serializable]
    public class UpdateSlotColorRequestData
    {
        public string matchId;
        public int slotIndex;
        public int colorIndex;
    }

    [Serializable]
    public class SwapSlotColorsRequestData
    {
        public string matchId;
        public int slotA;
        public int slotB;
    }

    /// <summary>
    /// Carries the same rule fields as StartMatchData (team names, conquest and army limits, and
    /// the four allow and prototype flags), keyed by matchId.
    /// </summary>
    [Serializable]
    public class UpdateRoomRulesRequestData
    {
        public string matchId;
        public string teamAName;
        public string teamBName;
        public int maxConquestsPerTurn;
        public int maxArmyPerTerritory;
        public bool allowDistantFortify;
        public bool allowDraftAid;
        public bool allowSkillDice;
        public bool isCombatCardPrototype;
    }

    [Serializable]
    public class JoinRequestData
    {
        public string roomCode;
        public string playerName;
        public string reconnectToken;
        public bool isMobile;
        public int protocolVersion = OnlineProtocol.ProtocolVersion;
    }

    /// <summary>
    /// assignedSlot and assignedPlayerIndex are separate numbers, and OnlineSavedSession likewise
    /// stores slotIndex and playerIndex apart.
    /// </summary>
    [Serializable]
    public class JoinResponseData
    {
        public bool success;
        public string errorMessage;
        public int assignedSlot;
        public int assignedPlayerIndex;
        public string reconnectToken;
        public OnlineLobbyState lobbyState;
    }

    /// <summary>
    /// Per-player data travels as separate arrays (names, teams, bot flags, colors, bot levels).
    /// The class has no check that their lengths agree, so whoever fills it must keep them in step
    /// by player position.
    /// </summary>
    [Serializable]
    public class StartMatchData
    {
        public string matchId;
        public int botDifficulty;
        public string[] playerNames;
        public int[] playerTeams;
        public bool[] playerIsBot;
        public string teamAName;
        public string teamBName;
        public int[] playerColors;
        public int maxConquestsPerTurn;
        public int maxArmyPerTerritory;
        public int saveVersion;
        public bool allowDistantFortify;
        public bool allowDraftAid;
        public bool allowSkillDice;
        public bool isCombatCardPrototype;
        public int[] playerBotLevels;

        // Katılan oyuncuların ilk snapshot'ı
        public OnlineStateSnapshot initialSnapshot;
    }

    /// <summary>
    /// One class serves every CommandType, so the fields a given command does not set keep their
    /// defaults of 0, false or null.
    /// </summary>
    [Serializable]
    public class OnlineMoveCommand
    {
        public string matchId;
        public string commandId;
        public int playerIndex;
        public int expectedRevision;
        public CommandType commandType;
        public int sourceRegion;
        public int targetRegion;
        public int amount;
        public int[] cardIndices;
        public int requestedAttackDice;
        public float attackerTimingValue;
        /// <summary>
        /// A separate flag is needed because a float field always holds some number, so
        /// attackerTimingValue alone cannot show whether a timing was given.
        /// </summary>
        public bool hasAttackerTiming;
        public float attackerElapsedSeconds;
        public int combatCard;
    }

    /// <summary>
    /// Gathers both sides of one pending battle under a battleId: regions and troop counts, each
    /// side's dice and timing choices with the attackerCommitted and defenderCommitted flags, each
    /// side's Focus and Precision stocks, and per-side timing parameters.
    /// </summary>
    [Serializable]
    public class OnlineBattlePrepareData
    {
        public string matchId;
        public string battleId;
        public int revision;
        public int source;
        public int target;
        public int attacker;
        public int defender;
        public int sourceTroops;
        public int targetTroops;
        public float timeoutSeconds;
        public float timingInitialPhase;
        public int requestedAttackDice;
        public float attackerTimingValue;
        public bool attackerSkillSuccess;
        public int attackerBonus;
        public int attackerCard;
        public int defenderCard;
        public float hostElapsedSeconds;
        public bool attackerCommitted;
        public bool defenderCommitted;
        public int requestedDefenseDice;
        public float defenderTimingValue;
        public int defenderBonus;
        
        public int attackerFocusStock;
        public int attackerPrecisionStock;
        public int defenderFocusStock;
        public int defenderPrecisionStock;
        public bool isCombatCardPrototypeMatch;
        /// <summary>
        /// The frequency fields start at CombatSkillConfig.BaseFrequency and the zone multipliers
        /// at 1f rather than 0, so an object built without setting them still carries non-zero
        /// timing values.
        /// </summary>
        public float timingFrequency = CombatSkillConfig.BaseFrequency;
        public float zoneMultiplier = 1f;
        public float attackerFrequency = CombatSkillConfig.BaseFrequency;
        public float attackerInitialPhase;
        public float attackerZoneMultiplier = 1f;
        public float defenderFrequency = CombatSkillConfig.BaseFrequency;
        public float defenderInitialPhase;
        public float defenderZoneMultiplier = 1f;
        public bool attackerIsMobile;
        public bool defenderIsMobile;
    }

    [Serializable]
    public class OnlineSelectCombatCardData
    {
        public string matchId;
        public string battleId;
        public int cardType; // CombatCardType
    }

    /// <summary>
    /// Identifies the choosing side by playerIndex and isAttacker, and carries that side's two
    /// stock counts and three timing values in one message.
    /// </summary>
    [Serializable]
    public class OnlineSelectCombatCardResponseData
    {
        public string battleId;
        public int playerIndex;
        public bool isAttacker;
        public int cardType;
        public int remainingFocusStock;
        public int remainingPrecisionStock;
        public float newFrequency;
        public float newZoneMultiplier;
        public float newInitialPhase;
    }

    [Serializable]
    public class OnlineAttackInputData
    {
        public string matchId;
        public string battleId;
        public int playerIndex;
        public int requestedAttackDice;
        public float attackerTimingValue;
        public bool hasAttackerTiming;
        public float attackerElapsedSeconds;
        public int cardUsed;
        public int attackerBonus;
    }

    /// <summary>
    /// The defender counterpart of OnlineAttackInputData, field for field.
    /// </summary>
    [Serializable]
    public class OnlineDefenseInputData
    {
        public string matchId;
        public string battleId;
        public int playerIndex;
        public int requestedDefenseDice;
        public float defenderTimingValue;
        public bool hasDefenderTiming;
        public float defenderElapsedSeconds;
        public int cardUsed;
        public int defenderBonus;
    }

    /// <summary>
    /// Result of one battle: final dice for both sides beside the base and skill dice arrays,
    /// losses, capture and move counts, troop counts after the fight, and bonus and card details.
    /// </summary>
    [Serializable]
    public class OnlineBattleEventData
    {
        public string matchId;
        public string battleId;
        public int source;
        public int target;
        public int attacker;
        public int defender;
        public int[] attackDice;
        public int[] defenseDice;
        public int[] baseAttackDice;
        public int[] baseDefenseDice;
        public int[] skillAttackDice;
        public int[] skillDefenseDice;
        public bool attackSkillApplied;
        public bool defenseSkillApplied;
        public int lostAttack;
        public int lostDefense;
        public bool captured;
        public int moved;
        public int sourceAfter;
        public int targetAfter;
        public int advanceSource;
        public int advanceTarget;
        public int attackBonusEarned;
        public int defenseBonusEarned;
        public int attackBonusApplied;
        public int defenseBonusApplied;
        public int attackerCard;
        public int defenderCard;
        public bool attackBonusAlteredOutcome;
        public bool attackBonusUncompared;

        /// <summary>
        /// These six start at -1 rather than 0, so an unset index or die value is not mistaken for
        /// index 0.
        /// </summary>
        public int attackSkillBonusIndex = -1;
        public int defenseSkillBonusIndex = -1;
        public int attackBoostedDieRaw = -1;
        public int attackBoostedDieFinal = -1;
        public int defenseBoostedDieRaw = -1;
        public int defenseBoostedDieFinal = -1;
    }

    /// <summary>
    /// Whole-match state in one object: turn, current player, phase as an int, reserve and winner,
    /// rule flags, per-player arrays, the owners and troops arrays, the optional battleEvent and
    /// activeBattlePrepare, and history.
    /// </summary>
    [Serializable]
    public class OnlineStateSnapshot
    {
        public string matchId;
        public int revision;
        public string lastCommandId;
        public string rejectedCommandId;
        public int turn;
        public int player;
        public int phase;
        public int reserve;
        public int winner;
        public bool fortified;
        public int advanceSource;
        public int advanceTarget;
        public int saveVersion;
        public bool allowDistantFortify;
        public bool allowDraftAid;
        public bool allowSkillDice;
        public int draftTotalGranted;
        public int draftAidUsed;
        public int[] playerBotLevels;
        public bool isTeamMode;
        public int playerCount;
        public string[] playerNames;
        public int[] playerTeams;
        public bool[] playerIsBot;
        public string teamAName;
        public string teamBName;
        public int[] playerColors;
        public int maxConquestsPerTurn;
        public int maxArmyPerTerritory;
        public int[] conquestCountThisTurn;
        public int[] owners;
        public int[] troops;
        public int[] cardCounts;
        public bool[] eliminated;
        public int[] myCards;
        public OnlineBattleEventData battleEvent;
        public OnlineBattlePrepareData activeBattlePrepare;
        
        public int[] combatCardFocusStocks;
        public int[] combatCardPrecisionStocks;
        public bool isCombatCardPrototypeMatch;
        public string latestHistory;
        public string[] history;
    }

    /// <summary>
    /// timeoutSeconds is sent as its own number; OnlineProtocol.ReconnectTimeoutSeconds (60) is the
    /// window that OnlineSessionStorage.HasPendingSession counts down from.
    /// </summary>
    [Serializable]
    public class DisconnectNoticeData
    {
        public int slotIndex;
        public int playerIndex;
        public string playerName;
        public float timeoutSeconds;
        public bool isHost;
    }

    /// <summary>
    /// Carries matchId and reconnectToken, the same two fields OnlineSessionStorage requires to be
    /// non-empty before it saves or keeps a session.
    /// </summary>
    [Serializable]
    public class ReconnectRequestData
    {
        public string matchId;
        public string reconnectToken;
        public string playerName;
    }

    [Serializable]
    public class ReconnectResponseData
    {
        public bool success;
        public string errorMessage;
        public int assignedSlot;
        public int assignedPlayerIndex;
        public OnlineStateSnapshot snapshot;
    }

    [Serializable]
    public class ReturnToLobbyRequestData
    {
        public string matchId;
        public int slotIndex;
        public int playerIndex;
    }
}
