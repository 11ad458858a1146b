/*
 * Runs the online side of the match controller. It creates and joins rooms over a local address or
 * a relay, reacts to lobby and match-start events from the OnlineManager singleton, resumes a
 * saved session, and decides when a lost connection ends the match. InitOnlineManager creates or
 * reuses that singleton and rebinds the event handlers, and the entry flows call it before any
 * network call. Connect flows stamp an incrementing onlineUiOperationId, so a result that arrives
 * after a cancel or a newer attempt is dropped. The reconnect countdown, isOnlineMatch,
 * isOnlineDisconnected and screenState are shared by pause handling, resume and failed reconnects.
 */
using System;
using System.Linq;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex {
    public partial class WorldGame : MonoBehaviour {
        /// <summary>
        /// Handles OnReconnectFailed. An attemptId of -1 always passes the first check; any other
        /// id must equal currentReconnectAttemptId, so a late failure from an older attempt cannot
        /// tear down a newer one.
        /// </summary>
        public void HandleReconnectAttemptFailed(string reason, int attemptId)
        {
            if (attemptId != -1 && attemptId != currentReconnectAttemptId) return;
            // Failures that arrive outside an active online gameplay screen change nothing.
            if (!isOnlineMatch || screenState != ScreenState.Gameplay) return;

            isReconnecting = false;
            reconnectRoutine = null;
            // A null reason gets a default message, so the substring checks below never run on
            // null.
            reconnectErrorMessage = reason ?? "Bağlantı kurulamadı.";
            
            if (OnlineManager.Instance != null) {
                OnlineManager.Instance.SetConnectionStatus(OnlineConnectionStatus.Disconnected);
            }

            // The session counts as dead when any marker appears anywhere in the message, ignoring
            // case. For example, a reason of "HTTP 404" matches on its own.
            bool isSessionDead = reconnectErrorMessage.IndexOf("Oda bulunamadı", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 reconnectErrorMessage.IndexOf("SessionNotFound", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 reconnectErrorMessage.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 reconnectErrorMessage.IndexOf("404", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 reconnectErrorMessage.IndexOf("kapatmış", StringComparison.OrdinalIgnoreCase) >= 0;

            // Expiry markers select the first message variant below. A reason that matches both
            // lists is reported as expired.
            bool isSessionExpired = reconnectErrorMessage.IndexOf("süresi doldu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    reconnectErrorMessage.IndexOf("geçersiz veya süresi dolmuş", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    reconnectErrorMessage.IndexOf("başkasına verilmiş", StringComparison.OrdinalIgnoreCase) >= 0;

            // A transient failure still ends the match once the client countdown has reached zero.
            // Otherwise the player stays on the disconnected gameplay screen and can try again.
            if (isSessionDead || isSessionExpired || clientDisconnectCountdown <= 0)
            {
                isOnlineDisconnected = false;
                isOnlineMatch = false;
                screenState = ScreenState.MainMenu;
                OnlineSessionStorage.ClearSession();
                if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();

                if (OnlineManager.Instance != null)
                {
                    OnlineManager.Instance.ShutdownNetwork();
                    OnlineManager.Instance.ClearSessionCredentials();
                }
                
                // The message is stored in onlineErrorMessage as well as shown, after screenState
                // has already switched to the main menu.
                onlineErrorMessage = isSessionExpired
                    ? "Oturum anahtarı veya rezervasyon süresi dolduğu için odaya geri dönülemedi."
                    : "Oyun sunucusuna ulaşılamıyor. Oda sahibi oyunu kapatmış veya oturum sonlandırılmış. Bu maç için sunucu taşınması veya maç kurtarma bulunmadığından ana menüye dönüldü.";

                Notify(onlineErrorMessage);
            }
            else
            {
                // Only reached while the countdown is positive, and it rounds up. For example,
                // 12.3 seconds left shows as 13s.
                int remainingSecs = Mathf.Max(0, Mathf.CeilToInt(clientDisconnectCountdown));
                Notify($"Sunucuya ulaşılamadı ({reconnectErrorMessage}). Kalan süreniz ({remainingSecs}s) içinde tekrar deneyebilirsiniz.");
            }
        }

        /// <summary>
        /// A null session is rejected before the guard is asked. Otherwise the resume runs only
        /// through RequestGuardedEntry.
        /// </summary>
        public void ResumeSavedOnlineSession(BraleMex.Online.OnlineSavedSession session)
        {
            if (session == null) return;

            RequestGuardedEntry(() =>
            {
                PerformResumeSavedOnlineSession(session);
            }, true);
        }

        /// <summary>
        /// Restores connection settings from the saved session and puts the game into a
        /// disconnected gameplay state with a recomputed countdown. It then hands the reconnect
        /// credentials to the manager and starts reconnecting. InitOnlineManager runs first so the
        /// OnlineManager instance and its handlers exist before they are used.
        /// </summary>
        public void PerformResumeSavedOnlineSession(BraleMex.Online.OnlineSavedSession session)
        {
            if (session == null) return;

            InitOnlineManager();
            onlinePlayerName = session.playerName;
            onlineRoomCodeInput = session.roomCode;
            useLocalNetworkMode = !session.isRelay;
            onlineHostIp = !string.IsNullOrEmpty(session.hostIp) ? session.hostIp : "127.0.0.1";
            onlineHostPort = session.hostPort > 0 ? session.hostPort : (ushort)7777;
            
            isOnlineMatch = true;
            // The match starts out flagged as disconnected, the same state a lost connection
            // produces during play, until ReconnectOnlineMatch restores it.
            isOnlineDisconnected = true;
            
            long epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Uses the recorded disconnect time when it is positive, and otherwise falls back to
            // the last activity time.
            long disconnectTime = session.disconnectUnixTime > 0 ? session.disconnectUnixTime : session.lastActiveUnixTime;
            int elapsedSecs = (int)(epoch - disconnectTime);
            // The countdown is the protocol timeout minus the time already spent away, and never
            // less than 5 seconds. For example, with a timeout of 60 and 70 seconds elapsed, 60 -
            // 70 = -10 is raised to 5. If the clock is earlier than the stored time, elapsedSecs
            // is negative and the countdown exceeds the timeout.
            clientDisconnectCountdown = Mathf.Max(5f, OnlineProtocol.ReconnectTimeoutSeconds - elapsedSecs);

            screenState = ScreenState.Gameplay;

            if (OnlineManager.Instance != null)
            {
                OnlineManager.Instance.SetSessionType(session.isRelay, onlineHostIp, onlineHostPort);
                OnlineManager.Instance.SetReconnectCredentials(session.roomCode, session.reconnectToken, session.playerName, session.slotIndex, session.playerIndex);
            }

            ReconnectOnlineMatch();
        }

        /// <summary>
        /// Tracks how long the app was paused and, for a non-host client, charges that time against
        /// the reconnect countdown on resume. DateTime.MinValue in lastOnlinePauseUtc means no
        /// pause is recorded, so a resume without a matching pause does nothing.
        /// </summary>
        public void HandleOnlineApplicationPause(bool paused) {
            if (paused) {
                lastOnlinePauseUtc = DateTime.UtcNow;
                if (isOnlineMatch && OnlineManager.Instance != null && !OnlineManager.Instance.IsHost) {
                    // Clients update the stored disconnect time when they go to the background;
                    // the host skips this.
                    OnlineSessionStorage.UpdateDisconnectTime(0);
                }
            } else {
                if (lastOnlinePauseUtc != DateTime.MinValue) {
                    float elapsed = (float)(DateTime.UtcNow - lastOnlinePauseUtc).TotalSeconds;
                    // Cleared at once so that a repeated resume call, such as one forwarded from
                    // HandleOnlineApplicationFocus, does not subtract the same interval again.
                    lastOnlinePauseUtc = DateTime.MinValue;

                    // Applies only to a client still in a match whose connection is down. A
                    // connected client or the host simply resumes.
                    if (isOnlineMatch && OnlineManager.Instance != null && !OnlineManager.Instance.IsHost && !OnlineManager.Instance.IsConnected) {
                        // If the loss is first noticed now, the countdown starts at the full
                        // timeout minus the background time. If the game already knew it was
                        // disconnected, the background time is taken off the running countdown.
                        // For example, 20 s left and 15 s away leaves 5 s.
                        if (!isOnlineDisconnected) {
                            isOnlineDisconnected = true;
                            clientDisconnectCountdown = Mathf.Max(0f, OnlineProtocol.ReconnectTimeoutSeconds - elapsed);
                            onlineDisconnectReason = "Uygulama arka plandayken ağ bağlantısı kesildi.";
                            OnlineSessionStorage.UpdateDisconnectTime(0);
                        } else {
                            clientDisconnectCountdown = Mathf.Max(0f, clientDisconnectCountdown - elapsed);
                        }

                        // If time ran out in the background, the same teardown runs as in a failed
                        // reconnect: the session is cleared, the network is shut down, and the
                        // game returns to the main menu.
                        if (clientDisconnectCountdown <= 0f) {
                            isOnlineDisconnected = false;
                            isReconnecting = false;
                            isOnlineMatch = false;
                            screenState = ScreenState.MainMenu;
                            OnlineSessionStorage.ClearSession();
                            if (OnlineManager.Instance != null) OnlineManager.Instance.ClearSessionCredentials();
                            if (OnlineManager.Instance != null) OnlineManager.Instance.ShutdownNetwork();
                            onlineErrorMessage = "Arka planda kalma süresince 60 saniyelik yeniden bağlanma süresi doldu.";
                            Notify(onlineErrorMessage);
                        } else {
                            Notify($"Arka plandan dönüldü. Bağlantı koptu, kalan süre: {Mathf.CeilToInt(clientDisconnectCountdown)}s");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Losing focus is treated exactly as a pause, and regaining it as a resume.
        /// </summary>
        public void HandleOnlineApplicationFocus(bool focused) {
            if (focused) {
                HandleOnlineApplicationPause(false);
            } else {
                HandleOnlineApplicationPause(true);
            }
        }
        /// <summary>
        /// Creates the OnlineManager object if none exists, keeps it across scene loads while
        /// playing, and binds this controller to it. Each handler is removed before it is added, so
        /// repeated calls from every flow leave one subscription per event from this controller
        /// instead of stacking duplicates.
        /// </summary>
        public void InitOnlineManager() {
            if (OnlineManager.Instance == null) {
                GameObject managerObject = new GameObject("OnlineManager");
                if (Application.isPlaying) {
                    DontDestroyOnLoad(managerObject);
                }
                managerObject.AddComponent<OnlineManager>();
            }
            OnlineManager.Instance.BindController(this);
            
            OnlineManager.Instance.OnLobbyUpdated -= HandleOnlineLobbyUpdated;
            OnlineManager.Instance.OnLobbyUpdated += HandleOnlineLobbyUpdated;
            OnlineManager.Instance.OnMatchStarted -= HandleOnlineMatchStarted;
            OnlineManager.Instance.OnMatchStarted += HandleOnlineMatchStarted;
            OnlineManager.Instance.OnStateUpdated -= HandleOnlineStateUpdated;
            OnlineManager.Instance.OnStateUpdated += HandleOnlineStateUpdated;
            OnlineManager.Instance.OnBattleReceived -= HandleOnlineBattleReceived;
            OnlineManager.Instance.OnBattleReceived += HandleOnlineBattleReceived;
            OnlineManager.Instance.OnBattlePrepared -= HandleOnlineBattlePrepared;
            OnlineManager.Instance.OnBattlePrepared += HandleOnlineBattlePrepared;
            OnlineManager.Instance.OnCombatCardSelected -= HandleOnlineCombatCardSelected;
            OnlineManager.Instance.OnCombatCardSelected += HandleOnlineCombatCardSelected;
            OnlineManager.Instance.OnDisconnectNotice -= HandleOnlineDisconnectNotice;
            OnlineManager.Instance.OnDisconnectNotice += HandleOnlineDisconnectNotice;
            OnlineManager.Instance.OnSessionEnded -= HandleOnlineSessionEnded;
            OnlineManager.Instance.OnSessionEnded += HandleOnlineSessionEnded;
            OnlineManager.Instance.OnErrorNotification -= HandleOnlineError;
            OnlineManager.Instance.OnErrorNotification += HandleOnlineError;
            OnlineManager.Instance.OnReconnectFailed -= HandleReconnectAttemptFailed;
            OnlineManager.Instance.OnReconnectFailed += HandleReconnectAttemptFailed;
        }

        /// <summary>
        /// Create-room entry point. It is also stored as the retry action, so a retry goes through
        /// the guard again.
        /// </summary>
        private void StartCreateRoomFlow() {
            RequestGuardedEntry(PerformStartCreateRoomFlow, true);
        }

        /// <summary>
        /// Does nothing while another connect is in progress. Otherwise it switches to the lobby
        /// screen with a connecting message, takes a fresh operation id, and hosts either directly
        /// (local mode) or through the relay.
        /// </summary>
        private void PerformStartCreateRoomFlow() {
            if (isOnlineConnecting) return;
            onlineErrorMessage = "";
            onlineLastRetryAction = StartCreateRoomFlow;
            isOnlineConnecting = true;
            onlineConnectingMessage = "Oda oluşturuluyor…";
            screenState = ScreenState.OnlineLobby;
            // Incrementing the id invalidates any earlier flow still waiting for a result;
            // CancelOnlineConnecting bumps the same counter.
            int opId = ++onlineUiOperationId;
            InitOnlineManager();
            // Hosting needs both the config and its botDifficulty, so a default 2v2 config is
            // created if none exists.
            if (setupConfig == null) {
                setupConfig = MatchConfig.CreateDefault("2v2", onlinePlayerName);
            }

            if (useLocalNetworkMode) {
                bool success = OnlineManager.Instance.StartHosting(onlinePlayerName, setupConfig.botDifficulty, onlineHostPort, null, setupConfig);
                // If the id changed while StartHosting ran, a newer flow or a cancel now owns the
                // UI state, and this result is dropped.
                if (opId != onlineUiOperationId) return;
                isOnlineConnecting = false;
                if (!success) {
                    // An error message set while the attempt ran is kept. Only an empty one is
                    // replaced by the manager's ServicesStatus, and retry is offered either way.
                    if (string.IsNullOrEmpty(onlineErrorMessage)) onlineErrorMessage = OnlineManager.Instance.ServicesStatus;
                    onlineErrorCanRetry = true;
                }
            } else {
                StartCreateRoomInternetAsync(opId);
            }
        }

        /// <summary>
        /// Relay variant of hosting. The operation id is checked again after the await, because the
        /// player may have cancelled or started another flow while the relay call was pending.
        /// </summary>
        private async void StartCreateRoomInternetAsync(int uiOpId) {
            if (setupConfig == null) {
                setupConfig = MatchConfig.CreateDefault("2v2", onlinePlayerName);
            }
            bool success = await OnlineManager.Instance.StartHostingRelayAsync(onlinePlayerName, setupConfig.botDifficulty, setupConfig);
            if (uiOpId != onlineUiOperationId) return;
            isOnlineConnecting = false;
            if (!success) {
                if (string.IsNullOrEmpty(onlineErrorMessage)) onlineErrorMessage = OnlineManager.Instance.ServicesStatus;
                onlineErrorCanRetry = true;
            }
        }

        private void StartJoinRoomFlow() {
            RequestGuardedEntry(PerformStartJoinRoomFlow, true);
        }

        /// <summary>
        /// Follows the same steps as the create flow, using the entered room code and, in local
        /// mode, the configured host address and port.
        /// </summary>
        private void PerformStartJoinRoomFlow() {
            if (isOnlineConnecting) return;
            onlineErrorMessage = "";
            onlineLastRetryAction = StartJoinRoomFlow;
            isOnlineConnecting = true;
            onlineConnectingMessage = "Odaya katılınıyor…";
            screenState = ScreenState.OnlineLobby;
            int opId = ++onlineUiOperationId;
            InitOnlineManager();
            if (useLocalNetworkMode) {
                bool success = OnlineManager.Instance.StartJoining(onlineRoomCodeInput, onlinePlayerName, null, onlineHostIp, onlineHostPort);
                if (opId != onlineUiOperationId) return;
                isOnlineConnecting = false;
                if (!success) {
                    if (string.IsNullOrEmpty(onlineErrorMessage)) onlineErrorMessage = OnlineManager.Instance.ServicesStatus;
                    onlineErrorCanRetry = true;
                }
            } else {
                // The code is passed as an argument, so the relay join uses the value from when
                // the flow began even if onlineRoomCodeInput changes during the await.
                StartJoinRoomInternetAsync(opId, onlineRoomCodeInput);
            }
        }

        /// <summary>
        /// Relay join. The stale-result check and error handling match
        /// StartCreateRoomInternetAsync.
        /// </summary>
        private async void StartJoinRoomInternetAsync(int uiOpId, string code) {
            bool success = await OnlineManager.Instance.StartJoiningRelayAsync(code, onlinePlayerName, null);
            if (uiOpId != onlineUiOperationId) return;
            isOnlineConnecting = false;
            if (!success) {
                if (string.IsNullOrEmpty(onlineErrorMessage)) onlineErrorMessage = OnlineManager.Instance.ServicesStatus;
                onlineErrorCanRetry = true;
            }
        }

        /// <summary>
        /// Bumping the operation id makes any pending create or join result be ignored when it
        /// arrives. The in-flight and ready-toggle flags are cleared so a new attempt can start,
        /// and the manager is asked to cancel its own pending work.
        /// </summary>
        private void CancelOnlineConnecting() {
            onlineUiOperationId++;
            isOnlineConnecting = false;
            isStartingMatch = false;
            isToggleReadyInFlight = false;
            toggleReadyTimedOut = false;
            onlineErrorMessage = "";
            if (OnlineManager.Instance != null) {
                OnlineManager.Instance.CancelPendingOperation();
            }
        }

        private void HandleOnlineDisconnectNotice(BraleMex.Online.DisconnectNoticeData notice) {
            currentDisconnectNotice = notice;
        }

        /// <summary>
        /// Any lobby update ends the connecting state and clears the error. A pending ready toggle
        /// is confirmed only when this player's slot, found by MySlotIndex, reports the requested
        /// ready value; until then isToggleReadyInFlight stays set.
        /// </summary>
        public void HandleOnlineLobbyUpdated(OnlineLobbyState lobby) {
            isOnlineConnecting = false;
            onlineErrorMessage = "";
            if (isToggleReadyInFlight && lobby != null && lobby.humanSlots != null && OnlineManager.Instance != null) {
                // Null slot entries are skipped. If no slot matches, the toggle stays pending.
                var mySlot = lobby.humanSlots.FirstOrDefault(s => s != null && s.slotIndex == OnlineManager.Instance.MySlotIndex);
                if (mySlot != null && mySlot.isReady == expectedReadyState) {
                    isToggleReadyInFlight = false;
                    toggleReadyTimedOut = false;
                }
            }
        }

        /// <summary>
        /// Switches to gameplay and clears modal, battle, defense and in-flight command state left
        /// from the lobby or an earlier match.
        /// </summary>
        private void HandleOnlineMatchStarted() {
            isStartingMatch = false;
            isToggleReadyInFlight = false;
            toggleReadyTimedOut = false;
            isOnlineMatch = true;
            screenState = ScreenState.Gameplay;
            modal = "";
            previousModal = "";
            activePrepareBattle = null;
            isAwaitingDefense = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            defenseHasCommitted = false;
            defenseTimeoutUntil = 0f;
            battle = null;
            lastChangedRegion = -1;
            PlayCue(GameCue.Turn);
        }

        /// <summary>
        /// Leaves the match for the lobby screen. Match, disconnect and pending-command flags are
        /// cleared, the selection and card choice are reset, and lastProcessedBattleId is emptied.
        /// </summary>
        public void HandleReturnToLobbyReceived(OnlineLobbyState lobby) {
            isOnlineMatch = false;
            isOnlineDisconnected = false;
            isOnlineMoveInFlight = false;
            isStartingMatch = false;
            isToggleReadyInFlight = false;
            toggleReadyTimedOut = false;
            lastInFlightCommandId = null;
            pendingCommandId = null;
            modal = "";
            battle = null;
            selected = target = -1;
            lastChangedRegion = -1;
            cardSelection.Clear();
            lastProcessedBattleId = "";
            activePrepareBattle = null;
            isAwaitingDefense = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            screenState = ScreenState.OnlineLobby;
            Notify("Odaya dönüldü. Yeni maça başlamak için hazır olun.");
        }

        /// <summary>
        /// Builds local match state from the server's start data, then applies the initial
        /// snapshot. It is ignored once the player is on the main menu, so a late start message
        /// cannot put them back into a match they left.
        /// </summary>
        public void InitializeOnlineMatch(StartMatchData startData) {
            if (screenState == ScreenState.MainMenu) return;

            isStartingMatch = false;
            isToggleReadyInFlight = false;

            if (startData != null && startData.initialSnapshot != null && OnlineManager.Instance != null) {
                OnlineManager.Instance.CurrentRevision = startData.initialSnapshot.revision;
            }

            isOnlineMatch = true;
            screenState = ScreenState.Gameplay;
            modal = "";
            previousModal = "";
            
            activePrepareBattle = null;
            isAwaitingDefense = false;
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            defenseHasCommitted = false;
            defenseTimeoutUntil = 0f;
            
            battle = null;
            lastChangedRegion = -1;

            // Setup temporary model state before snapshot is applied
            if (model == null || model.State == null) {
                // A placeholder 3v3 model is created only when no model or state exists. Otherwise
                // the existing state is reused and overwritten below.
                model = new WorldModel(map, null);
                MatchConfig cfg = MatchConfig.Create3v3(0, 0, "Player");
                model.NewTeamMatch(cfg);
            }

            var state = model.State;
            // The player count comes from playerNames, else from the snapshot's positive
            // playerCount, else 6. For example, four names give pc = 4 and gameMode "team", while
            // six give "team3v3".
            int pc = (startData != null && startData.playerNames != null && startData.playerNames.Length > 0)
                ? startData.playerNames.Length
                : ((startData != null && startData.initialSnapshot != null && startData.initialSnapshot.playerCount > 0)
                    ? startData.initialSnapshot.playerCount : 6);

            // A missing or non-positive saveVersion falls back to 7.
            state.version = (startData != null && startData.saveVersion > 0) ? startData.saveVersion : 7;
            state.gameMode = (pc == 6) ? "team3v3" : "team";
            state.playerCount = pc;
            state.isTeamMode = true;
            // True when any player is flagged as a bot, and also true when the bot flags are
            // missing.
            state.computerOpponent = (startData != null && startData.playerIsBot != null)
                ? startData.playerIsBot.Any(b => b)
                : true;
            state.guideEnabled = preferences != null ? preferences.guideEnabled : true;

            if (startData != null) {
                state.allowDistantFortify = startData.allowDistantFortify;
                state.allowDraftAid = startData.allowDraftAid;
                state.allowSkillDice = startData.allowSkillDice;
                state.isCombatCardPrototypeMatch = startData.isCombatCardPrototype || (startData.initialSnapshot != null && startData.initialSnapshot.isCombatCardPrototypeMatch);
                // Per-player arrays are copied only when their length equals pc. An array of the
                // wrong length leaves the previous value in state unchanged.
                if (startData.playerBotLevels != null && startData.playerBotLevels.Length == pc) {
                    state.playerBotLevels = (int[])startData.playerBotLevels.Clone();
                }
            }

            if (startData != null && startData.playerNames != null && startData.playerNames.Length == pc) {
                // Cloned so that later changes to startData's arrays do not reach the state. With
                // a single name, player2Name repeats the first one.
                state.playerNames = (string[])startData.playerNames.Clone();
                state.player1Name = state.playerNames[0];
                state.player2Name = state.playerNames.Length > 1 ? state.playerNames[1] : state.playerNames[0];
            }
            if (startData != null && startData.playerTeams != null && startData.playerTeams.Length == pc) {
                state.playerTeams = (int[])startData.playerTeams.Clone();
            }
            if (startData != null && startData.playerIsBot != null && startData.playerIsBot.Length == pc) {
                state.playerIsBot = (bool[])startData.playerIsBot.Clone();
            }
            
            // Elimination flags and hands are rebuilt for pc players, whatever the placeholder or
            // earlier model held.
            state.eliminated = new bool[pc];
            state.hands = Enumerable.Range(0, pc).Select(_ => new CardHand()).ToArray();
            
            isOnlineMoveInFlight = false;
            lastInFlightCommandId = null;
            pendingCommandId = null;

            // The snapshot is applied only if it describes players, through a positive playerCount
            // or a non-empty name list. It goes through the same handler as normal state updates,
            // after the local fields are set, so its values come last.
            if (startData != null && startData.initialSnapshot != null && (startData.initialSnapshot.playerCount > 0 || (startData.initialSnapshot.playerNames != null && startData.initialSnapshot.playerNames.Length > 0))) {
                HandleOnlineStateUpdated(startData.initialSnapshot);
            }
            
            PlayCue(GameCue.Turn);
        }
    }
}
