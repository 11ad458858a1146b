/*
 * Runs the online side of the game controller. This covers the lobby form for creating or joining
 * a room, toggling ready, the host starting the match, leaving a room, sending moves to the
 * network manager, and reconnecting after a drop. UI code calls the Can*, TryTrigger* and Trigger*
 * methods, which check local flags and then hand off to OnlineManager.Instance. The flags they
 * raise (isToggleReadyInFlight, isOnlineMoveInFlight, pendingCommandId, isReconnecting) block
 * repeat actions until a timeout or a reset clears them. UpdateOnlineGameplay subtracts
 * Time.unscaledDeltaTime, so it is meant to run once per frame to advance move timeouts and the
 * disconnect countdown. ReconnectOnlineMatch merges live and saved credentials and starts
 * ReconnectWatcherRoutine, and currentReconnectAttemptId lets a newer attempt silently end an
 * older one.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BraleMex.Online;
using Unity.Netcode;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Lobby and modal flags; isOnlineMatch switches IsOnlineMyTurn and other online checks on
        /// and off.
        /// </summary>
        public bool isOnlineMatch = false;
        private bool useLocalNetworkMode = false;
        private bool showLeaveConfirmModal = false;
        private bool showAdvancedOptionsModal = false;

        /// <summary>
        /// Ready-toggle bookkeeping: while isToggleReadyInFlight is set, TriggerToggleReadyClient
        /// refuses new toggles, and toggleReadyTimeout is a Time.realtimeSinceStartup deadline, not
        /// a duration.
        /// </summary>
        private float nextToggleReadyAllowedUntil = 0f;
        private bool isStartingMatch = false;
        private bool isToggleReadyInFlight = false;
        private bool toggleReadyTimedOut = false;
        private bool expectedReadyState = false;
        private float toggleReadyTimeout = 0f;

        /// <summary>
        /// Defense-phase state for an online battle, public so other parts of the controller can
        /// read and reset it; ConfirmLeaveRoom clears isAwaitingDefense and activePrepareBattle.
        /// </summary>
        public bool isAwaitingDefense = false;
        public bool defenseHasCommitted = false;
        public float defenseTimeoutUntil = 0f;
        public OnlineBattlePrepareData activePrepareBattle;

        private bool isOnlineConnecting = false;
        private bool onlineErrorCanRetry = false;
        private Action onlineLastRetryAction = null;
        private int onlineUiOperationId = 0;
        private float copyFeedbackUntil = 0f;
        private DisconnectNoticeData currentDisconnectNotice = null;

        /// <summary>
        /// Move-send state: a command is first "in flight" under lastInFlightCommandId, and after
        /// the 2.5 s unscaled-time deadline UpdateOnlineGameplay moves its id to pendingCommandId;
        /// either state blocks further sends.
        /// </summary>
        public bool isOnlineMoveInFlight = false;
        public float onlineMoveInFlightTimeout = 0f;
        public string lastInFlightCommandId = null;
        public string pendingCommandId = null;
        public float myTurnBannerUntil = 0f;

        /// <summary>
        /// Connection-loss state: clientDisconnectCountdown is counted down in seconds by
        /// UpdateOnlineGameplay while isOnlineDisconnected is set.
        /// </summary>
        public bool isOnlineDisconnected = false;
        public bool isReconnecting = false;
        public float clientDisconnectCountdown = 0f;
        private Coroutine reconnectRoutine = null;
        /// <summary>
        /// Increments once per ReconnectOnlineMatch call and after some failures; each watcher
        /// coroutine keeps the id it started with and exits as soon as the two differ.
        /// </summary>
        public int currentReconnectAttemptId = 0;

        public bool IsOnlineMyTurn()
        {
            // Offline play always allows input. Online, the local seat must be known (not
            // negative) and equal to the state's current player, so a missing model or state reads
            // as not my turn.
            if (!isOnlineMatch) return true;
            return model?.State != null && LocalOnlinePlayer >= 0 && LocalOnlinePlayer == model.State.player;
        }
        // Custom UI Styles for Oda Kur (Lobby Room)
        bool odaStylesReady = false;
        GUIStyle odaBrand, odaTitle, odaSubtitle, odaBackBtn, odaFormPanel, odaFieldLabel;
        GUIStyle odaInputName, odaTabActive, odaTabInactive, odaInfoTitle, odaInfoDesc;
        GUIStyle odaCodeLabel, odaInputCode, odaPasteBtn, odaTipText;
        GUIStyle odaBtnActionCoral, odaBtnActionDisabled, odaFooterNote, odaFormError;
        GUIStyle odaExpPanel, odaExpTitle, odaStepCircle, odaStepTitle, odaStepDesc, odaAdvLink, odaBottomSlogan;
        GUIStyle odaLobbyBrand, odaLobbyTitle, odaLeaveBtn, odaCodePanel, odaCodeBig, odaCodeDesc, odaCodeSubline, odaCopyBtn;
        GUIStyle odaHumanPanel, odaBotPanel, odaTeamHeaderLeft, odaTeamHeaderRight, odaCountText;
        GUIStyle odaSlotRow, odaSlotName, odaSlotRole;
        GUIStyle odaBadgeReady, odaBadgeNotReady, odaBadgeEmpty, odaBadgeReconnecting, odaBadgeBot;
        GUIStyle odaStatusText, odaHelperLine1, odaHelperLine2;
        GUIStyle odaModalPanel, odaModalTitle, odaModalMsg;

        private int advanceAmount;
        private AtlasDiceStage atlasDiceStage;
        private bool atlasDiceFailed;
        private bool atlasQaNoScreens;
        private GameAudio gameAudio;
        private int helpPage;
        private Vector2 helpScroll;
        private int newMatchLevel;
        private Vector2 routeScroll;
        private GamePreferences pendingPreferences;
        private string preferencesPath;
        private bool pendingGuide;
        private bool saveRecovered;
        private SaveSession saveSession;
        private bool saveBusy;
        private float ignoreBoardMouseUntil;
        public ScreenState screenState;
        public bool showPlayOptions;
        public bool isOnlineSetup;
        public MatchConfig setupConfig;
        public int setupMode;
        private int setupBotLevel;
        GUIStyle v1Title, v1Subtitle, v1Italic, v1Heading, v1Body, v1Small;
        GUIStyle v1BtnCoral, v1BtnDark, v1BtnGold, v1BtnDisabled;
        GUIStyle v1Panel, v1PanelRed, v1PanelBlue, v1InputBox, v1Counter;
        GUIStyle v1MenuTopTitle, v1MenuMainTitle, v1MenuSubtitle, v1MenuSlogan, v1MenuBottomSlogan, v1MenuVersionInfo;
        GUIStyle v1MenuBtnOyna, v1MenuCardDark, v1MenuCardDisabled, v1MenuBtnSmall, v1MenuChoicePanel;
        GUIStyle v1MenuOptionOnline, v1MenuOptionDevice, v1MenuExitLink, v1MenuBackLink, v1MenuSubLink;
        GUIStyle v1MenuPanelTitle, v1MenuPanelSubtitle, v1MenuNotificationBox, v1MenuNotificationText;
        private Font v1Font;
        private bool v1StylesReady;
        public MandatoryUpdateState mandatoryUpdateState;
        public UpdateCheckResult activeUpdateCheckResult;
        public Coroutine updateCheckCoroutine;
        public bool autoUpdateCheckInProgress;
        public bool autoUpdatePendingShow;
        public UpdateCheckResult pendingAutoUpdateResult;
        public InAppUpdateState inAppUpdateState;
        public float inAppUpdateProgress;
        public long inAppUpdateDownloadedBytes;
        public long inAppUpdateTotalBytes;
        public Coroutine inAppUpdateCoroutine;
        public int currentUpdateQuerySequence;
        public Action pendingGuardedEntryAction;
        public bool skipFreshCheckForTest;
        private WorldModel model;
        private WorldMap map;
        private Texture2D[] textures;
        private Texture2D[] outlines;
        private Texture2D hit;
        private Texture2D circle;
        private Texture2D pixel;
        private Texture2D buttonNormal;
        private Texture2D buttonHover;
        private Texture2D buttonActive;
        private Texture2D seaLinks;
        GUIStyle title, label, small, button, heading, counter;
        private Texture2D[] cardImages;
        private Texture2D[] diceImages;
        private int cardViewer;
        private int incomeViewer;
        private float battleRevealAt;
        private float battleResultUntil;
        private Vector2 pan;
        private Vector2 dragStart;
        private Vector2 panStart;
        private Vector2 scroll;
        private float ignoreUiClickUntil;
        private bool dragging;
        private bool moved;
        private bool unresolvedSave;
        private bool historyCurrentTurn;
        private Vector2 historyScroll;
        private float messageUntil;
        private Battle battle;
        private MapFeedback lastFeedback;
        private Rect board;
        private Vector2 pointerStart;
        private string savePath;
        private float nextAiTime;
        private int aiAttacks;
        private int conquestBannerMoved;
        private float conquestBannerUntil;
        private bool pendingConquestBanner;
        public bool forceMobileCardLayout;
        public BattleFlowState battleFlow;
        public float timingStartTime;
        public bool isTimingCharging;
        public bool timingMeterStopped;
        public bool attackerSkillSuccess;
        public bool defenderSkillSuccess;
        public float timingInitialPhase;
        public int combatCardFocusStock;
        public int combatCardPrecisionStock;
        public CombatCardType activeCombatCard;
        public int attackerBonusEarnedLast;
        public int defenderBonusEarnedLast;
        public float battleTimeoutAt;
        public bool cachedSaveExists;

        /// <summary>
        /// Pass-through accessors so UI code and tests can read and set the online form fields
        /// without touching them directly.
        /// </summary>
        public string OnlinePlayerName
        {
            get { return onlinePlayerName; }
            set { onlinePlayerName = value; }
        }

        public string OnlineRoomCodeInput
        {
            get { return onlineRoomCodeInput; }
            set { onlineRoomCodeInput = value; }
        }

        public bool UseLocalNetworkMode
        {
            get { return useLocalNetworkMode; }
            set { useLocalNetworkMode = value; }
        }

        public bool ShowLeaveConfirmModal => showLeaveConfirmModal;
        public bool IsStartingMatch => isStartingMatch;
        public bool IsToggleReadyInFlight => isToggleReadyInFlight;
        public bool IsToggleReadyTimedOut => toggleReadyTimedOut;

        /// <summary>
        /// Any sub-state other than JoinRoom counts as the create tab, so the form defaults to
        /// creating a room.
        /// </summary>
        public bool IsCreateRoomTabActive => onlineSubState != OnlineConnectSubState.JoinRoom;

        /// <summary>
        /// True while any blocking overlay is up: a connection attempt, either modal, a non-empty
        /// error message, or a non-empty generic modal; the Can*FromForm checks refuse to act while
        /// this holds.
        /// </summary>
        public bool IsOnlineModalOpen => isOnlineConnecting || showLeaveConfirmModal ||
                                         showAdvancedOptionsModal || !string.IsNullOrEmpty(onlineErrorMessage) ||
                                         modal != "";

        public void TriggerCreateRoomFlow()
        {
            StartCreateRoomFlow();
        }

        public void TriggerJoinRoomFlow()
        {
            StartJoinRoomFlow();
        }

        public void TriggerLeaveConfirmation()
        {
            showLeaveConfirmModal = true;
        }

        /// <summary>
        /// Resets every online flag first so no timeout or in-flight check fires after leaving. It
        /// then clears both the stored session and the manager's credentials, the two sources
        /// ReconnectOnlineMatch reads, and only then closes the network link.
        /// </summary>
        public void ConfirmLeaveRoom()
        {
            showLeaveConfirmModal = false;
            isOnlineMatch = false;
            isStartingMatch = false;
            isToggleReadyInFlight = false;
            lastProcessedBattleId = "";
            activePrepareBattle = null;
            isAwaitingDefense = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            toggleReadyTimedOut = false;
            screenState = ScreenState.MainMenu;
            showPlayOptions = false;
            onlineErrorMessage = "";
            OnlineSessionStorage.ClearSession();
            if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();
            if (OnlineManager.Instance != null && OnlineManager.Instance.IsConnected)
            {
                // A host ends the session for everyone with a message, while a client only
                // disconnects itself.
                if (OnlineManager.Instance.IsHost)
                    OnlineManager.Instance.HostEndSession("Oda kurucusu oturumu kapattı.");
                else
                    OnlineManager.Instance.Disconnect();
            }
            onlineSubState = OnlineConnectSubState.CreateRoom;
            Notify("Odadan ayrıldınız.");
        }

        public void CancelLeaveRoom()
        {
            showLeaveConfirmModal = false;
        }

        public bool CanJoinRoomFromForm()
        {
            // GUI.enabled is checked so a disabled IMGUI scope, such as one behind another
            // overlay, cannot trigger a join.
            if (IsOnlineModalOpen || !GUI.enabled) return false;
            if (onlineSubState != OnlineConnectSubState.JoinRoom) return false;
            if (string.IsNullOrWhiteSpace(onlinePlayerName)) return false;
            if (string.IsNullOrEmpty(onlineRoomCodeInput)) return false;
            // A relay join needs exactly a six-character room code; in local network mode any
            // non-empty input is accepted, e.g. "abc" passes locally but fails in relay mode.
            if (!useLocalNetworkMode && onlineRoomCodeInput.Length != 6) return false;
            if (isOnlineConnecting) return false;
            return true;
        }

        public void TryTriggerJoinRoomFromForm()
        {
            if (!CanJoinRoomFromForm()) return;
            PlayCue(GameCue.Select);
            StartJoinRoomFlow();
        }

        public bool CanCreateRoomFromForm()
        {
            if (IsOnlineModalOpen || !GUI.enabled) return false;
            if (!IsCreateRoomTabActive) return false;
            if (string.IsNullOrWhiteSpace(onlinePlayerName)) return false;
            if (isOnlineConnecting) return false;
            return true;
        }

        /// <summary>
        /// Creating a room does not touch the network yet: it marks the setup as online and opens
        /// the setup screen. A default "2v2" config named after the player is made only when none
        /// exists, so an earlier config is kept.
        /// </summary>
        public void TryTriggerCreateRoomFromForm()
        {
            if (!CanCreateRoomFromForm()) return;
            PlayCue(GameCue.Select);
            isOnlineSetup = true;
            if (setupConfig == null) setupConfig = MatchConfig.CreateDefault("2v2", onlinePlayerName);
            screenState = ScreenState.Setup;
        }

        /// <summary>
        /// Test hooks that set private lobby state directly so the form and modal checks can be
        /// exercised.
        /// </summary>
        public void SetOnlineErrorMessageForTest(string msg)
        {
            onlineErrorMessage = msg;
        }

        public void SetAdvancedOptionsModalForTest(bool open)
        {
            showAdvancedOptionsModal = open;
        }

        public void SetOnlineSubStateJoinForTest()
        {
            onlineSubState = OnlineConnectSubState.JoinRoom;
        }

        public void SetOnlineSubStateCreateForTest()
        {
            onlineSubState = OnlineConnectSubState.CreateRoom;
        }

        /// <summary>
        /// Counts 1 to 6 are spelled out as words and any other count falls back to its digits,
        /// e.g. 7 gives "7 oyuncu bağlanıp hazır olduğunda açılır.".
        /// </summary>
        public static string GetLobbyHelperLine2Text(int humanCount)
        {
            string countText = humanCount == 1 ? "Bir" : humanCount == 2 ? "İki" : humanCount == 3 ? "Üç" : humanCount == 4 ? "Dört" : humanCount == 5 ? "Beş" : humanCount == 6 ? "Altı" : humanCount.ToString();
            return countText + " oyuncu bağlanıp hazır olduğunda açılır.";
        }

        /// <summary>
        /// Does nothing unless the caller is the host and the manager allows a start.
        /// isStartingMatch guards against a second press while HostStartMatch runs, and it is
        /// cleared again at once if the manager reports the match did not start.
        /// </summary>
        public void TriggerHostStartMatch()
        {
            var om = OnlineManager.Instance;
            if (om != null && om.IsHost && om.HostCanStartMatch())
            {
                if (isStartingMatch) return;
                PlayCue(GameCue.Select);
                isStartingMatch = true;
                om.HostStartMatch();
                if (!om.MatchStarted) isStartingMatch = false;
            }
        }

        /// <summary>
        /// Notifies only once per toggle, because toggleReadyTimedOut stays set. It does not clear
        /// isToggleReadyInFlight, so toggling stays blocked until that flag is reset elsewhere, as
        /// ConfirmLeaveRoom does.
        /// </summary>
        public void CheckToggleReadyTimeout()
        {
            if (isToggleReadyInFlight && Time.realtimeSinceStartup > toggleReadyTimeout && !toggleReadyTimedOut)
            {
                toggleReadyTimedOut = true;
                Notify("Hazır durumu henüz doğrulanamadı. Sunucu yanıtı bekleniyor…");
            }
        }

        /// <summary>
        /// Lets tests set a deadline in the past and run the timeout check immediately.
        /// </summary>
        public void SetToggleReadyTimeoutForTest(float timeout)
        {
            toggleReadyTimeout = timeout;
            CheckToggleReadyTimeout();
        }

        public void TriggerToggleReadyClient()
        {
            var om = OnlineManager.Instance;
            if (om == null || !om.IsConnected) return;
            // Runs the timeout check first so a stale request is reported before the in-flight
            // guard rejects the new one.
            CheckToggleReadyTimeout();
            if (isToggleReadyInFlight) return;

            var lobby = om.CurrentLobby;
            // The local slot is found by matching slotIndex to the manager's MySlotIndex; a
            // missing lobby or slot counts as not ready, so the expected result becomes ready.
            var mySlot = lobby?.humanSlots?.FirstOrDefault(s => s != null && s.slotIndex == om.MySlotIndex);
            bool currentReady = mySlot != null && mySlot.isReady;

            PlayCue(GameCue.Select);
            isToggleReadyInFlight = true;
            toggleReadyTimedOut = false;
            expectedReadyState = !currentReady;
            // Deadline is 5 s of real time from now, read later by CheckToggleReadyTimeout.
            toggleReadyTimeout = Time.realtimeSinceStartup + 5f;
            om.ToggleReady();
        }

        /// <summary>
        /// Covers both phases of a sent move, so UI can disable input until the command is neither
        /// in flight nor pending.
        /// </summary>
        public bool HasPendingOnlineMove => isOnlineMoveInFlight || !string.IsNullOrEmpty(pendingCommandId);

        public void SetOnlineMoveTimeoutForTest(float timeout)
        {
            onlineMoveInFlightTimeout = timeout;
        }

        /// <summary>
        /// Sends a non-attack command with a fresh id and the revision the client currently sees.
        /// Sending is refused while a move is in flight or pending, after a winner exists, or while
        /// the link is down or reconnecting. Without a manager the bookkeeping still runs but
        /// nothing is sent.
        /// </summary>
        public void SendOnlineMove(CommandType type, int src = -1, int tgt = -1, int amount = 0, int[] cards = null)
        {
            if (isOnlineMoveInFlight || !string.IsNullOrEmpty(pendingCommandId)) return;
            if (model != null && model.State != null && model.State.winner >= 0) return;
            if (isOnlineDisconnected || isReconnecting || (OnlineManager.Instance != null && OnlineManager.Instance.ConnectionStatus != OnlineConnectionStatus.Connected))
            {
                Notify("Bağlantı aktif değilken hamle gönderilemez.");
                return;
            }
            // The "N" format gives 32 hex digits with no hyphens.
            string cmdId = Guid.NewGuid().ToString("N");
            int expectRev = OnlineManager.Instance != null ? OnlineManager.Instance.CurrentRevision : 0;

            lastInFlightCommandId = cmdId;
            lastInFlightExpectedRevision = expectRev;
            isOnlineMoveInFlight = true;
            // Example: a send at unscaledTime 10.0 gets a deadline of 12.5, after which
            // UpdateOnlineGameplay converts it to a pending command.
            onlineMoveInFlightTimeout = Time.unscaledTime + 2.5f;

            if (OnlineManager.Instance != null)
            {
                // The trailing zero, 0f and false arguments fill the attack-only fields (dice,
                // timing value, timing flag, elapsed seconds), which a non-attack command does not
                // use.
                OnlineManager.Instance.SendMoveCommand(type, src, tgt, amount, cards, cmdId, 0, 0f, false, 0f);
            }
        }

        /// <summary>
        /// Same guards and bookkeeping as SendOnlineMove, but always sends an Attack with no amount
        /// or cards, and forwards the dice count and the timing-meter result.
        /// </summary>
        public void SendOnlineAttackMove(int src, int tgt, int attackDice, float timingValue, bool hasTiming, float elapsedSeconds = 0f)
        {
            if (isOnlineMoveInFlight || !string.IsNullOrEmpty(pendingCommandId)) return;
            if (model != null && model.State != null && model.State.winner >= 0) return;
            if (isOnlineDisconnected || isReconnecting || (OnlineManager.Instance != null && OnlineManager.Instance.ConnectionStatus != OnlineConnectionStatus.Connected))
            {
                Notify("Bağlantı aktif değilken hamle gönderilemez.");
                return;
            }
            string cmdId = Guid.NewGuid().ToString("N");
            int expectRev = OnlineManager.Instance != null ? OnlineManager.Instance.CurrentRevision : 0;

            lastInFlightCommandId = cmdId;
            lastInFlightExpectedRevision = expectRev;
            isOnlineMoveInFlight = true;
            onlineMoveInFlightTimeout = Time.unscaledTime + 2.5f;

            if (OnlineManager.Instance != null)
            {
                OnlineManager.Instance.SendMoveCommand(CommandType.Attack, src, tgt, 0, null, cmdId, attackDice, timingValue, hasTiming, elapsedSeconds);
            }
        }


        public void UpdateOnlineGameplay()
        {
            // On timeout the in-flight id and expected revision move to the pending fields and the
            // in-flight ones are reset to null and -1. HasPendingOnlineMove stays true, so sends
            // remain blocked until pendingCommandId is cleared.
            if (isOnlineMoveInFlight && Time.unscaledTime > onlineMoveInFlightTimeout)
            {
                isOnlineMoveInFlight = false;
                pendingCommandId = lastInFlightCommandId;
                pendingCommandExpectedRevision = lastInFlightExpectedRevision;
                lastInFlightCommandId = null;
                lastInFlightExpectedRevision = -1;
            }

            if (isOnlineDisconnected)
            {
                // Counts down in real seconds regardless of time scale; at 60 fps each frame
                // removes about 0.0167.
                clientDisconnectCountdown -= Time.unscaledDeltaTime;
                if (clientDisconnectCountdown <= 0)
                {
                    // When the countdown expires the match is abandoned: flags reset, the saved
                    // session and manager credentials are cleared, the network is shut down, and
                    // the error text is both stored for the UI and shown as a notice.
                    isOnlineDisconnected = false;
                    isReconnecting = false;
                    isOnlineMatch = false;
                    screenState = ScreenState.MainMenu;
                    OnlineSessionStorage.ClearSession();
                    if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();
                    if (OnlineManager.Instance != null)
                    {
                        OnlineManager.Instance.ShutdownNetwork();
                        OnlineManager.Instance.ClearSessionCredentials();
                    }
                    onlineErrorMessage = "60 saniyelik yeniden bağlanma süresi doldu. Oyun sunucusuna ulaşılamadı. Bu maç için sunucu taşınması veya maç kurtarma bulunmadığından ana menüye dönüldü.";
                    Notify(onlineErrorMessage);
                }
            }
        }

        public void ReconnectOnlineMatch()
        {
            // A second call while an attempt runs is ignored; the attempt is only replaced through
            // the id bump below after isReconnecting drops.
            if (isReconnecting) return;

            if (OnlineManager.Instance == null) return;

            // The live manager values are the starting point. A saved session replaces token, room
            // and player name only when the live token or room is empty, but always supplies the
            // relay flag and overrides host IP and port when it has usable values (non-empty IP,
            // port above 0).
            OnlineSavedSession savedSession = OnlineSessionStorage.LoadSession();

            string token = OnlineManager.Instance.ReconnectToken;
            string room = OnlineManager.Instance.RoomCode;
            bool isRelay = OnlineManager.Instance.IsRelaySession;
            string hostIp = OnlineManager.Instance.HostIp;
            ushort hostPort = OnlineManager.Instance.HostPort;

            if (savedSession != null)
            {
                if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(room))
                {
                    token = savedSession.reconnectToken;
                    room = savedSession.roomCode;
                    onlinePlayerName = savedSession.playerName;
                }
                isRelay = savedSession.isRelay;
                if (!string.IsNullOrEmpty(savedSession.hostIp))
                    hostIp = savedSession.hostIp;
                if (savedSession.hostPort > 0)
                    hostPort = savedSession.hostPort;

                // Mirrors the chosen transport and address into the lobby form fields and pushes
                // the merged credentials, including the saved slot and player index, back into the
                // manager before joining.
                useLocalNetworkMode = !savedSession.isRelay;
                onlineHostIp = hostIp;
                onlineHostPort = hostPort;

                OnlineManager.Instance.SetSessionType(isRelay, hostIp, hostPort);
                OnlineManager.Instance.SetReconnectCredentials(
                    room,
                    token,
                    onlinePlayerName,
                    savedSession.slotIndex,
                    savedSession.playerIndex
                );
            }
            else
            {
                // Without a saved session only the form fields are synced from the manager; the
                // port is copied only when positive, so a zero port keeps the previous form value.
                useLocalNetworkMode = !OnlineManager.Instance.IsRelaySession;
                onlineHostIp = OnlineManager.Instance.HostIp;
                if (OnlineManager.Instance.HostPort > 0)
                    onlineHostPort = OnlineManager.Instance.HostPort;
            }

            // With no token or room nothing can be rejoined, so the match is dropped to the main
            // menu and any leftover session data is cleared.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(room))
            {
                isOnlineDisconnected = false;
                isReconnecting = false;
                isOnlineMatch = false;
                screenState = ScreenState.MainMenu;
                OnlineSessionStorage.ClearSession();
                if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();
                Notify("Yeniden bağlanma anahtarı bulunamadı.");
                return;
            }

            isReconnecting = true;
            reconnectErrorMessage = "";
            Notify("Odaya yeniden bağlanılıyor...");

            OnlineManager.Instance.SetConnectionStatus(OnlineConnectionStatus.Reconnecting);

            // Any earlier watcher is stopped and the attempt id bumped, so even a watcher that
            // escaped StopCoroutine exits on its next id check.
            if (reconnectRoutine != null)
            {
                StopCoroutine(reconnectRoutine);
                reconnectRoutine = null;
            }

            currentReconnectAttemptId++;
            reconnectRoutine = StartCoroutine(ReconnectWatcherRoutine(room, token, isRelay, hostIp, hostPort, currentReconnectAttemptId));
        }

        /// <summary>
        /// Waits at most 6 s for the rejoin, polling every 0.1 s of real time. The timer adds 0.1
        /// per poll instead of measuring time, so the limit is about 60 polls. Every wait is
        /// followed by an attempt-id check, so a newer attempt ends this one without side effects.
        /// </summary>
        private System.Collections.IEnumerator ReconnectWatcherRoutine(string room, string token, bool isRelay, string hostIp, ushort hostPort, int attemptId)
        {
            float timeout = 6f;
            float timer = 0f;

            if (isRelay)
            {
                // Relay rejoin is asynchronous, so the task is polled instead of awaited to keep
                // the coroutine responsive to cancellation by id.
                var task = OnlineManager.Instance.StartJoiningRelayAsync(room, onlinePlayerName, token);
                while (!task.IsCompleted && timer < timeout)
                {
                    if (attemptId != currentReconnectAttemptId) yield break;
                    yield return new WaitForSecondsRealtime(0.1f);
                    timer += 0.1f;
                }

                if (attemptId != currentReconnectAttemptId) yield break;

                // A task still running at 6 s is cancelled and reported as a timeout, and the id
                // is bumped so this attempt counts as finished.
                if (!task.IsCompleted)
                {
                    if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
                    if (attemptId == currentReconnectAttemptId)
                    {
                        HandleReconnectAttemptFailed("Oyun sunucusundan yanıt alınamadı (Zaman aşımı).", attemptId);
                        currentReconnectAttemptId++;
                    }
                    yield break;
                }
                else if (task.Result)
                {
                    // The timer is not reset after the task completes, so the relay wait and the
                    // connection wait share the 6 s; e.g. a task finishing at 4.0 s leaves 2.0 s
                    // to see IsConnected.
                    while (timer < timeout && isReconnecting)
                    {
                        if (attemptId != currentReconnectAttemptId) yield break;

                        // Success needs a live connection and no new disconnect flagged in the
                        // meantime.
                        if (OnlineManager.Instance != null && OnlineManager.Instance.IsConnected && !isOnlineDisconnected)
                        {
                            isReconnecting = false;
                            reconnectErrorMessage = "";
                            reconnectRoutine = null;
                            Notify("Yeniden bağlanma başarılı!");
                            yield break;
                        }
                        yield return new WaitForSecondsRealtime(0.1f);
                        timer += 0.1f;
                    }
                }
                else
                {
                    if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
                    if (attemptId == currentReconnectAttemptId)
                    {
                        // A relay join that returned false reports the manager's services status
                        // as the reason, or a fixed relay message when no manager remains.
                        string statusReason = OnlineManager.Instance != null ? OnlineManager.Instance.ServicesStatus : "Relay servisine bağlanılamadı.";
                        HandleReconnectAttemptFailed(statusReason, attemptId);
                    }
                    currentReconnectAttemptId++;
                    yield break;
                }
            }
            else
            {
                // Local network joining starts synchronously, so failure is known at once; this
                // path reports it without bumping the attempt id.
                if (!OnlineManager.Instance.StartJoining(room, onlinePlayerName, token, hostIp, hostPort))
                {
                    if (attemptId == currentReconnectAttemptId)
                        HandleReconnectAttemptFailed("Yerel ağ soketi başlatılamadı.", attemptId);
                    yield break;
                }

                // The loop also ends early if isReconnecting is cleared elsewhere; the check after
                // it then skips the timeout report.
                while (timer < timeout && isReconnecting)
                {
                    if (attemptId != currentReconnectAttemptId) yield break;

                    if (OnlineManager.Instance != null && OnlineManager.Instance.IsConnected && !isOnlineDisconnected)
                    {
                        isReconnecting = false;
                        reconnectErrorMessage = "";
                        reconnectRoutine = null;
                        Notify("Yeniden bağlanma başarılı!");
                        yield break;
                    }
                    yield return new WaitForSecondsRealtime(0.1f);
                    timer += 0.1f;
                }
            }

            if (attemptId != currentReconnectAttemptId) yield break;

            // Still reconnecting after the loop means the 6 s ran out: the pending operation is
            // cancelled, a timeout is reported, and the id is bumped.
            if (isReconnecting)
            {
                if (OnlineManager.Instance != null) OnlineManager.Instance.CancelPendingOperation();
                if (attemptId == currentReconnectAttemptId)
                {
                    HandleReconnectAttemptFailed("Oyun sunucusundan yanıt alınamadı (Zaman aşımı).", attemptId);
                }
                currentReconnectAttemptId++;
            }
        }

        /// <summary>
        /// Passes -1 as the attempt id, which no watcher holds because ReconnectOnlineMatch
        /// increments the counter from 0 before starting one.
        /// </summary>
        public void HandleReconnectAttemptFailed(string reason)
        {
            HandleReconnectAttemptFailed(reason, -1);
        }
    }
}
