/*
 * Shared game vocabulary: enums for AI actions, save stages, bot levels, combat cards, feedback
 * and sound cues, match phases, screens, slot kinds and update-check states, plus plain structs
 * for an AI move and for map touch input and gestures. None of them holds logic. The enums take
 * the implicit values 0, 1, 2 and so on in declared order, so reordering members changes any
 * number stored for them.
 */
using UnityEngine;

namespace BraleMex
{
    public enum AiAction
    {
        Trade,
        Place,
        Attack,
        Fortify,
        NextPhase,
        EndTurn
    }

    /// <summary>
    /// Plain bundle for one AI move; cards is an array reference, so a default-constructed AiMove
    /// holds null there.
    /// </summary>
    public struct AiMove
    {
        public AiAction action;
        public int source;
        public int target;
        public int amount;
        public int[] cards;
    }

    public enum AtomicSaveStage
    {
        Written,
        Flushed,
        BeforeReplace,
        Replaced
    }

    public enum BotDifficulty
    {
        Acemi,
        Kolay,
        Rahat,
        Dengeli,
        Zor,
        Uzman
    }

    public enum CombatCardType
    {
        None,
        Focus,
        Precision
    }

    public enum FeedbackKind
    {
        Reinforcement,
        Transfer,
        Conquest
    }

    public enum GameCue
    {
        Select,
        Place,
        Transfer,
        Dice,
        Capture,
        Turn,
        Trade,
        Victory
    }

    public struct MapContact
    {
        public int id;
        public Vector2 position;
        public bool began;
        public bool ended;
        public bool cancelled;
    }

    public struct MapGestureChange
    {
        public bool consumed;
        public bool tap;
        public Vector2 tapPosition;
        public Vector2 panDelta;
        public Vector2 zoomAnchor;
        public float zoomFactor;
    }

    public enum Phase
    {
        Draft,
        Attack,
        Fortify,
        Finished
    }

    public enum ScreenState
    {
        MainMenu,
        Setup,
        OnlineLobby,
        Gameplay
    }

    public enum SlotType
    {
        Human,
        Bot
    }

    public enum UpdateCheckStatus
    {
        Idle,
        Checking,
        UpToDate,
        UpdateAvailable,
        Error
    }
}
