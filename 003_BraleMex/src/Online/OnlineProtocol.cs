/*
 * Protocol constants and two enums for the online mode: a connection status list, the CommandType
 * values carried by OnlineMoveCommand, the protocol number, the reconnect window, and the names of
 * the custom network messages.
 */
namespace BraleMex.Online
{
    public enum OnlineConnectionStatus
    {
        None,
        Connecting,
        Connected,
        Reconnecting,
        Disconnected
    }
    
    /// <summary>
    /// OnlineMoveCommand stores this enum directly; None has the value 0, so a command whose type
    /// was never set reads as None.
    /// </summary>
    public enum CommandType
    {
        None,
        Place,
        NextPhase,
        Attack,
        SeriesAttack,
        CaptureAdvance,
        Fortify,
        TradeCards,
        EndTurn,
        DiscardReserve,
        DonateAid
    }

    public static class OnlineProtocol
    {
        /// <summary>
        /// Default for protocolVersion in OnlineLobbyState and JoinRequestData, so changing it
        /// changes what newly constructed objects report.
        /// </summary>
        public const int ProtocolVersion = 5;
        /// <summary>
        /// OnlineSessionStorage.HasPendingSession subtracts the elapsed seconds from this value to
        /// decide whether a saved session can still be resumed.
        /// </summary>
        public const float ReconnectTimeoutSeconds = 60f;
        
        // Network Custom Messages
        public const string MsgJoinRequest = "Risk_JoinReq";
        public const string MsgJoinResponse = "Risk_JoinResp";
        public const string MsgLobbyUpdate = "Risk_LobbyUpdate";
        public const string MsgToggleReady = "Risk_ToggleReady";
        public const string MsgSwitchSlot = "Risk_SwitchSlot";
        public const string MsgStartMatch = "Risk_StartMatch";
        public const string MsgMoveCommand = "Risk_MoveCmd";
        public const string MsgStateUpdate = "Risk_StateUpdate";
        public const string MsgBattleEvent = "Risk_BattleEvent";
        public const string MsgBattlePrepare = "Risk_BattlePrepare";
        public const string MsgSelectCombatCard = "Risk_SelectCombatCard";
        public const string MsgSelectCombatCardResponse = "Risk_SelectCombatCardResp";
        public const string MsgAttackInput = "Risk_AttackInput";
        public const string MsgDefenseInput = "Risk_DefenseInput";
        public const string MsgDisconnectNotice = "Risk_DisconnectNotice";
        public const string MsgReconnectRequest = "Risk_ReconnectReq";
        public const string MsgReconnectResponse = "Risk_ReconnectResp";
        public const string MsgSessionEnd = "Risk_SessionEnd";
        public const string MsgReturnToLobby = "Risk_ReturnLobby";
        public const string MsgUpdateSlotColor = "Risk_UpdateSlotColor";
        public const string MsgSwapSlotColors = "Risk_SwapSlotColors";
        public const string MsgUpdateRoomRules = "Risk_UpdateRoomRules";
    }
}
