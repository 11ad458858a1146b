/*
 * Runs both sides of a host-authoritative online match over Netcode named messages, as one
 * scene-persistent singleton that acts as host or client. Hosting and joining, over Relay sessions
 * or direct LAN addresses, first bump an operation counter so older async attempts abort, then
 * register the host or client message handlers. The host owns the lobby, the slot reconnect tokens
 * and the authoritative WorldModel. It checks each move command against match id, command-id
 * dedup, sender ownership and the exact revision, then raises CurrentRevision and sends every
 * human a snapshot of their own. Attacks go through one pending battle at a time: a preparation
 * broadcast, then attacker and defender inputs or the Update deadline, then ResolveActiveBattle.
 * Bot turns, reconnect countdowns and delayed shutdown run as coroutines that ShutdownNetwork
 * stops first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Netcode;
using UnityEngine;

namespace BraleMex.Online
{
    /// <summary>
    /// A MonoBehaviour singleton that survives scene loads in play mode. Whether it behaves as host
    /// or client depends on IsHost. Every Host* handler returns early or sends nothing unless
    /// IsHost is true, and the Client* handlers only read host-sent payloads and raise events for
    /// the UI.
    /// </summary>
    public class OnlineManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake or InitializeForTest. A second instance that wakes while one exists
        /// destroys its own GameObject, so static callers always reach the first one.
        /// </summary>
        public static OnlineManager Instance { get; private set; }

        // Connection & Lobby State
        public bool IsHost { get; set; }
        public bool IsClient { get; set; }
        /// <summary>
        /// Set to true only after a host start, a relay join or a join response succeeds, and
        /// ShutdownNetwork clears it. SendToServer sends nothing while it is false, so a client
        /// cannot message the host before the transport is up.
        /// </summary>
        public bool IsConnected { get; set; }
        public bool MatchStarted { get; set; } = false;
        /// <summary>
        /// The setter is private so every change goes through SetConnectionStatus, which raises
        /// OnConnectionStatusChanged only when the value actually changes.
        /// </summary>
        public OnlineConnectionStatus ConnectionStatus { get; private set; } = OnlineConnectionStatus.None;
        /// <summary>
        /// -1 means no slot has been assigned yet. ClearSessionCredentials puts it back to -1,
        /// while ShutdownNetwork keeps it so that a later reconnect can reuse it.
        /// </summary>
        public int MySlotIndex { get; set; } = -1;
        public int MyPlayerIndex { get; set; } = -1;
        public string MyPlayerName { get; set; } = "Oyuncu";
        /// <summary>
        /// The host makes this as a 32-character hexadecimal GUID for each slot, and a client
        /// receives it in the join response. It is sent back in later join or reconnect requests,
        /// and the host matches it against slotReconnectTokens to give a returning player the same
        /// slot mid-match.
        /// </summary>
        public string ReconnectToken { get; private set; } = "";
        /// <summary>
        /// Holds one of three things: the Relay session code, an uppercased custom code, or "RK"
        /// followed by the port for LAN hosting. Joining clients parse it back into an address and
        /// port in ParseRoomCode.
        /// </summary>
        public string RoomCode { get; private set; } = "";
        /// <summary>
        /// The first 8 hex characters of a fresh GUID, made on host start and again on every return
        /// to lobby. Host and client handlers both drop payloads whose matchId differs, which
        /// filters out messages left over from a previous match.
        /// </summary>
        public string MatchId { get; set; } = "";
        /// <summary>
        /// Relay sessions set this to "" and HostPort to 0, because the Relay service carries the
        /// connection and no direct address is used.
        /// </summary>
        public string HostIp { get; private set; } = "127.0.0.1";
        public ushort HostPort { get; private set; } = 7777;
        public OnlineLobbyState CurrentLobby { get; set; } = new OnlineLobbyState();
        /// <summary>
        /// A counter the host raises once for each applied state change, starting at 1 when a match
        /// begins. Clients ignore snapshots whose revision is lower than the one they hold. A move
        /// command is accepted only when its expectedRevision equals this value exactly.
        /// </summary>
        public int CurrentRevision { get; set; } = 0;
        /// <summary>
        /// A test override takes precedence over the live NetworkManager. With neither present it
        /// is 0, which is also Netcode's server client id, so code that checks for clientId &gt; 0
        /// treats 0 as "the host itself".
        /// </summary>
        public ulong LocalClientId => testLocalClientId ?? (networkManager != null ? networkManager.LocalClientId : 0UL);
        public void SetTestLocalClientId(ulong? clientId) => testLocalClientId = clientId;

        // Host-specific Authoritative State
        public WorldModel HostModel => hostModel;
        
        /// <summary>
        /// Lets tests install a model directly, skipping HostStartMatch.
        /// </summary>
        public void SetTestHostModel(WorldModel model) { hostModel = model; }
        public void SetTestHostActiveBattle(HostActiveBattle battle) { hostActiveBattle = battle; }

        // Open Directed Timing Battle & Presentation fields
        public class HostActiveBattle
        {
            /// <summary>
            /// The first 10 hex characters of a GUID. Inputs and card selections that name any
            /// other battleId are ignored, so late messages from an earlier battle cannot change
            /// this one.
            /// </summary>
            public string battleId;
            public string matchId;
            /// <summary>
            /// Holds CurrentRevision at the moment the battle was created. Inputs and resolution
            /// are refused if the host revision has moved since then, because the troops behind the
            /// dice limits may have changed.
            /// </summary>
            public int revision;
            /// <summary>
            /// Region indices into the model's owners and troops arrays, checked with
            /// hostModel.AttackError before the battle is created.
            /// </summary>
            public int source, target;
            public int attacker, defender;
            public int sourceTroops, targetTroops;
            /// <summary>
            /// An absolute Time.unscaledTime value. Update force-commits any side still undecided
            /// once the clock reaches it, so a silent player cannot hold the match up.
            /// </summary>
            public float deadline;
            /// <summary>
            /// The host's own clock at creation. Host-side elapsed time for timing evaluation and
            /// for snapshots is measured from here.
            /// </summary>
            public float startTime;
            // Deterministic spin parameters for synchronized, independent timing
            public float attackerFrequency = CombatSkillConfig.BaseFrequency;
            public float attackerInitialPhase = 0f;
            public float attackerZoneMultiplier = 1f;
            public float defenderFrequency = CombatSkillConfig.BaseFrequency;
            public float defenderInitialPhase = 0f;
            public float defenderZoneMultiplier = 1f;
            /// <summary>
            /// Filled from hostModel.IsBot. When the defender is human, the bot turn coroutine
            /// waits for the battle to be resolved before it plans its next action.
            /// </summary>
            public bool isBotDefender;
            public bool isBotAttacker;
            /// <summary>
            /// Resolution runs only when both committed flags are true. Bots commit at creation, a
            /// human commits by sending input, and Update commits anyone left once the deadline
            /// passes.
            /// </summary>
            public bool defenderCommitted;

            // Requested initial dice (>= 1 dice)
            public int requestedAttackDice;
            public int requestedDefenseDice;

            // Indirected timing & skill tracking
            public float attackerTimingValue;
            public float defenderTimingValue;
            public bool hasAttackerTiming;
            public bool hasDefenderTiming;
            
            public bool attackSkillApplied;
            public bool defenseSkillApplied;
            
            /// <summary>
            /// The bonus dice passed to hostModel.Attack. A bot gets 0 or 1 from its skill roll at
            /// creation; a human gets the value of EvaluateTimingBonus when their input arrives, or
            /// 0 without timing.
            /// </summary>
            public int attackBonusEarned;
            public int defenseBonusEarned;

            // Card loadouts (0: None, 1: Focus, 2: Precision)
            public int attackerCard;
            public int defenderCard;

            // Backwards-compatible property aliases for test suites
            public float timingFrequency { get => attackerFrequency; set => attackerFrequency = value; }
            public float timingInitialPhase { get => attackerInitialPhase; set => attackerInitialPhase = value; }
            public float zoneMultiplier { get => attackerZoneMultiplier; set => attackerZoneMultiplier = value; }

            /// <summary>
            /// Defaults to true, while defenderCommitted defaults to false.
            /// CreateAuthoritativeBattlePreparation always sets both explicitly, so the defaults
            /// only matter for instances built in other ways.
            /// </summary>
            public bool attackerCommitted = true;
        }
        
        /// <summary>
        /// Non-null only while a battle preparation is pending. ResolveActiveBattle and
        /// ShutdownNetwork set it back to null.
        /// </summary>
        public HostActiveBattle CurrentHostActiveBattle => hostActiveBattle;

        /// <summary>
        /// Holds one disconnect notice at a time. A second disconnect while one is pending replaces
        /// it and restarts the countdown for the new slot.
        /// </summary>
        public DisconnectNoticeData ActiveDisconnect { get; private set; }
        /// <summary>
        /// Both values are recorded by SendMoveCommand, so a caller can match the snapshot that
        /// comes back (through lastCommandId or rejectedCommandId) to what it sent.
        /// </summary>
        public string LastSentCommandId { get; private set; }
        public int LastSentExpectedRevision { get; private set; } = -1;
        /// <summary>
        /// ResolveActiveBattle sets this to the current time plus BotTurnBattleDelay.
        /// HostHandleMoveCommand rejects every move until then, which leaves time for the battle
        /// result to be shown.
        /// </summary>
        public float NextAllowedActionTime { get => nextAllowedActionTime; set => nextAllowedActionTime = value; }
        public OnlineBattleEventData LastBattleEventDataForTest => lastBattleEventDataForTest;
        /// <summary>
        /// True while the bot turn coroutine is running. Its field is cleared in the coroutine's
        /// finally block and by the code that stops it.
        /// </summary>
        public bool IsBotRunning => botExecutionCoroutine != null;

        /// <summary>
        /// The pause between bot steps and the pause after each bot battle, both in real-time
        /// seconds. Awake shrinks both to 0.05 when QA flags are on the command line.
        /// </summary>
        public float BotTurnStepDelay { get; set; } = 0.5f;
        public float BotTurnBattleDelay { get; set; } = 4.8f;

        // Session & Connection Info
        public bool IsServicesAvailable { get; private set; } = false;
        public bool IsRelaySession { get; private set; } = false;
        public string ServicesStatus { get; private set; } = "Henüz başlatılmadı";
        /// <summary>
        /// Async connect methods claim a new value on entry and compare it after every await. A
        /// mismatch means a newer operation or a cancel has happened, and the stale call returns
        /// false without touching state.
        /// </summary>
        public int CurrentOperationId => currentOperationId;
        /// <summary>
        /// When set, StartJoiningRelayAsync calls this handler instead of initializing services and
        /// joining a Relay session. It receives the code and name exactly as the caller passed
        /// them, before sanitizing or defaulting.
        /// </summary>
        public Func<string, string, string, System.Threading.Tasks.Task<bool>> CustomJoinRelayAsyncHandler { get; set; }

        /// <summary>
        /// Raising both counters makes any pending async host or join call abandon its work when it
        /// resumes. Raising the reconnect counter also stops a superseded reconnect from raising
        /// OnReconnectFailed. The network is then torn down at once.
        /// </summary>
        public void CancelPendingOperation()
        {
            currentOperationId++;
            currentReconnectOpId++;
            ShutdownNetwork();
        }

        // Full session configuration for Relay/LAN switch
        public void SetSessionType(bool isRelay, string hostIp, ushort hostPort)
        {
            // An empty host IP falls back to loopback. A port of 0 leaves the current HostPort
            // unchanged.
            IsRelaySession = isRelay;
            HostIp = !string.IsNullOrEmpty(hostIp) ? hostIp : "127.0.0.1";
            if (hostPort > 0)
            {
                HostPort = hostPort;
            }
        }

        // Set reconnection credentials independent of Awake order
        public void SetReconnectCredentials(string roomCode, string token, string playerName, int slotIndex, int playerIndex)
        {
            // The room code and token are always overwritten, with "" when empty. The name, slot
            // and player index change only when a usable value is given, so a partial call keeps
            // what is already known.
            RoomCode = !string.IsNullOrEmpty(roomCode) ? roomCode : "";
            ReconnectToken = !string.IsNullOrEmpty(token) ? token : "";
            if (!string.IsNullOrEmpty(playerName))
            {
                MyPlayerName = playerName;
            }
            if (slotIndex >= 0)
            {
                MySlotIndex = slotIndex;
            }
            if (playerIndex >= 0)
            {
                MyPlayerIndex = playerIndex;
            }
        }

        /// <summary>
        /// At most one battle exists at a time. While this is non-null, HostHandleMoveCommand
        /// rejects all moves and CreateAuthoritativeBattlePreparation refuses to start another
        /// battle.
        /// </summary>
        private HostActiveBattle hostActiveBattle;
        /// <summary>
        /// The command id of the attack command that opened the current battle. ResolveActiveBattle
        /// reads it when it is not given an id, adds it to executedCommandIds and tags the result
        /// snapshot with it.
        /// </summary>
        private string pendingAttackCommandId = null;
        private float nextAllowedActionTime = 0f;
        private OnlineBattleEventData lastBattleEventDataForTest;

        // Events for UI update notifications
        public event Action<OnlineLobbyState> OnLobbyUpdated;
        public event Action OnMatchStarted;
        public event Action<OnlineStateSnapshot> OnStateUpdated;
        public event Action<OnlineBattleEventData> OnBattleReceived;
        public event Action<OnlineBattlePrepareData> OnBattlePrepared;
        public event Action<OnlineSelectCombatCardResponseData> OnCombatCardSelected;
        public event Action<DisconnectNoticeData> OnDisconnectNotice;
        public event Action<string, bool> OnSessionEnded; // string reason, bool isHostSide
        public event Action<string> OnErrorNotification;
        public event Action<OnlineConnectionStatus> OnConnectionStatusChanged;
        public event Action<string> OnReconnectFailed;

        /// <summary>
        /// Skips the event when the status is unchanged, so listeners see each transition once even
        /// though many paths set the same status again.
        /// </summary>
        public void SetConnectionStatus(OnlineConnectionStatus status)
        {
            if (ConnectionStatus != status)
            {
                ConnectionStatus = status;
                OnConnectionStatusChanged?.Invoke(status);
            }
        }

        // Reconnect tokens mapping
        private readonly Dictionary<int, string> slotReconnectTokens = new Dictionary<int, string>();
        
        // Host dedup state
        private readonly HashSet<string> executedCommandIds = new HashSet<string>();

        /// <summary>
        /// Found or created once by EnsureNetworkManager, which also subscribes the connect and
        /// disconnect callbacks.
        /// </summary>
        private NetworkManager networkManager;
        private Unity.Netcode.Transports.UTP.UnityTransport unityTransport;
        private WorldGame gameController;
        private WorldModel hostModel;
        /// <summary>
        /// Non-null while a bot turn runs. CheckTriggerBotTurn starts a new bot turn only when it
        /// is null, and ResolveActiveBattle checks it so a running bot loop is not started a second
        /// time.
        /// </summary>
        private Coroutine botExecutionCoroutine;
        private Coroutine disconnectTimeoutCoroutine;
        /// <summary>
        /// Seconds left in the reconnect reservation, reduced by one after each one-second wait in
        /// DisconnectCountdownRoutine.
        /// </summary>
        private float disconnectTimer;
        /// <summary>
        /// The Relay session joined or created, kept so ShutdownNetwork can leave it.
        /// </summary>
        private Unity.Services.Multiplayer.ISession activeMultiplayerSession;
        private ulong? testLocalClientId;
        private int currentOperationId = 0;
        /// <summary>
        /// Numbers reconnect attempts separately from currentOperationId, so that only the latest
        /// reconnect attempt reports OnReconnectFailed.
        /// </summary>
        private int currentReconnectOpId = 0;

        /// <summary>
        /// Enforces the battle deadline on the host every frame. If a human never sends input,
        /// their side is committed on the host's terms and the battle resolves, so the turn keeps
        /// moving.
        /// </summary>
        private void Update()
        {
            if (IsHost && MatchStarted && hostActiveBattle != null)
            {
                if (Time.unscaledTime >= hostActiveBattle.deadline)
                {
                    UnityEngine.Debug.Log($"[OnlineHost] Inactivity timeout reached (15s) for battle {hostActiveBattle.battleId}. Resolving battle.");
                    // A silent attacker rolls the most dice the current troops allow and gets no
                    // skill bonus flag. For example, 5 troops on the source gives min(3, 4) = 3
                    // dice, and 2 troops gives 1.
                    if (!hostActiveBattle.attackerCommitted)
                    {
                        if (hostModel != null && hostModel.State != null && hostActiveBattle.source > 0)
                        {
                            hostActiveBattle.requestedAttackDice = Math.Min(3, hostModel.State.troops[hostActiveBattle.source] - 1);
                        }
                        hostActiveBattle.attackSkillApplied = false;
                        hostActiveBattle.attackerCommitted = true;
                    }
                    if (!hostActiveBattle.defenderCommitted)
                    {
                        // The defender's dice are min(2, target troops): a single defending army
                        // rolls 1 die, and two or more roll 2.
                        if (hostModel != null && hostModel.State != null && hostActiveBattle.target > 0)
                        {
                            hostActiveBattle.requestedDefenseDice = Math.Min(2, hostModel.State.troops[hostActiveBattle.target]);
                        }
                        hostActiveBattle.defenseSkillApplied = false;
                        hostActiveBattle.defenderCommitted = true;
                    }
                    // ResolveActiveBattle sets hostActiveBattle to null before doing anything
                    // else, so this branch cannot fire again on the next frame.
                    ResolveActiveBattle();
                }
            }
        }

        /// <summary>
        /// Keeps a single instance alive across scene loads. A duplicate destroys its own
        /// GameObject and returns before touching the network.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // DontDestroyOnLoad is only valid in play mode, so edit-mode tests can still create
            // the component.
            if (Application.isPlaying)
            {
                DontDestroyOnLoad(gameObject);
            }

            // QA runs cut both bot delays to 0.05 s so automated bot turns finish quickly.
            if (WorldGame.HasQaFlags(Environment.GetCommandLineArgs()))
            {
                BotTurnStepDelay = 0.05f;
                BotTurnBattleDelay = 0.05f;
            }

            EnsureNetworkManager();
        }

        /// <summary>
        /// Removing each handler before adding it makes repeated calls with the same controller
        /// harmless, so no handler is ever subscribed twice. Only the lobby, state, battle and
        /// preparation events are wired here. Passing null only clears gameController and leaves
        /// earlier subscriptions in place.
        /// </summary>
        public void BindController(WorldGame controller)
        {
            gameController = controller;
            if (controller != null)
            {
                OnLobbyUpdated -= controller.HandleOnlineLobbyUpdated;
                OnLobbyUpdated += controller.HandleOnlineLobbyUpdated;
                OnStateUpdated -= controller.HandleOnlineStateUpdated;
                OnStateUpdated += controller.HandleOnlineStateUpdated;
                OnBattleReceived -= controller.HandleOnlineBattleReceived;
                OnBattleReceived += controller.HandleOnlineBattleReceived;
                OnBattlePrepared -= controller.HandleOnlineBattlePrepared;
                OnBattlePrepared += controller.HandleOnlineBattlePrepared;
            }
        }

        /// <summary>
        /// Makes this object the singleton whatever Awake did, and ensures a lobby object exists,
        /// so tests can call host and client handlers directly.
        /// </summary>
        public void InitializeForTest(WorldGame controller = null)
        {
            Instance = this;
            if (CurrentLobby == null)
            {
                CurrentLobby = new OnlineLobbyState();
            }
            if (controller != null)
            {
                BindController(controller);
            }
        }

        /// <summary>
        /// Sets up a session without any transport. IsClient is always set to true. The local
        /// client id override changes only when a value is given, so an earlier override stays
        /// otherwise.
        /// </summary>
        public void SetTestSessionState(bool isHost, bool isConnected, string roomCode = "", string myPlayerName = "Elif", int slotIndex = 0, int playerIndex = 0, ulong? localClientId = null)
        {
            IsHost = isHost;
            IsConnected = isConnected;
            IsClient = true;
            SetConnectionStatus(isConnected ? OnlineConnectionStatus.Connected : OnlineConnectionStatus.None);
            RoomCode = roomCode;
            MyPlayerName = myPlayerName;
            MySlotIndex = slotIndex;
            MyPlayerIndex = playerIndex;
            if (localClientId.HasValue)
            {
                testLocalClientId = localClientId.Value;
            }
        }

        /// <summary>
        /// Reuses an existing NetworkManager in the scene. Otherwise it builds one on a new
        /// persistent GameObject with a UnityTransport as its transport. Because of the early
        /// return, the callbacks are subscribed only the first time a manager is found.
        /// </summary>
        private void EnsureNetworkManager()
        {
            if (networkManager != null)
            {
                return;
            }

            networkManager = FindFirstObjectByType<NetworkManager>();
            if (networkManager == null)
            {
                GameObject nmObj = new GameObject("NetworkManager_Online");
                if (Application.isPlaying)
                {
                    DontDestroyOnLoad(nmObj);
                }
                networkManager = nmObj.AddComponent<NetworkManager>();
                unityTransport = nmObj.AddComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
                networkManager.NetworkConfig = new NetworkConfig
                {
                    NetworkTransport = unityTransport
                };
            }
            else
            {
                // An existing manager may lack a UnityTransport, in which case unityTransport
                // stays null and the timeout tuning below is skipped.
                unityTransport = networkManager.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
            }

            networkManager.OnClientConnectedCallback += HandleClientConnected;
            networkManager.OnClientDisconnectCallback += HandleClientDisconnected;

            if (unityTransport != null)
            {
                // Timeouts in milliseconds: a 1 s heartbeat, 3 s to connect and 5 s before a
                // silent peer counts as disconnected. This lets the host notice drops quickly and
                // start the reconnect countdown.
                unityTransport.HeartbeatTimeoutMS = 1000;
                unityTransport.ConnectTimeoutMS = 3000;
                unityTransport.DisconnectTimeoutMS = 5000;
            }
        }

        public Func<int, System.Threading.Tasks.Task<bool>> CustomServicesInitializer;

        /// <summary>
        /// Returns whether Unity Services are ready and signed in, and sets IsServicesAvailable and
        /// ServicesStatus on the way. An opId of -1 turns off the staleness checks. Any other id
        /// that no longer matches currentOperationId makes the method return false without changing
        /// either property.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> InitializeServicesAsync(int opId = -1)
        {
            // The test hook replaces the real service calls but still goes through the same
            // staleness check and status updates.
            if (CustomServicesInitializer != null)
            {
                try
                {
                    bool testSuccess = await CustomServicesInitializer(opId);
                    if (opId != -1 && opId != currentOperationId) return false;
                    
                    IsServicesAvailable = testSuccess;
                    ServicesStatus = testSuccess ? "Bağlandı (Test Mock)" : "Hata (Test Mock)";
                    return testSuccess;
                }
                catch (Exception ex)
                {
                    if (opId != -1 && opId != currentOperationId) return false;
                    IsServicesAvailable = false;
                    ServicesStatus = CategorizeError(ex, "InitializeServicesAsync");
                    return false;
                }
            }

            if (opId != -1 && opId != currentOperationId) return false;

            // The cheap local checks come first (no network, then no cloud project id), so no
            // service call is attempted when it is bound to fail.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                if (opId != -1 && opId != currentOperationId) return false;
                IsServicesAvailable = false;
                ServicesStatus = "İnternet bağlantısı bulunamadı. Lütfen Wi-Fi veya mobil veri bağlantınızı kontrol edin.";
                return false;
            }

            if (string.IsNullOrEmpty(Application.cloudProjectId))
            {
                if (opId != -1 && opId != currentOperationId) return false;
                IsServicesAvailable = false;
                ServicesStatus = "Bulut sunucusuna erişilemedi: Unity Cloud Proje Kimliği tanımlanmamış. Yerel ağ üzerinden oynamak için 'Gelişmiş Seçenekler' bölümünü kullanabilirsiniz.";
                return false;
            }

            try
            {
                // Initializes only when the services are uninitialized and signs in only when not
                // signed in already, so repeated calls reuse the existing sign-in.
                if (Unity.Services.Core.UnityServices.State == Unity.Services.Core.ServicesInitializationState.Uninitialized)
                {
                    await Unity.Services.Core.UnityServices.InitializeAsync();
                }

                if (opId != -1 && opId != currentOperationId) return false;

                if (!Unity.Services.Authentication.AuthenticationService.Instance.IsSignedIn)
                {
                    await Unity.Services.Authentication.AuthenticationService.Instance.SignInAnonymouslyAsync();
                }

                if (opId != -1 && opId != currentOperationId) return false;

                IsServicesAvailable = true;
                ServicesStatus = $"Bağlandı (Kullanıcı: {Unity.Services.Authentication.AuthenticationService.Instance.PlayerId})";
                return true;
            }
            catch (Exception ex)
            {
                if (opId != -1 && opId != currentOperationId) return false;
                IsServicesAvailable = false;
                ServicesStatus = CategorizeError(ex, "InitializeServicesAsync");
                UnityEngine.Debug.LogWarning($"[OnlineManager] Services init note: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Hosts a Relay session and sets up the lobby. The config is validated before an operation
        /// id is claimed, so an invalid config does not cancel an operation already in progress.
        /// Every await is followed by a check that this call is still the current operation.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> StartHostingRelayAsync(string playerName, int botDifficulty = 0, MatchConfig config = null)
        {
            if (config != null)
            {
                string error = config.Validate(true);
                if (error != null)
                {
                    UnityEngine.Debug.LogError($"[Online] Cannot host relay with invalid MatchConfig: {error}");
                    OnErrorNotification?.Invoke($"Geçersiz maç konfigürasyonu: {error}");
                    return false;
                }
            }
            // Claiming a new id makes any earlier host or join call still awaiting abandon its
            // work.
            int clientOpId = ++currentOperationId;

            EnsureNetworkManager();
            // A running transport is shut down, then there is a 100 ms wait before this call
            // rechecks whether it is still current.
            if (networkManager.IsListening)
            {
                ShutdownNetwork();
                await System.Threading.Tasks.Task.Delay(100);
            }
            if (clientOpId != currentOperationId) return false;

            IsHost = true;
            IsClient = true;
            IsRelaySession = true;
            HostIp = "";
            HostPort = 0;
            MatchStarted = false;
            CurrentRevision = 0;
            MatchId = Guid.NewGuid().ToString("N").Substring(0, 8);
            MyPlayerName = !string.IsNullOrEmpty(playerName) ? playerName : "Elif";
            MySlotIndex = 0;
            // The host starts in slot 0. Its player index comes from the config's mapping for slot
            // 0, and SetupInitialLobby may change both afterwards.
            MyPlayerIndex = config != null ? config.GetPlayerIndexForSlot(0) : 0;
            ReconnectToken = Guid.NewGuid().ToString("N");
            // All earlier slot tokens are cleared and the host's own token is stored for slot 0,
            // so reconnect lookups only match this session's players.
            slotReconnectTokens.Clear();
            slotReconnectTokens[0] = ReconnectToken;
            executedCommandIds.Clear();

            SetConnectionStatus(OnlineConnectionStatus.Connecting);

            bool servicesOk = await InitializeServicesAsync(clientOpId);
            if (clientOpId != currentOperationId) return false;
            if (!servicesOk)
            {
                if (clientOpId != currentOperationId) return false;
                SetConnectionStatus(OnlineConnectionStatus.None);
                OnErrorNotification?.Invoke(ServicesStatus);
                ShutdownNetwork();
                return false;
            }

            try
            {
                // Capacity is the config's human count, or 3 without a config, and never below 2.
                // A config with one human still opens a two-player session.
                int suggestedCapacity = config != null ? config.HumanCount : 3;
                var options = new Unity.Services.Multiplayer.SessionOptions
                {
                    Name = $"RiskMatch_{Guid.NewGuid().ToString("N").Substring(0, 6)}",
                    MaxPlayers = Math.Max(2, suggestedCapacity)
                }.WithRelayNetwork();

                var session = await Unity.Services.Multiplayer.MultiplayerService.Instance.CreateSessionAsync(options);
                // If this call went stale while the session was being created, it leaves that
                // session again and returns, so the newer operation owns the network state.
                if (clientOpId != currentOperationId)
                {
                    if (session != null) { try { await session.LeaveAsync(); } catch {} }
                    return false;
                }
                activeMultiplayerSession = session;
                RoomCode = session.Code;
                // Handlers are registered only after the session exists, because
                // RegisterHostHandlers needs a live CustomMessagingManager and returns silently
                // without one.
                RegisterHostHandlers();
                IsConnected = true;
                SetConnectionStatus(OnlineConnectionStatus.Connected);
                SetupInitialLobby(botDifficulty, config);
                return true;
            }
            catch (Exception ex)
            {
                if (clientOpId != currentOperationId) return false;
                SetConnectionStatus(OnlineConnectionStatus.None);
                ServicesStatus = CategorizeError(ex, "StartHostingRelayAsync");
                OnErrorNotification?.Invoke(ServicesStatus);
                ShutdownNetwork();
                return false;
            }
        }

        /// <summary>
        /// Removes control characters, zero-width and bidirectional marks, soft hyphens and word
        /// joiners, then trims ordinary whitespace at both ends. For example, a zero-width space
        /// followed by "AB12 " becomes "AB12". Spaces inside the text are kept.
        /// </summary>
        public static string CleanInvisibleCharacters(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            var sb = new System.Text.StringBuilder(input.Length);
            foreach (char c in input)
            {
                // Remove control characters, zero-width delimiters (U+200B, U+200C, U+200D, U+FEFF), and invisible text markers
                if (!char.IsControl(c) && c != '\u200B' && c != '\u200C' && c != '\u200D' && c != '\uFEFF' && c != '\u200E' && c != '\u200F' && c != '\u00AD' && c != '\u2060')
                {
                    // Also exclude directional isolate/formatting markers
                    if (c >= '\u202A' && c <= '\u202E') continue;
                    sb.Append(c);
                }
            }
            // Trim runs after filtering, so whitespace hidden behind an invisible mark at the
            // start or end is removed too.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Cleans invisible characters, removes all remaining whitespace, including inner spaces,
        /// and uppercases with the invariant culture. For example, " ab c1 2d " becomes "ABC12D".
        /// </summary>
        public static string SanitizeRelayRoomCode(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            string cleaned = CleanInvisibleCharacters(input);
            var sb = new System.Text.StringBuilder(cleaned.Length);
            foreach (char c in cleaned)
            {
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(char.ToUpperInvariant(c));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Joins a Relay session by code. The code is checked before the network is touched, so a
        /// bad code leaves any live connection alone. The operation id is still claimed first,
        /// though, so any earlier async attempt is abandoned either way.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> StartJoiningRelayAsync(string relayJoinCode, string playerName, string reconnectToken = null)
        {
            int clientOpId = ++currentOperationId;
            string code = SanitizeRelayRoomCode(relayJoinCode);

            if (string.IsNullOrEmpty(code))
            {
                OnErrorNotification?.Invoke("Lütfen 6 haneli oda kodunu girin.");
                return false;
            }

            // After sanitizing, the code must be exactly 6 characters. "ABC12" is rejected, with
            // the length 5 shown in the message.
            if (code.Length != 6)
            {
                OnErrorNotification?.Invoke($"Girilen oda kodu geçersiz: Kod tam 6 karakter olmalıdır (Girilen: {code.Length} karakter). Lütfen kontrol edin.");
                return false;
            }

            // char.IsLetterOrDigit accepts letters from any script, not only ASCII.
            if (!code.All(char.IsLetterOrDigit))
            {
                OnErrorNotification?.Invoke("Girilen oda kodu geçersiz: Kod yalnızca harf ve rakamlardan oluşmalıdır.");
                return false;
            }

            EnsureNetworkManager();
            if (networkManager.IsListening)
            {
                ShutdownNetwork();
                await System.Threading.Tasks.Task.Delay(100);
            }
            if (clientOpId != currentOperationId) return false;

            IsHost = false;
            IsClient = true;
            IsRelaySession = true;
            HostIp = "";
            HostPort = 0;
            MatchStarted = false;
            CurrentRevision = 0;
            MyPlayerName = !string.IsNullOrEmpty(playerName) ? playerName : "Can";
            RoomCode = code;

            // Stays 0 for a fresh join. With a reconnect token it gets a new reconnect id, and
            // failure paths raise OnReconnectFailed only while that id is still the latest.
            int clientReconnOpId = 0;
            if (!string.IsNullOrEmpty(reconnectToken))
            {
                ReconnectToken = reconnectToken;
                clientReconnOpId = ++currentReconnectOpId;
            }

            SetConnectionStatus(!string.IsNullOrEmpty(reconnectToken) ? OnlineConnectionStatus.Reconnecting : OnlineConnectionStatus.Connecting);

            // The test handler path skips service initialization. On success it registers client
            // handlers and marks the client connected, just as the real join does.
            if (CustomJoinRelayAsyncHandler != null)
            {
                try
                {
                    bool success = await CustomJoinRelayAsyncHandler(relayJoinCode, playerName, reconnectToken);
                    if (clientOpId != currentOperationId) return false;
                    if (success)
                    {
                        RegisterClientHandlers();
                        IsConnected = true;
                        SetConnectionStatus(OnlineConnectionStatus.Connected);
                    }
                    else
                    {
                        // A failed reconnect leaves the status Disconnected, so the UI can still
                        // offer a retry. A failed fresh join goes back to None.
                        SetConnectionStatus(!string.IsNullOrEmpty(reconnectToken) ? OnlineConnectionStatus.Disconnected : OnlineConnectionStatus.None);
                        if (!string.IsNullOrEmpty(reconnectToken) && clientReconnOpId == currentReconnectOpId)
                        {
                            OnReconnectFailed?.Invoke("Relay servisine bağlanılamadı.");
                        }
                    }
                    return success;
                }
                catch (Exception ex)
                {
                    if (clientOpId != currentOperationId) return false;
                    ServicesStatus = CategorizeError(ex, "StartJoiningRelayAsync");
                    SetConnectionStatus(!string.IsNullOrEmpty(reconnectToken) ? OnlineConnectionStatus.Disconnected : OnlineConnectionStatus.None);
                    OnErrorNotification?.Invoke(ServicesStatus);
                    if (!string.IsNullOrEmpty(reconnectToken) && clientReconnOpId == currentReconnectOpId)
                    {
                        OnReconnectFailed?.Invoke(ServicesStatus);
                    }
                    return false;
                }
            }

            bool servicesOk = await InitializeServicesAsync(clientOpId);
            if (clientOpId != currentOperationId) return false;
            if (!servicesOk)
            {
                if (clientOpId != currentOperationId) return false;
                SetConnectionStatus(!string.IsNullOrEmpty(reconnectToken) ? OnlineConnectionStatus.Disconnected : OnlineConnectionStatus.None);
                OnErrorNotification?.Invoke(ServicesStatus);
                ShutdownNetwork();
                return false;
            }

            try
            {
                // Joins with the sanitized RoomCode, not the raw input, so invisible characters
                // and lowercase letters cannot cause a mismatch.
                var session = await Unity.Services.Multiplayer.MultiplayerService.Instance.JoinSessionByCodeAsync(RoomCode);
                if (clientOpId != currentOperationId)
                {
                    if (session != null) { try { await session.LeaveAsync(); } catch {} }
                    return false;
                }
                
                activeMultiplayerSession = session;
                RegisterClientHandlers();
                IsConnected = true;
                SetConnectionStatus(OnlineConnectionStatus.Connected);
                return true;
            }
            catch (Exception ex)
            {
                if (clientOpId != currentOperationId) return false;
                ServicesStatus = CategorizeError(ex, "StartJoiningRelayAsync");
                SetConnectionStatus(!string.IsNullOrEmpty(reconnectToken) ? OnlineConnectionStatus.Disconnected : OnlineConnectionStatus.None);
                OnErrorNotification?.Invoke(ServicesStatus);
                if (!string.IsNullOrEmpty(reconnectToken) && clientReconnOpId == currentReconnectOpId)
                {
                    OnReconnectFailed?.Invoke(ServicesStatus);
                }
                ShutdownNetwork();
                return false;
            }
        }

        /// <summary>
        /// Starts a LAN host on the given port, synchronously and without a delay after shutting
        /// down an old transport. Unlike the Relay path it needs the UnityTransport set up in
        /// EnsureNetworkManager.
        /// </summary>
        public bool StartHosting(string playerName, int botDifficulty = 0, ushort port = 7777, string customCode = null, MatchConfig config = null)
        {
            if (config != null)
            {
                string error = config.Validate(true);
                if (error != null)
                {
                    UnityEngine.Debug.LogError($"[Online] Cannot host with invalid MatchConfig: {error}");
                    OnErrorNotification?.Invoke($"Geçersiz maç konfigürasyonu: {error}");
                    return false;
                }
            }
            int clientOpId = ++currentOperationId;
            EnsureNetworkManager();

            if (networkManager.IsListening)
            {
                ShutdownNetwork();
            }

            HostPort = port;
            HostIp = "127.0.0.1";
            IsHost = true;
            IsClient = true;
            IsRelaySession = false;
            MatchStarted = false;
            CurrentRevision = 0;
            MatchId = Guid.NewGuid().ToString("N").Substring(0, 8);
            MyPlayerName = !string.IsNullOrEmpty(playerName) ? playerName : "Elif";
            MySlotIndex = 0;
            MyPlayerIndex = config != null ? config.GetPlayerIndexForSlot(0) : 0;
            ReconnectToken = Guid.NewGuid().ToString("N");
            slotReconnectTokens.Clear();
            slotReconnectTokens[0] = ReconnectToken;

            // A custom code is uppercased. Otherwise the code encodes the port, so port 7777 gives
            // "RK7777", which ParseRoomCode turns back into port 7777 on the client.
            RoomCode = !string.IsNullOrEmpty(customCode) ? customCode.ToUpper() : GenerateRoomCode(port);
            executedCommandIds.Clear();

            SetConnectionStatus(OnlineConnectionStatus.Connecting);
            unityTransport.SetConnectionData("0.0.0.0", port, "0.0.0.0");

            if (!networkManager.StartHost())
            {
                SetConnectionStatus(OnlineConnectionStatus.None);
                OnErrorNotification?.Invoke($"Ağ sunucusu başlatılamadı. Port meşgul olabilir: {port}");
                return false;
            }

            RegisterHostHandlers();
            IsConnected = true;
            SetConnectionStatus(OnlineConnectionStatus.Connected);
            SetupInitialLobby(botDifficulty, config);
            return true;
        }

        /// <summary>
        /// Builds the host's lobby from a match config. Humans become slots and bot names are
        /// listed. The first active human slot in config order is taken by the host, and the host's
        /// slot and player index are updated to match. The lobby event is raised, but nothing is
        /// broadcast here.
        /// </summary>
        public void SetupInitialLobby(int botDifficulty, MatchConfig config = null)
        {
            if (config == null)
            {
                // Fallback to a default 3v3 with current botDifficulty; the host's player 0 begins
                config = MatchConfig.CreateDefault("3v3", MyPlayerName);
                config.botDifficulty = botDifficulty;
                config.firstPlayerChoice = 0;
            }
            else
            {
                // An invalid config throws here, while the start methods return false. Callers
                // passing a config should expect this exception.
                string error = config.Validate(true); // Hard error on invalid
                if (error != null)
                {
                    throw new ArgumentException($"Geçersiz maç konfigürasyonu: {error}");
                }
            }

            var humanSlots = new List<OnlinePlayerSlotInfo>();
            bool hostAssigned = false;

            var humanCfgSlots = config.slots.Where(s => s != null && s.isActive && s.IsHuman).ToList();
            foreach (var slotCfg in humanCfgSlots)
            {
                int playerIndex = config.GetPlayerIndexForSlot(slotCfg.slotId);
                // Only the first human slot becomes the host's. Later human slots start empty and
                // unconnected, waiting for join requests.
                bool isActualHost = !hostAssigned;
                hostAssigned = true;

                // The host slot starts connected and ready with the local client id. Other slots
                // keep their config name, or a placeholder, until someone joins. An unset colour
                // falls back to slotId % 6, so slot 7 gets colour 1.
                humanSlots.Add(new OnlinePlayerSlotInfo
                {
                    slotIndex = slotCfg.slotId,
                    playerIndex = playerIndex,
                    teamId = slotCfg.teamId,
                    isBot = false,
                    clientId = isActualHost ? LocalClientId : 0,
                    playerName = isActualHost ? MyPlayerName : (slotCfg.name ?? "İnsan oyuncu"),
                    isConnected = isActualHost,
                    isReady = isActualHost,
                    isHost = isActualHost,
                    isMobile = isActualHost ? Application.isMobilePlatform : false,
                    colorIndex = slotCfg.colorIndex >= 0 ? slotCfg.colorIndex : (slotCfg.slotId % 6)
                });
            }

            var botNames = config.slots
                .Where(s => s != null && s.isActive && s.IsBot)
                .Select(s => s.name)
                .ToList();

            CurrentLobby = new OnlineLobbyState
            {
                protocolVersion = OnlineProtocol.ProtocolVersion,
                matchId = MatchId,
                roomCode = RoomCode,
                matchStarted = false,
                config = config,
                botDifficulty = config.botDifficulty,
                botNames = botNames,
                humanSlots = humanSlots
            };

            // If the config has no human slots, no host slot exists and the host falls back to
            // slot 0 and that slot's player index.
            var hostSlot = humanSlots.FirstOrDefault(s => s.isHost);
            if (hostSlot != null)
            {
                MySlotIndex = hostSlot.slotIndex;
                MyPlayerIndex = hostSlot.playerIndex;
            }
            else
            {
                MySlotIndex = 0;
                MyPlayerIndex = config.GetPlayerIndexForSlot(0);
            }

            OnLobbyUpdated?.Invoke(CurrentLobby);
        }

        /// <summary>
        /// Starts a LAN client. The room code may override the target address and port. The join
        /// request itself is sent later, from HandleClientConnected, once the transport reports the
        /// local client as connected.
        /// </summary>
        public bool StartJoining(string roomCodeInput, string playerName, string reconnectToken = null, string targetIp = "127.0.0.1", ushort port = 7777)
        {
            int clientOpId = ++currentOperationId;
            EnsureNetworkManager();
            if (networkManager.IsListening)
            {
                ShutdownNetwork();
            }

            IsHost = false;
            IsClient = true;
            IsRelaySession = false;
            MatchStarted = false;
            CurrentRevision = 0;
            MyPlayerName = !string.IsNullOrEmpty(playerName) ? playerName : "Can";
            // The code is cleaned of invisible characters and uppercased before parsing, so
            // "rk7777" copied with a hidden mark still gives port 7777.
            RoomCode = CleanInvisibleCharacters(roomCodeInput).ToUpper();

            int clientReconnOpId = 0;
            if (!string.IsNullOrEmpty(reconnectToken))
            {
                ReconnectToken = reconnectToken;
                clientReconnOpId = ++currentReconnectOpId;
            }

            SetConnectionStatus(!string.IsNullOrEmpty(reconnectToken) ? OnlineConnectionStatus.Reconnecting : OnlineConnectionStatus.Connecting);

            // For example, a room code of "RK7780" leaves targetIp as given and sets port 7780.
            ParseRoomCode(RoomCode, ref targetIp, ref port);
            HostIp = targetIp;
            HostPort = port;

            unityTransport.SetConnectionData(targetIp, port);

            if (!networkManager.StartClient())
            {
                SetConnectionStatus(!string.IsNullOrEmpty(reconnectToken) ? OnlineConnectionStatus.Disconnected : OnlineConnectionStatus.None);
                string fallbackMsg = $"Odaya bağlantı kurulamadı ({targetIp}:{port}).";
                OnErrorNotification?.Invoke(fallbackMsg);
                if (!string.IsNullOrEmpty(reconnectToken) && clientReconnOpId == currentReconnectOpId)
                {
                    OnReconnectFailed?.Invoke(fallbackMsg);
                }
                return false;
            }

            // Handlers are registered right away so that no early host message is missed.
            // HandleClientConnected registers them again when the connection completes.
            RegisterClientHandlers();
            return true;
        }

        /// <summary>
        /// A local leave: everything is torn down at once, then OnSessionEnded is raised.
        /// </summary>
        public void Disconnect()
        {
            ShutdownNetwork();
            OnSessionEnded?.Invoke("Oturumdan ayrıldınız.", true);
        }

        /// <summary>
        /// The host tells clients the session is ending, then waits 0.2 s of real time before
        /// tearing down, so the message has time to go out on the transport first.
        /// </summary>
        public void HostEndSession(string reason = "Oda kurucusu oturumu kapattı.")
        {
            if (IsHost && networkManager != null && networkManager.IsListening)
            {
                try
                {
                    BroadcastMessage("Risk_SessionEnd", reason);
                }
                catch { }
            }
            StartCoroutine(DelayedShutdownRoutine(reason));
        }

        private IEnumerator DelayedShutdownRoutine(string reason)
        {
            yield return new WaitForSecondsRealtime(0.2f); // Let message flush
            ShutdownNetwork();
            OnSessionEnded?.Invoke(reason, true);
        }

        /// <summary>
        /// Stops the bot and countdown coroutines first, so neither can act on the state cleared
        /// below. It broadcasts the session end while IsHost and the listening transport still
        /// exist, then leaves the Relay session and shuts down Netcode. RoomCode, ReconnectToken,
        /// slot indices and CurrentLobby are kept for a later reconnect.
        /// </summary>
        public void ShutdownNetwork()
        {
            if (botExecutionCoroutine != null)
            {
                StopCoroutine(botExecutionCoroutine);
                botExecutionCoroutine = null;
            }
            if (disconnectTimeoutCoroutine != null)
            {
                StopCoroutine(disconnectTimeoutCoroutine);
                disconnectTimeoutCoroutine = null;
            }

            if (IsHost && networkManager != null && networkManager.IsListening)
            {
                try
                {
                    BroadcastMessage("Risk_SessionEnd", "Oda kurucusu oturumu kapattı.");
                }
                catch { }
            }

            if (activeMultiplayerSession != null)
            {
                // LeaveAsync is started but not awaited. The reference is dropped at once, so a
                // new session can be created straight away.
                try { activeMultiplayerSession.LeaveAsync(); } catch { }
                activeMultiplayerSession = null;
            }

            if (networkManager != null && networkManager.IsListening)
            {
                networkManager.Shutdown();
            }

            IsHost = false;
            IsClient = false;
            IsConnected = false;
            MatchStarted = false;
            CurrentRevision = 0;
            MatchId = "";
            ActiveDisconnect = null;
            hostActiveBattle = null;
            pendingAttackCommandId = null;
            nextAllowedActionTime = 0f;
            hostModel = null;
            executedCommandIds.Clear();
            SetConnectionStatus(OnlineConnectionStatus.None);
        }

        /// <summary>
        /// Wipes everything a reconnect would need. This is separate from ShutdownNetwork, which
        /// keeps the credentials so a dropped client can rejoin.
        /// </summary>
        public void ClearSessionCredentials()
        {
            RoomCode = "";
            ReconnectToken = "";
            MatchId = "";
            CurrentRevision = 0;
            MySlotIndex = -1;
            MyPlayerIndex = -1;
            IsRelaySession = false;
            HostIp = "127.0.0.1";
            HostPort = 7777;
            slotReconnectTokens.Clear();
        }

        public static string GenerateRoomCode(ushort port)
        {
            return $"RK{port}";
        }

        /// <summary>
        /// Reads three formats: "address:port" sets both values, "RK" plus a port sets the port,
        /// and a bare number sets the port. Anything else leaves both values as they were. Parsing
        /// runs on the uppercased text, so an address part comes back uppercased. "RK99999" changes
        /// nothing, because 99999 overflows ushort.
        /// </summary>
        public static void ParseRoomCode(string code, ref string ip, ref ushort port)
        {
            if (string.IsNullOrEmpty(code)) return;
            code = code.Trim().ToUpper();
            if (code.Contains(":"))
            {
                var parts = code.Split(':');
                // Only a single colon counts. With "a:b:c" the split gives three parts, so the
                // code falls through to the later checks, which also fail.
                if (parts.Length == 2)
                {
                    ip = parts[0].Trim();
                    if (ushort.TryParse(parts[1].Trim(), out ushort p))
                    {
                        port = p;
                    }
                    // When the port part is not a valid number, the address is still taken and the
                    // port is left as it was.
                    return;
                }
            }
            if (code.StartsWith("RK") && ushort.TryParse(code.Substring(2), out ushort rkPort))
            {
                port = rkPort;
                return;
            }
            if (ushort.TryParse(code, out ushort plainPort))
            {
                port = plainPort;
            }
        }

        /// <summary>
        /// Maps each client-to-host message name to its host handler. Without a
        /// CustomMessagingManager, that is with no running network, it registers nothing and
        /// returns silently.
        /// </summary>
        private void RegisterHostHandlers()
        {
            if (networkManager?.CustomMessagingManager == null)
            {
                return;
            }

            var mgr = networkManager.CustomMessagingManager;
            mgr.RegisterNamedMessageHandler("Risk_JoinReq", HostHandleJoinRequest);
            mgr.RegisterNamedMessageHandler("Risk_ToggleReady", HostHandleToggleReady);
            mgr.RegisterNamedMessageHandler("Risk_SwitchSlot", HostHandleSwitchSlot);
            mgr.RegisterNamedMessageHandler("Risk_StartMatch", HostHandleStartMatch);
            mgr.RegisterNamedMessageHandler("Risk_MoveCmd", HostHandleMoveCommand);
            mgr.RegisterNamedMessageHandler("Risk_ReconnectReq", HostHandleReconnectRequest);
            mgr.RegisterNamedMessageHandler("Risk_ReturnLobby", HostHandleReturnToLobby);
            mgr.RegisterNamedMessageHandler("Risk_UpdateSlotColor", HostHandleUpdateSlotColor);
            mgr.RegisterNamedMessageHandler("Risk_SwapSlotColors", HostHandleSwapSlotColors);
            mgr.RegisterNamedMessageHandler("Risk_AttackInput", HostHandleAttackInput);
            mgr.RegisterNamedMessageHandler("Risk_DefenseInput", HostHandleDefenseInput);
            mgr.RegisterNamedMessageHandler("Risk_SelectCombatCard", HostHandleSelectCombatCard);
            mgr.RegisterNamedMessageHandler("Risk_UpdateRoomRules", HostHandleUpdateRoomRules);
        }

        /// <summary>
        /// Maps each host-to-client message name to its client handler. It is called both when the
        /// transport starts and again when the connection completes.
        /// </summary>
        private void RegisterClientHandlers()
        {
            if (networkManager?.CustomMessagingManager == null)
            {
                return;
            }

            var mgr = networkManager.CustomMessagingManager;
            mgr.RegisterNamedMessageHandler("Risk_JoinResp", ClientHandleJoinResponse);
            mgr.RegisterNamedMessageHandler("Risk_LobbyUpdate", ClientHandleLobbyUpdate);
            mgr.RegisterNamedMessageHandler("Risk_StartMatch", ClientHandleStartMatch);
            mgr.RegisterNamedMessageHandler("Risk_StateUpdate", ClientHandleStateUpdate);
            mgr.RegisterNamedMessageHandler("Risk_BattleEvent", ClientHandleBattleEvent);
            mgr.RegisterNamedMessageHandler("Risk_BattlePrepare", ClientHandleBattlePrepare);
            mgr.RegisterNamedMessageHandler("Risk_SelectCombatCardResp", ClientHandleSelectCombatCardResponse);
            mgr.RegisterNamedMessageHandler("Risk_DisconnectNotice", ClientHandleDisconnectNotice);
            mgr.RegisterNamedMessageHandler("Risk_SessionEnd", ClientHandleSessionEnd);
            mgr.RegisterNamedMessageHandler("Risk_ReconnectResp", ClientHandleReconnectResponse);
            mgr.RegisterNamedMessageHandler("Risk_ReturnLobby", ClientHandleReturnToLobby);
        }

        /// <summary>
        /// Netcode raises this on the host for every client, so only a non-host's own connection
        /// matters here. That event starts the join handshake.
        /// </summary>
        private void HandleClientConnected(ulong clientId)
        {
            if (!IsHost && clientId == networkManager.LocalClientId)
            {
                RegisterClientHandlers();
                IsConnected = true;
                SetConnectionStatus(OnlineConnectionStatus.Connected);
                SendJoinRequest();
            }
        }

        /// <summary>
        /// On the host, a dropped client's slot is found by its connected client id. Mid-match the
        /// slot and its token are kept and a reconnect countdown is started. In the lobby the slot
        /// is emptied and its token removed, so the seat opens for anyone. On a client, the branch
        /// picks between a failed reconnect, a lost session and a plain disconnect.
        /// </summary>
        private void HandleClientDisconnected(ulong clientId)
        {
            if (IsHost)
            {
                var slot = CurrentLobby.humanSlots.FirstOrDefault(s => s.isConnected && s.clientId == clientId);
                if (slot != null)
                {
                    slot.isConnected = false;
                    slot.isReady = false;

                    // Mid-match, the slot keeps its name and token, so a reconnect can find it
                    // again by token. Only the connected and ready flags are cleared.
                    if (MatchStarted)
                    {
                        ActiveDisconnect = new DisconnectNoticeData
                        {
                            slotIndex = slot.slotIndex,
                            playerIndex = slot.playerIndex,
                            playerName = slot.playerName,
                            timeoutSeconds = OnlineProtocol.ReconnectTimeoutSeconds,
                            isHost = false
                        };
                        BroadcastDisconnectNotice(ActiveDisconnect);
                        StartDisconnectCountdown(slot);
                    }
                    else
                    {
                        slot.playerName = "";
                        slot.clientId = 0;
                        slotReconnectTokens.Remove(slot.slotIndex);
                        BroadcastLobbyUpdate();
                    }
                }
            }
            else
            {
                // Losing the connection while reconnecting counts as a failed reconnect, not an
                // ended session.
                if (ConnectionStatus == OnlineConnectionStatus.Reconnecting)
                {
                    SetConnectionStatus(OnlineConnectionStatus.Disconnected);
                    OnReconnectFailed?.Invoke("Oyun sunucusuna ulaşılamıyor. Sunucu kapalı veya ulaşılamaz durumda.");
                }
                else if (IsConnected)
                {
                    IsConnected = false;
                    SetConnectionStatus(OnlineConnectionStatus.Disconnected);
                    OnSessionEnded?.Invoke("Oyun sunucusu ile bağlantı kesildi.", false);
                }
                else
                {
                    SetConnectionStatus(OnlineConnectionStatus.Disconnected);
                }
            }
        }

        /// <summary>
        /// Handles a client's join request on the host. The protocol version must match. Mid-match,
        /// only a holder of an existing slot token may come back. In the lobby, the first free
        /// non-host slot is taken, with a fresh token and a unique name. Every outcome sends a join
        /// response, and a success also broadcasts the lobby.
        /// </summary>
        public void HostHandleJoinRequest(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            JoinRequestData req = JsonUtility.FromJson<JoinRequestData>(json);

            JoinResponseData resp = new JoinResponseData();

            if (req.protocolVersion != OnlineProtocol.ProtocolVersion)
            {
                resp.success = false;
                resp.errorMessage = "Sürüm uyuşmazlığı: Sunucu protokol sürümü (v" + OnlineProtocol.ProtocolVersion + ") ile istemci sürümü (v" + req.protocolVersion + ") eşleşmiyor. Lütfen oyununuzu güncelleyin.";
                SendToClient(senderClientId, "Risk_JoinResp", resp);
                return;
            }

            // After the match has started, no new seats are handed out. A matching reconnect token
            // is the only way in.
            if (MatchStarted)
            {
                // Mid-game reconnection handling
                var existingSlot = CurrentLobby.humanSlots.FirstOrDefault(s =>
                    slotReconnectTokens.TryGetValue(s.slotIndex, out var t) && t == req.reconnectToken);

                if (existingSlot != null)
                {
                    // The slot still looks connected under another, nonzero client id, which is a
                    // socket the host has not yet noticed dropping. That old connection is cut, so
                    // the returning player takes the slot over.
                    if (existingSlot.isConnected && existingSlot.clientId != senderClientId && existingSlot.clientId != 0UL)
                    {
                        UnityEngine.Debug.Log($"[OnlineHost] Evicting stale socket clientId={existingSlot.clientId} for reconnecting slot={existingSlot.slotIndex} with new senderClientId={senderClientId}");
                        try
                        {
                            if (networkManager != null && networkManager.ConnectedClients.ContainsKey(existingSlot.clientId))
                            {
                                networkManager.DisconnectClient(existingSlot.clientId);
                            }
                        }
                        catch { }
                        existingSlot.isConnected = false;
                    }
                    else if (existingSlot.isConnected && existingSlot.clientId != senderClientId)
                    {
                        resp.success = false;
                        resp.errorMessage = "Bu oyuncu halen maça bağlıdır.";
                        SendToClient(senderClientId, "Risk_JoinResp", resp);
                        return;
                    }

                    existingSlot.clientId = senderClientId;
                    existingSlot.isConnected = true;
                    existingSlot.isMobile = req.isMobile;

                    resp.success = true;
                    resp.assignedSlot = existingSlot.slotIndex;
                    resp.assignedPlayerIndex = existingSlot.playerIndex;
                    resp.reconnectToken = req.reconnectToken;
                    resp.lobbyState = CurrentLobby;

                    // The join response with the slot and lobby is sent first. The match setup and
                    // snapshot below follow in order, because these sends use sequenced delivery.
                    SendToClient(senderClientId, "Risk_JoinResp", resp);

                    // Clear disconnection notice if we are the player waiting
                    if (ActiveDisconnect != null && ActiveDisconnect.slotIndex == existingSlot.slotIndex)
                    {
                        if (disconnectTimeoutCoroutine != null)
                        {
                            StopCoroutine(disconnectTimeoutCoroutine);
                            disconnectTimeoutCoroutine = null;
                        }
                        ActiveDisconnect = null;
                        BroadcastDisconnectNotice(null);
                    }

                    // Send synchronous full match config and snapshot
                    if (hostModel != null && hostModel.State != null)
                    {
                        // The returning client gets the full match setup, with a snapshot that
                        // includes its own hand, so it can rebuild the game screen. The arrays are
                        // cloned so the payload is independent of the live state.
                        StartMatchData matchData = new StartMatchData
                        {
                            matchId = MatchId,
                            botDifficulty = CurrentLobby.botDifficulty,
                            playerNames = (string[])hostModel.State.playerNames.Clone(),
                            playerTeams = (int[])hostModel.State.playerTeams.Clone(),
                            playerIsBot = (bool[])hostModel.State.playerIsBot.Clone(),
                            teamAName = hostModel.State.teamAName,
                            teamBName = hostModel.State.teamBName,
                            playerColors = hostModel.State.playerColors != null ? (int[])hostModel.State.playerColors.Clone() : new int[0],
                            maxConquestsPerTurn = hostModel.State.maxConquestsPerTurn,
                            maxArmyPerTerritory = hostModel.State.maxArmyPerTerritory,
                            saveVersion = hostModel.State.version,
                            allowDistantFortify = hostModel.State.allowDistantFortify,
                            allowDraftAid = hostModel.State.allowDraftAid,
                            allowSkillDice = hostModel.State.allowSkillDice,
                            isCombatCardPrototype = hostModel.State.isCombatCardPrototypeMatch,
                            playerBotLevels = hostModel.State.playerBotLevels != null ? (int[])hostModel.State.playerBotLevels.Clone() : new int[hostModel.PlayerCount],
                            initialSnapshot = CreateSnapshotForPlayer(existingSlot.playerIndex)
                        };
                        SendToClient(senderClientId, "Risk_StartMatch", matchData);
                    }
                    // A plain state update follows the match setup, so the client also goes
                    // through its normal snapshot handling at the current revision.
                    SendSnapshotToPlayer(existingSlot.playerIndex);

                    BroadcastLobbyUpdate();
                }
                else
                {
                    resp.success = false;
                    resp.errorMessage = "Maç devam ediyor. Yeni oyuncu katılamaz.";
                    SendToClient(senderClientId, "Risk_JoinResp", resp);
                }
                return;
            }

            // Takes the first free seat in list order. The host slot is skipped even when it is
            // not connected.
            var openSlot = CurrentLobby.humanSlots.FirstOrDefault(s => !s.isConnected && !s.isHost);
            if (openSlot == null)
            {
                resp.success = false;
                resp.errorMessage = "Oda dolu (" + CurrentLobby.humanSlots.Count + " oyuncu sınırına ulaşıldı).";
                SendToClient(senderClientId, "Risk_JoinResp", resp);
                return;
            }

            // A fresh token on every lobby join replaces whatever token this slot had before, so
            // an earlier occupant's token no longer matches.
            string newToken = Guid.NewGuid().ToString("N");
            slotReconnectTokens[openSlot.slotIndex] = newToken;

            // Slots 1 and 2 have fixed default names. Any other slot gets "Oyuncu " with its
            // number plus one, so slot 3 gets "Oyuncu 4".
            string defaultName = openSlot.slotIndex == 1 ? "Can" : (openSlot.slotIndex == 2 ? "Zeynep" : "Oyuncu " + (openSlot.slotIndex + 1));
            // The requested name is trimmed. An empty or whitespace-only name falls back to the
            // slot default.
            string joinName = !string.IsNullOrEmpty(req.playerName) && req.playerName.Trim() != "" ? req.playerName.Trim() : defaultName;

            // Resolve collision against names of other connected slots
            System.Func<string, bool> isNameTaken = (candidate) => CurrentLobby.humanSlots.Any(s =>
                s.isConnected && s.slotIndex != openSlot.slotIndex && string.Equals(s.playerName, candidate, StringComparison.OrdinalIgnoreCase));

            // If the requested name is taken, the slot default is tried, then numbered names. For
            // slot 3 with both taken, "Oyuncu 4" is tried first (taken), then "Oyuncu 5", which is
            // picked if free.
            if (isNameTaken(joinName))
            {
                joinName = defaultName;
                if (isNameTaken(joinName))
                {
                    int fallbackIndex = openSlot.slotIndex + 1;
                    while (isNameTaken("Oyuncu " + fallbackIndex))
                    {
                        fallbackIndex++;
                    }
                    joinName = "Oyuncu " + fallbackIndex;
                }
            }

            openSlot.clientId = senderClientId;
            openSlot.playerName = joinName;
            openSlot.isConnected = true;
            // A new joiner always starts not ready, even if the slot was ready before.
            openSlot.isReady = false;
            openSlot.isMobile = req.isMobile;

            resp.success = true;
            resp.assignedSlot = openSlot.slotIndex;
            resp.assignedPlayerIndex = openSlot.playerIndex;
            resp.reconnectToken = newToken;
            resp.lobbyState = CurrentLobby;

            SendToClient(senderClientId, "Risk_JoinResp", resp);
            BroadcastLobbyUpdate();
        }

        /// <summary>
        /// A connected non-host client flips its own ready flag. The host slot is ignored here,
        /// because the host's readiness changes only through HostToggleSlotReady or is set by the
        /// lobby code.
        /// </summary>
        public void HostHandleToggleReady(ulong senderClientId, FastBufferReader reader)
        {
            if (MatchStarted)
            {
                return;
            }

            var slot = CurrentLobby.humanSlots.FirstOrDefault(s => s.isConnected && s.clientId == senderClientId);
            if (slot != null && !slot.isHost)
            {
                slot.isReady = !slot.isReady;
                BroadcastLobbyUpdate();
            }
        }

        /// <summary>
        /// The host can flip any slot's ready flag by index, including its own and empty slots.
        /// </summary>
        public void HostToggleSlotReady(int slotIndex)
        {
            if (!IsHost || MatchStarted)
            {
                return;
            }

            var slot = CurrentLobby.humanSlots.FirstOrDefault(s => s.slotIndex == slotIndex);
            if (slot != null)
            {
                slot.isReady = !slot.isReady;
                BroadcastLobbyUpdate();
            }
        }

        /// <summary>
        /// Moves a connected player into an empty slot in the lobby. The mover's id, name and
        /// reconnect token go with them, and the old slot is reset to an empty placeholder. Only
        /// the host may move into the host slot. Colour and mobile flags stay with the slots, so
        /// the mover takes on the target slot's colour. Returns false when nothing changed.
        /// </summary>
        public bool ExecuteSlotSwitch(ulong senderClientId, int targetSlotIndex)
        {
            if (MatchStarted || CurrentLobby == null || CurrentLobby.humanSlots == null)
            {
                return false;
            }

            OnlinePlayerSlotInfo mySlot = null;

            // For the host, its own slot is looked up by MySlotIndex first, because the host's
            // client id may not be stored reliably in the slot.
            if (IsHost && senderClientId == LocalClientId && MySlotIndex >= 0)
            {
                mySlot = CurrentLobby.humanSlots.FirstOrDefault(s => s.slotIndex == MySlotIndex && s.isConnected);
            }

            if (mySlot == null)
            {
                // Fallback to active client credentials mapping as on remote clients
                mySlot = CurrentLobby.humanSlots.FirstOrDefault(s => s.isConnected && s.clientId == senderClientId);
            }

            if (mySlot == null)
            {
                return false;
            }

            var targetSlot = CurrentLobby.humanSlots.FirstOrDefault(s => s.slotIndex == targetSlotIndex && !s.isConnected);
            if (targetSlot == null)
            {
                return false;
            }

            // A non-host may not move into a slot flagged as the host's, so the host role cannot
            // be taken over by a switch.
            if (targetSlot.isHost && !mySlot.isHost)
            {
                return false;
            }

            // Complete swap of identity and connection details
            bool moverIsHost = mySlot.isHost;
            targetSlot.clientId = mySlot.clientId;
            targetSlot.playerName = mySlot.playerName;
            targetSlot.isConnected = true;
            // A moving host keeps being ready and keeps the host flag. A moving client arrives not
            // ready.
            targetSlot.isReady = moverIsHost; // the new host conceptually is ready
            targetSlot.isHost = moverIsHost;  // inherit host role on swap

            // Transfer reconnect token mapping
            if (slotReconnectTokens.TryGetValue(mySlot.slotIndex, out string t))
            {
                slotReconnectTokens.Remove(mySlot.slotIndex);
                slotReconnectTokens[targetSlot.slotIndex] = t;
            }

            mySlot.clientId = 0;
            mySlot.isConnected = false;
            mySlot.isReady = false;
            mySlot.isHost = false;
            mySlot.playerName = "İnsan oyuncu";

            // Host-side local update of identity
            if (moverIsHost || (IsHost && (senderClientId == LocalClientId || mySlot.slotIndex == MySlotIndex)))
            {
                MySlotIndex = targetSlot.slotIndex;
                MyPlayerIndex = targetSlot.playerIndex;
            }

            BroadcastLobbyUpdate();
            return true;
        }

        public void HostHandleSwitchSlot(ulong senderClientId, FastBufferReader reader)
        {
            if (MatchStarted)
            {
                return;
            }

            reader.ReadValueSafe(out string json);
            SwitchSlotRequestData req = JsonUtility.FromJson<SwitchSlotRequestData>(json);
            // A request naming another match id is ignored, so stale lobby messages from a
            // previous match do nothing.
            if (req == null || req.matchId != MatchId)
            {
                return;
            }

            ExecuteSlotSwitch(senderClientId, req.targetSlotIndex);
        }

        /// <summary>
        /// The host applies the switch directly. A client sends the request to the host, and its
        /// view changes only when the lobby update comes back.
        /// </summary>
        public void SendSwitchSlotRequest(int targetSlotIndex)
        {
            if (!IsConnected || MatchStarted)
            {
                return;
            }

            SwitchSlotRequestData req = new SwitchSlotRequestData
            {
                matchId = MatchId,
                targetSlotIndex = targetSlotIndex
            };

            if (IsHost)
            {
                ExecuteSlotSwitch(LocalClientId, targetSlotIndex);
            }
            else
            {
                SendToServer("Risk_SwitchSlot", req);
            }
        }

        /// <summary>
        /// A client may only recolour a slot it holds. The host sender may recolour any slot. The
        /// range and uniqueness checks are in HostSetSlotColor.
        /// </summary>
        public void HostHandleUpdateSlotColor(ulong senderClientId, FastBufferReader reader)
        {
            if (MatchStarted || CurrentLobby == null || CurrentLobby.config == null)
            {
                return;
            }

            reader.ReadValueSafe(out string json);
            UpdateSlotColorRequestData req = JsonUtility.FromJson<UpdateSlotColorRequestData>(json);
            if (req == null || req.matchId != MatchId)
            {
                return;
            }

            var slot = CurrentLobby.humanSlots.FirstOrDefault(s => s.slotIndex == req.slotIndex);
            bool isHostSender = senderClientId == LocalClientId;
            if (slot == null || (!isHostSender && slot.clientId != senderClientId))
            {
                return;
            }

            HostSetSlotColor(req.slotIndex, req.colorIndex);
        }

        /// <summary>
        /// Sets an active slot's colour in both the config and the lobby. The colour must be 0 to 5
        /// and must not equal any other active slot's effective colour. If slots A and B use 2 and
        /// 4, asking for 4 for slot C returns false.
        /// </summary>
        public bool HostSetSlotColor(int slotIndex, int colorIndex)
        {
            if (MatchStarted || CurrentLobby == null || CurrentLobby.config == null)
            {
                return false;
            }

            // Enforce valid range (0 to 5)
            if (colorIndex < 0 || colorIndex > 5)
            {
                return false;
            }

            var cfgSlot = CurrentLobby.config.slots.FirstOrDefault(s => s.slotId == slotIndex && s.isActive);
            if (cfgSlot == null)
            {
                return false;
            }

            // Ensure no duplicate effective color exists among other active slots
            var usedColors = CurrentLobby.config.ActiveSlots
                .Where(s => s.slotId != slotIndex)
                .Select(s => CurrentLobby.config.GetEffectiveColorIndex(s.slotId))
                .ToHashSet();
            if (usedColors.Contains(colorIndex))
            {
                return false;
            }

            cfgSlot.colorIndex = colorIndex;

            // Synchronize lobby DTO if present
            var lobbySlot = CurrentLobby.humanSlots.FirstOrDefault(s => s.slotIndex == slotIndex);
            if (lobbySlot != null)
            {
                lobbySlot.colorIndex = colorIndex;
            }

            // Clear ready flags so everyone sees fresh state
            foreach (var slotInfo in CurrentLobby.humanSlots)
            {
                if (!slotInfo.isHost)
                {
                    slotInfo.isReady = false;
                }
            }

            BroadcastLobbyUpdate();
            return true;
        }

        public void SendUpdateSlotColorRequest(int slotIndex, int colorIndex)
        {
            if (!IsConnected || MatchStarted)
            {
                return;
            }

            UpdateSlotColorRequestData req = new UpdateSlotColorRequestData
            {
                matchId = MatchId,
                slotIndex = slotIndex,
                colorIndex = colorIndex
            };

            if (IsHost)
            {
                HostSetSlotColor(slotIndex, colorIndex);
            }
            else
            {
                SendToServer("Risk_UpdateSlotColor", req);
            }
        }

        /// <summary>
        /// Only a request sent by the host's own client id is honoured, so clients cannot swap
        /// colours.
        /// </summary>
        public void HostHandleSwapSlotColors(ulong senderClientId, FastBufferReader reader)
        {
            if (MatchStarted || CurrentLobby == null || CurrentLobby.config == null)
            {
                return;
            }

            reader.ReadValueSafe(out string json);
            SwapSlotColorsRequestData req = JsonUtility.FromJson<SwapSlotColorsRequestData>(json);
            if (req == null || req.matchId != MatchId)
            {
                return;
            }

            bool isHostSender = senderClientId == LocalClientId;
            if (!isHostSender)
            {
                return;
            }

            HostSwapSlotColors(req.slotA, req.slotB);
        }

        /// <summary>
        /// Swaps the effective colours of two active slots in the config and the lobby. For
        /// example, with A using 1 and B using 3, A gets 3 and B gets 1. Slots with the same
        /// effective colour, or an inactive slot, return false, and nothing is broadcast.
        /// </summary>
        public bool HostSwapSlotColors(int slotA, int slotB)
        {
            if (MatchStarted || CurrentLobby == null || CurrentLobby.config == null)
            {
                return false;
            }

            var cfgA = CurrentLobby.config.slots.FirstOrDefault(s => s.slotId == slotA && s.isActive);
            var cfgB = CurrentLobby.config.slots.FirstOrDefault(s => s.slotId == slotB && s.isActive);
            if (cfgA == null || cfgB == null)
            {
                return false;
            }

            int colorA = CurrentLobby.config.GetEffectiveColorIndex(slotA);
            int colorB = CurrentLobby.config.GetEffectiveColorIndex(slotB);
            if (colorA == colorB)
            {
                return false;
            }

            cfgA.colorIndex = colorB;
            cfgB.colorIndex = colorA;

            // Update lobby DTOs if present
            var lobbyA = CurrentLobby.humanSlots.FirstOrDefault(s => s.slotIndex == slotA);
            if (lobbyA != null) lobbyA.colorIndex = colorB;

            var lobbyB = CurrentLobby.humanSlots.FirstOrDefault(s => s.slotIndex == slotB);
            if (lobbyB != null) lobbyB.colorIndex = colorA;

            // Clear ready flags
            foreach (var slotInfo in CurrentLobby.humanSlots)
            {
                if (!slotInfo.isHost)
                {
                    slotInfo.isReady = false;
                }
            }

            BroadcastLobbyUpdate();
            return true;
        }

        public void SendSwapSlotColorsRequest(int slotA, int slotB)
        {
            if (!IsConnected || MatchStarted)
            {
                return;
            }

            if (IsHost)
            {
                HostSwapSlotColors(slotA, slotB);
            }
            else
            {
                SwapSlotColorsRequestData req = new SwapSlotColorsRequestData
                {
                    matchId = MatchId,
                    slotA = slotA,
                    slotB = slotB
                };
                SendToServer("Risk_SwapSlotColors", req);
            }
        }

        /// <summary>
        /// Accepts only a request from the host's own client id, so remote clients cannot change
        /// the rules through this message.
        /// </summary>
        public void HostHandleUpdateRoomRules(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost || senderClientId != LocalClientId || MatchStarted || CurrentLobby == null || CurrentLobby.config == null)
            {
                return;
            }

            reader.ReadValueSafe(out string json);
            UpdateRoomRulesRequestData req = JsonUtility.FromJson<UpdateRoomRulesRequestData>(json);
            if (req == null || req.matchId != MatchId)
            {
                return;
            }

            HostUpdateRoomRules(req.teamAName, req.teamBName, req.maxConquestsPerTurn, req.maxArmyPerTerritory, 
                req.allowDistantFortify, req.allowDraftAid, req.allowSkillDice, req.isCombatCardPrototype);
        }

        /// <summary>
        /// Applies the host's room rules to the lobby config. Team names go through
        /// MatchConfig.SanitizeTeamName. The conquest limit and army cap change only when they are
        /// among the allowed options; otherwise the earlier value stays. The combat-card prototype
        /// forces skill dice on.
        /// </summary>
        public bool HostUpdateRoomRules(string teamA, string teamB, int conqLimit, int armyCap, 
            bool allowDistantFortify = false, bool allowDraftAid = false, bool allowSkillDice = false, bool isCombatCardPrototype = false)
        {
            if (!IsHost || MatchStarted || CurrentLobby == null || CurrentLobby.config == null)
            {
                return false;
            }

            CurrentLobby.config.teamAName = MatchConfig.SanitizeTeamName(teamA);
            CurrentLobby.config.teamBName = MatchConfig.SanitizeTeamName(teamB);

            // Clamp conq limit and army cap
            if (MatchConfig.ConquestLimitOptions.Contains(conqLimit))
            {
                CurrentLobby.config.maxConquestsPerTurn = conqLimit;
            }
            if (MatchConfig.ArmyCapOptions.Contains(armyCap))
            {
                CurrentLobby.config.maxArmyPerTerritory = armyCap;
            }

            CurrentLobby.config.allowDistantFortify = allowDistantFortify;
            CurrentLobby.config.allowDraftAid = allowDraftAid;
            // Turning on the prototype turns skill dice on too, because the card timing bonuses
            // depend on them.
            CurrentLobby.config.allowSkillDice = allowSkillDice || isCombatCardPrototype;
            CurrentLobby.config.isCombatCardPrototype = isCombatCardPrototype;

            // Clear all non-host ready flags when rules change
            foreach (var slot in CurrentLobby.humanSlots)
            {
                if (!slot.isHost)
                {
                    slot.isReady = false;
                }
            }

            BroadcastLobbyUpdate();
            return true;
        }

        /// <summary>
        /// Turning the prototype off leaves allowSkillDice as it was. Only turning it on forces
        /// skill dice.
        /// </summary>
        public bool HostSetCombatCardPrototype(bool enabled)
        {
            if (!IsHost || MatchStarted || CurrentLobby == null || CurrentLobby.config == null)
            {
                return false;
            }

            CurrentLobby.config.isCombatCardPrototype = enabled;
            if (enabled)
            {
                CurrentLobby.config.allowSkillDice = true;
            }

            // Clear all non-host ready flags
            foreach (var slot in CurrentLobby.humanSlots)
            {
                if (!slot.isHost)
                {
                    slot.isReady = false;
                }
            }

            BroadcastLobbyUpdate();
            return true;
        }

        /// <summary>
        /// Returns a message for the UI, including the success message, never null. The checks run
        /// in order: already started, empty lobby, missing players, not ready. With 3 slots and 2
        /// connected, the message reports 1 player still to arrive.
        /// </summary>
        public string GetStartMatchGuardReason()
        {
            if (MatchStarted)
            {
                return "Maç zaten başlatıldı.";
            }

            if (CurrentLobby == null || CurrentLobby.humanSlots == null || CurrentLobby.humanSlots.Count == 0)
            {
                return "Lobi hazır değil.";
            }

            int totalNeeded = CurrentLobby.humanSlots.Count;
            int connectedCount = CurrentLobby.humanSlots.Count(s => s.isConnected);
            if (connectedCount < totalNeeded)
            {
                int waiting = totalNeeded - connectedCount;
                return $"{waiting} arkadaşının katılması bekleniyor";
            }

            bool allReady = CurrentLobby.humanSlots.All(s => s.isReady);
            if (!allReady)
            {
                return "Tüm oyuncuların hazır olması bekleniyor";
            }

            return "Tüm oyuncular hazır. Maçı başlatabilirsiniz!";
        }

        /// <summary>
        /// Turns any exception into a user-facing message. The full details are always logged
        /// first. The tests run in order and the first match wins. The first two also check device
        /// reachability and the cloud project id, so any exception while offline is reported as a
        /// connection problem. With no match, the inner exception's message is used when there is
        /// one.
        /// </summary>
        public static string CategorizeError(Exception ex, string context = "")
        {
            if (ex == null) return "Bilinmeyen bir hata oluştu.";
            UnityEngine.Debug.LogError($"[OnlineManager] {context} Error: {ex.GetType().Name} - {ex.Message}\nStackTrace:\n{ex.StackTrace}");
            
            string msg = ex.Message ?? "";
            if (msg.Contains("INTERNET_NOT_REACHABLE") || Application.internetReachability == NetworkReachability.NotReachable)
                return "İnternet bağlantısı bulunamadı. Lütfen Wi-Fi veya hücresel veri bağlantınızı kontrol edin.";
            if (msg.Contains("CLOUD_PROJECT_NOT_LINKED") || string.IsNullOrEmpty(Application.cloudProjectId))
                return "Bulut sunucusuna erişilemedi: Unity Cloud Proje Kimliği tanımlanmamış. Yerel ağ üzerinden oynamak için 'Gelişmiş Seçenekler' bölümünü kullanabilirsiniz.";
            if (msg.Contains("Failed to transmit data") || msg.Contains("curl error 55") || msg.Contains("Cannot resolve") || msg.Contains("SocketException") || msg.Contains("Connection refused") || msg.Contains("Timed out") || msg.Contains("Timeout"))
                return "İnternet bağlantı sorunu: Sunucuya veri iletilemedi. Ağ bağlantınızı kontrol edip tekrar deneyin.";
            if (msg.Contains("Invalid join code") || msg.Contains("JoinCodeInvalid") || msg.Contains("InvalidRequest") || msg.Contains("InvalidCode"))
                return "Girilen oda kodu geçersiz veya hatalı. Lütfen oda kodunun 6 haneli olduğundan ve doğru yazıldığından emin olun.";
            if (msg.Contains("SessionNotFound") || msg.Contains("NotFound") || msg.Contains("EntityNotFound") || msg.Contains("404") || msg.Contains("bulunamadı") || msg.Contains("not exist"))
                return "Oda bulunamadı. Bu kodla açık bir oda yok veya oda sahibi oturumu kapatmış.";
            if (msg.Contains("SessionClosed") || msg.Contains("Expired") || msg.Contains("kapanmış"))
                return "Oda kapatılmış veya oturum süresi dolmuş.";
            if (msg.Contains("SessionFull") || msg.Contains("MaxPlayers") || msg.Contains("dolu") || msg.Contains("sınırına ulaşıldı"))
                return "Oda dolu. Bu oda insan kontenjanına ulaşmış.";
            if (msg.Contains("protokol") || msg.Contains("ProtocolVersion"))
                return "Oyun sürümü uyuşmazlığı. Lütfen oyununuzu en son sürüme güncelleyin.";

            return "Bağlantı sırasında bir hata oluştu: " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
        }

        /// <summary>
        /// Every human slot must be both connected and ready. The host slot is set ready by the
        /// lobby code, so the remote players decide.
        /// </summary>
        public bool HostCanStartMatch()
        {
            if (!IsHost || MatchStarted)
            {
                return false;
            }

            if (CurrentLobby == null || CurrentLobby.humanSlots == null || CurrentLobby.humanSlots.Count == 0)
            {
                return false;
            }

            return CurrentLobby.humanSlots.All(s => s.isConnected && s.isReady);
        }

        /// <summary>
        /// Only the host's own client may trigger the start through the message.
        /// </summary>
        private void HostHandleStartMatch(ulong senderClientId, FastBufferReader reader)
        {
            if (senderClientId != networkManager.LocalClientId)
            {
                return;
            }
            HostStartMatch();
        }

        /// <summary>
        /// Builds the authoritative model from the lobby and sends every client the match setup. It
        /// then broadcasts snapshots with each player's hand and starts the first bot turn if a bot
        /// moves first.
        /// </summary>
        public void HostStartMatch()
        {
            if (!IsHost || !HostCanStartMatch())
            {
                return;
            }

            MatchStarted = true;
            CurrentLobby.matchStarted = true;

            // Reuses the controller's loaded map when there is one. Otherwise the map is loaded
            // from the "World/Map" resource, so the host works without a game controller.
            WorldMap map = (gameController != null && gameController.Model != null) ? gameController.Model.Map : new WorldModel(JsonUtility.FromJson<WorldMap>(Resources.Load<TextAsset>("World/Map").text)).Map;
            hostModel = new WorldModel(map);
            if (CurrentLobby.config != null)
            {
                // Final lobby names and colours are copied into the config slots before the match
                // is built, so the model uses what players chose in the lobby.
                foreach (var hSlot in CurrentLobby.humanSlots)
                {
                    var cfgSlot = CurrentLobby.config.slots.FirstOrDefault(s => s.slotId == hSlot.slotIndex);
                    if (cfgSlot != null)
                    {
                        cfgSlot.name = hSlot.playerName;
                        if (hSlot.colorIndex >= 0)
                        {
                            cfgSlot.colorIndex = hSlot.colorIndex;
                        }
                    }
                }
                hostModel.NewTeamMatch(CurrentLobby.config);
            }
            else
            {
                string[] humanNames = CurrentLobby.humanSlots.Select(s => s.playerName).ToArray();
                string[] botNames = CurrentLobby.botNames.ToArray();
                hostModel.NewTeamMatch3v3(CurrentLobby.botDifficulty, 0, humanNames, botNames);
            }
            // Revision 1 marks the first valid state. Clients adopt it from the initial snapshot.
            CurrentRevision = 1;

            if (gameController != null)
            {
                // The controller gets this same model instance, so the host's own screen shows the
                // authoritative state directly.
                gameController.Model = hostModel;
            }

            // The setup snapshot is built for index -1, so it carries no cards. Each player's hand
            // arrives with the BroadcastFullSnapshot that follows.
            StartMatchData matchData = new StartMatchData
            {
                matchId = MatchId,
                botDifficulty = CurrentLobby.botDifficulty,
                playerNames = (string[])hostModel.State.playerNames.Clone(),
                playerTeams = (int[])hostModel.State.playerTeams.Clone(),
                playerIsBot = (bool[])hostModel.State.playerIsBot.Clone(),
                teamAName = hostModel.State.teamAName,
                teamBName = hostModel.State.teamBName,
                playerColors = hostModel.State.playerColors != null ? (int[])hostModel.State.playerColors.Clone() : new int[0],
                maxConquestsPerTurn = hostModel.State.maxConquestsPerTurn,
                maxArmyPerTerritory = hostModel.State.maxArmyPerTerritory,
                saveVersion = hostModel.State.version,
                allowDistantFortify = hostModel.State.allowDistantFortify,
                allowDraftAid = hostModel.State.allowDraftAid,
                allowSkillDice = hostModel.State.allowSkillDice,
                isCombatCardPrototype = hostModel.State.isCombatCardPrototypeMatch,
                playerBotLevels = hostModel.State.playerBotLevels != null ? (int[])hostModel.State.playerBotLevels.Clone() : new int[hostModel.PlayerCount],
                initialSnapshot = CreateSnapshotForPlayer(-1)
            };

            BroadcastMessage("Risk_StartMatch", matchData);
            BroadcastFullSnapshot();

            OnMatchStarted?.Invoke();

            CheckTriggerBotTurn();
        }

        // Backwards-compatible wrappers for unit tests
        public static bool EvaluateTimingSkill(float elapsedSeconds, float frequency, float initialPhase, float hostElapsedSeconds, bool validateHostElapsed = true, float jitterTolerance = CombatSkillConfig.ClockDriftToleranceSec)
        {
            return EvaluateTimingBonus(elapsedSeconds, frequency, initialPhase, hostElapsedSeconds, 1.0f, validateHostElapsed, jitterTolerance) > 0;
        }

        public static int EvaluateTimingBonus(float elapsedSeconds, float frequency, float initialPhase, float hostElapsedSeconds, float zoneMultiplier = 1f, bool validateHostElapsed = true, float jitterTolerance = CombatSkillConfig.ClockDriftToleranceSec)
        {
            return CombatSkillConfig.EvaluateTimingBonus(elapsedSeconds, frequency, initialPhase, hostElapsedSeconds, zoneMultiplier, validateHostElapsed, jitterTolerance);
        }

        /// <summary>
        /// Bots and unknown players count as non-mobile. The flag picks the platform-specific
        /// timing frequency and zone multiplier.
        /// </summary>
        public bool IsPlayerMobile(int playerIndex)
        {
            if (CurrentLobby != null && CurrentLobby.humanSlots != null)
            {
                var slot = CurrentLobby.humanSlots.FirstOrDefault(s => s.playerIndex == playerIndex);
                if (slot != null)
                {
                    return slot.isMobile;
                }
            }
            return false;
        }

        /// <summary>
        /// Creates the single pending battle for a legal attack, sends its setup to everyone and
        /// resolves it at once when both sides are already committed. It returns null when the host
        /// has no model, the phase is not Attack, the attack is illegal or another battle is
        /// pending. The returned object is still valid after an immediate resolution.
        /// </summary>
        public HostActiveBattle CreateAuthoritativeBattlePreparation(int sourceRegion, int targetRegion, int requestedAttackDice = 0, float attackerElapsedSeconds = 0f, bool hasAttackerTiming = false, float attackerTimingValue = 0.5f, string commandId = null, int attackerCard = 0)
        {
            if (hostModel == null || hostModel.State == null)
            {
                return null;
            }

            var state = hostModel.State;
            if (state.phase != Phase.Attack)
            {
                return null;
            }

            if (hostModel.AttackError(sourceRegion, targetRegion) != null)
            {
                return null;
            }

            if (hostActiveBattle != null)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Cannot create battle preparation: Another battle preparation is already active.");
                return null;
            }

            int attacker = state.owners[sourceRegion];
            int defender = state.owners[targetRegion];

            bool hostIsBotAttacker = hostModel.IsBot(attacker);
            bool hostIsBotDefender = hostModel.IsBot(defender);

            string battleId = Guid.NewGuid().ToString("N").Substring(0, 10);

            int sourceTroops = state.troops[sourceRegion];
            int targetTroops = state.troops[targetRegion];

            int maxAttackDice = Math.Min(3, state.troops[sourceRegion] - 1);
            // A request outside 1 to the maximum falls back to the maximum. With 3 source troops
            // the maximum is 2, so a request of 0 or 5 becomes 2.
            int finalAttackDice = (requestedAttackDice >= 1 && requestedAttackDice <= maxAttackDice) ? requestedAttackDice : maxAttackDice;

            int initialAttackBonus = 0;
            bool attackerSkillSuccess = false;
            bool attackerCommitted = false;
            // A bot attacker commits at once, with a skill roll only when skill dice are allowed.
            // A human attacker commits at once when skill dice are off, since there is no timing
            // input to wait for.
            if (hostIsBotAttacker)
            {
                attackerSkillSuccess = state.allowSkillDice ? hostModel.BotSkillRoll(attacker) : false;
                initialAttackBonus = attackerSkillSuccess ? 1 : 0;
                attackerCommitted = true;
            }
            else if (!state.allowSkillDice)
            {
                attackerCommitted = true;
            }

            int maxDefenseDice = Math.Min(2, state.troops[targetRegion]);
            int initialDefenseBonus = 0;
            bool defenderSkillSuccess = false;
            // A bot defender commits at once with the maximum defense dice. A human defender must
            // send input or wait for the deadline.
            bool defenderCommitted = hostIsBotDefender;

            if (hostIsBotDefender && state.allowSkillDice)
            {
                defenderSkillSuccess = hostModel.BotSkillRoll(defender);
                initialDefenseBonus = defenderSkillSuccess ? 1 : 0;
            }

            float now = Time.unscaledTime;
            float battleTimeout = CombatSkillConfig.BaseTimeoutSeconds;

            bool isAttackerMobile = IsPlayerMobile(attacker);
            bool isDefenderMobile = IsPlayerMobile(defender);

            float attackerFrequency = CombatSkillConfig.GetPlatformFrequency((CombatCardType)attackerCard, isAttackerMobile);
            float attackerZoneMult = CombatSkillConfig.GetPlatformZoneMultiplier((CombatCardType)attackerCard, isAttackerMobile);

            // The defender always starts with no card, so its timing uses the platform's base
            // values until it selects a card.
            float defenderFrequency = CombatSkillConfig.GetPlatformFrequency(CombatCardType.None, isDefenderMobile);
            float defenderZoneMult = CombatSkillConfig.GetPlatformZoneMultiplier(CombatCardType.None, isDefenderMobile);

            hostActiveBattle = new HostActiveBattle
            {
                battleId = battleId,
                matchId = MatchId,
                revision = CurrentRevision,
                source = sourceRegion,
                target = targetRegion,
                attacker = attacker,
                defender = defender,
                sourceTroops = sourceTroops,
                targetTroops = targetTroops,
                startTime = now,
                deadline = now + battleTimeout,
                attackerFrequency = attackerFrequency,
                attackerInitialPhase = 0f,
                attackerZoneMultiplier = attackerZoneMult,
                defenderFrequency = defenderFrequency,
                defenderInitialPhase = 0f,
                defenderZoneMultiplier = defenderZoneMult,
                isBotDefender = hostIsBotDefender,
                isBotAttacker = hostIsBotAttacker,
                attackerCommitted = attackerCommitted,
                defenderCommitted = defenderCommitted,
                requestedAttackDice = finalAttackDice,
                requestedDefenseDice = maxDefenseDice,
                attackerTimingValue = attackerTimingValue,
                defenderTimingValue = 0.5f,
                hasAttackerTiming = hasAttackerTiming,
                hasDefenderTiming = false,
                attackSkillApplied = attackerSkillSuccess,
                defenseSkillApplied = defenderSkillSuccess,
                attackBonusEarned = initialAttackBonus,
                defenseBonusEarned = initialDefenseBonus,
                attackerCard = attackerCard,
                defenderCard = 0
            };

            // Each stock is read only when the stock array exists and is long enough, otherwise 0.
            // The stocks are sent so both clients can show which cards they can still play.
            int attackerFocusStock = (state.combatCardFocusStocks != null && attacker < state.combatCardFocusStocks.Length) ? state.combatCardFocusStocks[attacker] : 0;
            int attackerPrecisionStock = (state.combatCardPrecisionStocks != null && attacker < state.combatCardPrecisionStocks.Length) ? state.combatCardPrecisionStocks[attacker] : 0;
            int defenderFocusStock = (state.combatCardFocusStocks != null && defender < state.combatCardFocusStocks.Length) ? state.combatCardFocusStocks[defender] : 0;
            int defenderPrecisionStock = (state.combatCardPrecisionStocks != null && defender < state.combatCardPrecisionStocks.Length) ? state.combatCardPrecisionStocks[defender] : 0;

            OnlineBattlePrepareData prepData = new OnlineBattlePrepareData
            {
                matchId = MatchId,
                battleId = battleId,
                revision = CurrentRevision,
                source = sourceRegion,
                target = targetRegion,
                attacker = attacker,
                defender = defender,
                sourceTroops = sourceTroops,
                targetTroops = targetTroops,
                timeoutSeconds = battleTimeout,
                attackerFrequency = attackerFrequency,
                attackerInitialPhase = 0f,
                attackerZoneMultiplier = attackerZoneMult,
                defenderFrequency = defenderFrequency,
                defenderInitialPhase = 0f,
                defenderZoneMultiplier = defenderZoneMult,
                attackerIsMobile = isAttackerMobile,
                defenderIsMobile = isDefenderMobile,
                timingFrequency = attackerFrequency,
                timingInitialPhase = 0f,
                zoneMultiplier = attackerZoneMult,
                requestedAttackDice = finalAttackDice,
                attackerTimingValue = attackerTimingValue,
                attackerSkillSuccess = attackerSkillSuccess,
                attackerBonus = initialAttackBonus,
                attackerCard = attackerCard,
                defenderCard = 0,
                hostElapsedSeconds = 0f,
                attackerCommitted = attackerCommitted,
                defenderCommitted = defenderCommitted,
                requestedDefenseDice = maxDefenseDice,
                defenderTimingValue = 0.5f,
                defenderBonus = initialDefenseBonus,
                attackerFocusStock = attackerFocusStock,
                attackerPrecisionStock = attackerPrecisionStock,
                defenderFocusStock = defenderFocusStock,
                defenderPrecisionStock = defenderPrecisionStock,
                isCombatCardPrototypeMatch = state.isCombatCardPrototypeMatch
            };

            // Clients receive the preparation by message. The host's own listeners get it through
            // the event, as they do not go through the message handler.
            BroadcastMessage("Risk_BattlePrepare", prepData);
            OnBattlePrepared?.Invoke(prepData);

            // Kept before any resolution, because ResolveActiveBattle sets hostActiveBattle to
            // null.
            var createdBattle = hostActiveBattle;

            // Stored before a possible immediate resolution, so the command id is available there
            // and for later input-driven resolution.
            pendingAttackCommandId = commandId;

            if (defenderCommitted && attackerCommitted)
            {
                ResolveActiveBattle(commandId);
            }

            return createdBattle;
        }

        /// <summary>
        /// Applies a player's move on the host after checks in a fixed order: match id, command id,
        /// duplicates, sender owns the player, exact revision, turn and elimination, no pending
        /// battle, no presentation delay. A duplicate or rejected move gets a fresh snapshot tagged
        /// with the rejected id. An applied move raises the revision, broadcasts snapshots and may
        /// start a bot turn.
        /// </summary>
        public void HostHandleMoveCommand(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost || !MatchStarted || hostModel == null)
            {
                return;
            }

            reader.ReadValueSafe(out string json);
            OnlineMoveCommand cmd = JsonUtility.FromJson<OnlineMoveCommand>(json);

            if (string.IsNullOrEmpty(cmd.matchId) || cmd.matchId != MatchId)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Move rejected: Mismatched or empty matchId {cmd.matchId}");
                return;
            }

            if (string.IsNullOrEmpty(cmd.commandId))
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Move rejected: Empty commandId");
                return;
            }

            // A repeated command id is not run again. The sender gets the current state instead,
            // so a retry after a lost reply comes back to a consistent view.
            if (executedCommandIds.Contains(cmd.commandId))
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Move rejected: Duplicate commandId {cmd.commandId}");
                SendSnapshotToPlayer(cmd.playerIndex, cmd.commandId);
                return;
            }

            // The sender is found by connected client id, and its slot's player index must match
            // the command. This stops a client from moving for another player.
            var slot = CurrentLobby.humanSlots.FirstOrDefault(s => s.isConnected && s.clientId == senderClientId);
            if (slot == null || slot.playerIndex != cmd.playerIndex)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Move rejected: Sender does not own playerIndex {cmd.playerIndex}");
                if (slot != null) SendSnapshotToPlayer(slot.playerIndex, cmd.commandId);
                return;
            }

            // Only commands built against the current revision are run. For example, a command
            // sent at revision 7 after the host moved to 8 is refused, and the snapshot sent back
            // lets the client rebuild.
            if (cmd.expectedRevision != CurrentRevision)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Move rejected: Strict revision mismatch. Exp: {cmd.expectedRevision}, Cur: {CurrentRevision}");
                SendSnapshotToPlayer(cmd.playerIndex, cmd.commandId);
                return;
            }

            var s = hostModel.State;
            if (s.player != cmd.playerIndex || s.winner >= 0 || hostModel.IsEliminated(cmd.playerIndex))
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Move rejected: Out of turn or eliminated for player {cmd.playerIndex}");
                SendSnapshotToPlayer(cmd.playerIndex, cmd.commandId);
                return;
            }

            if (hostActiveBattle != null)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Move rejected: Battle preparation is active.");
                SendSnapshotToPlayer(cmd.playerIndex, cmd.commandId);
                return;
            }

            if (Time.unscaledTime < nextAllowedActionTime)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Move rejected: Battle reading presentation delay active.");
                SendSnapshotToPlayer(cmd.playerIndex, cmd.commandId);
                return;
            }

            bool success = false;
            OnlineBattleEventData battleEvent = null;

            try
            {
                switch (cmd.commandType)
                {
                    case CommandType.Place:
                        // A draft placement must target a region the current player owns, with an
                        // amount from 1 up to the remaining reserve.
                        if (s.phase == Phase.Draft && cmd.sourceRegion >= 0 && cmd.sourceRegion < s.owners.Length && s.owners[cmd.sourceRegion] == s.player && cmd.amount > 0 && cmd.amount <= s.reserve)
                        {
                            hostModel.Place(cmd.sourceRegion, cmd.amount);
                            success = true;
                        }
                        break;
                    case CommandType.NextPhase:
                        // Ending the draft needs an empty reserve and no forced card trade. When
                        // reserve is left but no region can take more armies, the leftover is
                        // discarded instead, so the player is not stuck.
                        if (s.phase == Phase.Draft && s.reserve == 0 && !hostModel.MustTrade)
                        {
                            hostModel.NextPhase();
                            success = true;
                        }
                        else if (s.phase == Phase.Draft && s.reserve > 0 && !hostModel.MustTrade && hostModel.TotalRemainingDraftCapacity(s.player) == 0)
                        {
                            hostModel.DiscardUnusableReserve();
                            success = true;
                        }
                        else if (s.phase == Phase.Attack)
                        {
                            hostModel.NextPhase();
                            success = true;
                        }
                        else if (s.phase == Phase.Fortify)
                        {
                            hostModel.EndTurn();
                            success = true;
                        }
                        break;
                    case CommandType.DiscardReserve:
                        if (s.phase == Phase.Draft && s.reserve > 0 && !hostModel.MustTrade && hostModel.TotalRemainingDraftCapacity(s.player) == 0)
                        {
                            hostModel.DiscardUnusableReserve();
                            success = true;
                        }
                        break;
                    case CommandType.Attack:
                    case CommandType.SeriesAttack:
                        if (hostActiveBattle != null)
                        {
                            UnityEngine.Debug.LogWarning("[OnlineHost] Attack rejected: Another battle is currently active.");
                            SendSnapshotToPlayer(cmd.playerIndex, cmd.commandId);
                            return;
                        }
                        // An attack does not change the revision here. It opens a battle and
                        // returns. Revision, command dedup and snapshots follow only when
                        // ResolveActiveBattle runs.
                        if (s.phase == Phase.Attack && hostModel.AttackError(cmd.sourceRegion, cmd.targetRegion) == null)
                        {
                            CreateAuthoritativeBattlePreparation(cmd.sourceRegion, cmd.targetRegion, cmd.requestedAttackDice, cmd.attackerElapsedSeconds, cmd.hasAttackerTiming, cmd.attackerTimingValue, cmd.commandId, cmd.combatCard);
                            return;
                        }
                        break;
                    case CommandType.CaptureAdvance:
                        // A capture advance is accepted while an advance is pending, with an
                        // amount from 0 up to the model's AdvanceMaximum.
                        if (s.advanceSource > 0 && cmd.amount >= 0 && cmd.amount <= hostModel.AdvanceMaximum)
                        {
                            hostModel.FinishCaptureAdvance(cmd.amount);
                            success = true;
                        }
                        break;
                    case CommandType.Fortify:
                        if (s.phase == Phase.Fortify && !s.fortified && cmd.amount > 0 && hostModel.FortifyError(cmd.sourceRegion, cmd.targetRegion) == null)
                        {
                            hostModel.Fortify(cmd.sourceRegion, cmd.targetRegion, cmd.amount);
                            success = true;
                        }
                        break;
                    case CommandType.TradeCards:
                        if (s.phase == Phase.Draft && cmd.cardIndices != null && cmd.cardIndices.Length == 3 && hostModel.ValidCardSet(cmd.cardIndices, s.player))
                        {
                            hostModel.TradeCards(cmd.cardIndices);
                            success = true;
                        }
                        break;
                    case CommandType.EndTurn:
                        if (s.phase == Phase.Fortify)
                        {
                            hostModel.EndTurn();
                            success = true;
                        }
                        break;
                    case CommandType.DonateAid:
                        if ((s.phase == Phase.Draft) && hostModel.DonateAidError(cmd.targetRegion, cmd.amount) == null)
                        {
                            hostModel.DonateAid(cmd.targetRegion, cmd.amount);
                            success = true;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Command execution exception: {ex.Message}");
                success = false;
            }

            if (success)
            {
                // The id is recorded only for applied commands, so a rejected command can be
                // retried with the same id once it becomes valid.
                executedCommandIds.Add(cmd.commandId);
                CurrentRevision++;
                BroadcastFullSnapshot(cmd.commandId, battleEvent);
                CheckTriggerBotTurn();
            }
            else
            {
                SendSnapshotToPlayer(cmd.playerIndex, cmd.commandId);
            }
        }

        /// <summary>
        /// Handles the attacker's timed input for the pending battle. The ids must match and the
        /// revision must be unchanged. The sender must be the attacker, or the host itself, so a
        /// host client can submit input for a battle it presents locally.
        /// </summary>
        public void HostHandleAttackInput(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost || hostActiveBattle == null)
            {
                return;
            }

            if (hostActiveBattle.attackerCommitted)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Attack input rejected: Attacker already committed.");
                return;
            }

            reader.ReadValueSafe(out string json);
            OnlineAttackInputData data = JsonUtility.FromJson<OnlineAttackInputData>(json);
            if (data == null || string.IsNullOrEmpty(data.matchId) || data.matchId != MatchId || data.battleId != hostActiveBattle.battleId)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Attack input rejected: matchId or battleId mismatch.");
                return;
            }

            if (hostActiveBattle.revision != CurrentRevision)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Attack input rejected: Revision mismatch.");
                return;
            }

            var senderSlot = CurrentLobby?.humanSlots?.FirstOrDefault(s => s.isConnected && s.clientId == senderClientId);
            // A sender not found among connected slots gets player index -1, which never matches a
            // real attacker.
            int senderPid = senderClientId == LocalClientId ? MyPlayerIndex : (senderSlot != null ? senderSlot.playerIndex : -1);

            if (senderPid != hostActiveBattle.attacker && senderClientId != LocalClientId)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Attack input rejected: sender {senderPid} is not attacker {hostActiveBattle.attacker}");
                return;
            }

            HostHandleAttackInputInternal(senderClientId, senderPid, data);
        }

        /// <summary>
        /// Commits the attacker's input. Dice are clamped again against current troops, and any
        /// timing bonus is computed from both the client-reported and the host-measured elapsed
        /// time since the battle began. The battle resolves as soon as the defender has also
        /// committed.
        /// </summary>
        public void HostHandleAttackInputInternal(ulong senderClientId, int senderPid, OnlineAttackInputData data)
        {
            if (hostActiveBattle == null || data == null) return;

            if (hostActiveBattle.attackerCommitted)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Attack input rejected: Attacker already committed.");
                return;
            }

            int maxDice = Math.Min(3, hostModel.State.troops[hostActiveBattle.source] - 1);
            int finalDice = (data.requestedAttackDice >= 1 && data.requestedAttackDice <= maxDice) ? data.requestedAttackDice : maxDice;
            hostActiveBattle.requestedAttackDice = finalDice;

            float now = Time.unscaledTime;
            float elapsed = now - hostActiveBattle.startTime;
            int bonusEarned = 0;
            
            // Force host-approved card onto payload to avoid client-side card switching
            int preApprovedCard = hostActiveBattle.attackerCard;
            // The card stays whatever the host approved through card selection. A different card
            // named in the input is only logged and otherwise ignored.
            if (data.cardUsed != preApprovedCard)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Attack input data.cardUsed ({data.cardUsed}) differs from pre-approved attackerCard ({preApprovedCard}). Enforcing pre-approved card.");
            }

            float freq = hostActiveBattle.attackerFrequency;
            float phase = hostActiveBattle.attackerInitialPhase;
            float zoneMult = hostActiveBattle.attackerZoneMultiplier;

            // With skill dice off, or no timing sent, the bonus is 0, whatever timing value the
            // client sent.
            if (hostModel.State.allowSkillDice)
            {
                if (data.hasAttackerTiming)
                {
                    bonusEarned = EvaluateTimingBonus(data.attackerElapsedSeconds, freq, phase, elapsed, zoneMult, true, CombatSkillConfig.ClockDriftToleranceSec);
                }
            }
            hostActiveBattle.attackBonusEarned = bonusEarned;
            hostActiveBattle.attackSkillApplied = bonusEarned > 0;
            hostActiveBattle.attackerTimingValue = data.attackerTimingValue;
            hostActiveBattle.hasAttackerTiming = data.hasAttackerTiming;
            hostActiveBattle.attackerCommitted = true;

            if (hostActiveBattle.attackerCommitted && hostActiveBattle.defenderCommitted)
            {
                ResolveActiveBattle();
            }
        }

        /// <summary>
        /// The defender's mirror of HostHandleAttackInput, with the same id, revision and sender
        /// checks against the defender.
        /// </summary>
        public void HostHandleDefenseInput(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost || hostActiveBattle == null)
            {
                return;
            }

            if (hostActiveBattle.defenderCommitted)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Defense input rejected: Defender already committed.");
                return;
            }

            reader.ReadValueSafe(out string json);
            OnlineDefenseInputData data = JsonUtility.FromJson<OnlineDefenseInputData>(json);
            if (data == null || string.IsNullOrEmpty(data.matchId) || data.matchId != MatchId || data.battleId != hostActiveBattle.battleId)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Defense input rejected: matchId or battleId mismatch.");
                return;
            }

            if (hostActiveBattle.revision != CurrentRevision)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Defense input rejected: Revision mismatch.");
                return;
            }

            var senderSlot = CurrentLobby?.humanSlots?.FirstOrDefault(s => s.isConnected && s.clientId == senderClientId);
            int senderPid = senderClientId == LocalClientId ? MyPlayerIndex : (senderSlot != null ? senderSlot.playerIndex : -1);

            if (senderPid != hostActiveBattle.defender && senderClientId != LocalClientId)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Defense input rejected: sender {senderPid} is not defender {hostActiveBattle.defender}");
                return;
            }

            HostHandleDefenseInputInternal(senderClientId, senderPid, data);
        }

        /// <summary>
        /// Commits the defender's input. Dice are at most min(2, target troops), and the timing
        /// bonus uses the defender's own frequency, phase and zone multiplier.
        /// </summary>
        public void HostHandleDefenseInputInternal(ulong senderClientId, int senderPid, OnlineDefenseInputData data)
        {
            if (hostActiveBattle == null || data == null) return;

            if (hostActiveBattle.defenderCommitted)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Defense input rejected: Defender already committed.");
                return;
            }

            int maxDice = Math.Min(2, hostModel.State.troops[hostActiveBattle.target]);
            int finalDice = (data.requestedDefenseDice >= 1 && data.requestedDefenseDice <= maxDice) ? data.requestedDefenseDice : maxDice;
            hostActiveBattle.requestedDefenseDice = finalDice;

            float now = Time.unscaledTime;
            float elapsed = now - hostActiveBattle.startTime;
            int bonusEarned = 0;

            // Force host-approved card onto payload to avoid client-side card switching
            int preApprovedCard = hostActiveBattle.defenderCard;
            if (data.cardUsed != preApprovedCard)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Defense input data.cardUsed ({data.cardUsed}) differs from pre-approved defenderCard ({preApprovedCard}). Enforcing pre-approved card.");
            }

            float freq = hostActiveBattle.defenderFrequency;
            float phase = hostActiveBattle.defenderInitialPhase;
            float zoneMult = hostActiveBattle.defenderZoneMultiplier;

            if (hostModel.State.allowSkillDice)
            {
                if (data.hasDefenderTiming)
                {
                    bonusEarned = EvaluateTimingBonus(data.defenderElapsedSeconds, freq, phase, elapsed, zoneMult, true, CombatSkillConfig.ClockDriftToleranceSec);
                }
            }
            hostActiveBattle.defenseBonusEarned = bonusEarned;
            hostActiveBattle.defenseSkillApplied = bonusEarned > 0;
            hostActiveBattle.defenderTimingValue = data.defenderTimingValue;
            hostActiveBattle.hasDefenderTiming = data.hasDefenderTiming;
            hostActiveBattle.defenderCommitted = true;

            if (hostActiveBattle.attackerCommitted && hostActiveBattle.defenderCommitted)
            {
                ResolveActiveBattle();
            }
        }

        /// <summary>
        /// Ends the pending battle. It is cleared and the presentation delay set before anything
        /// else, so a second input or Update cannot resolve the same battle twice. The battle is
        /// checked against live state; if anything moved on, it is cancelled and a snapshot sent.
        /// Otherwise the attack is applied, card stocks are used up, the revision is raised and the
        /// result goes out with the snapshots.
        /// </summary>
        public void ResolveActiveBattle(string cmdId = null)
        {
            if (hostActiveBattle == null)
            {
                return;
            }
            var battle = hostActiveBattle;
            hostActiveBattle = null;
            // An explicit id wins. Otherwise the attack command's id saved at preparation is used,
            // so the attacker can match the result to its command.
            string effectiveCmdId = cmdId ?? pendingAttackCommandId;
            pendingAttackCommandId = null;
            nextAllowedActionTime = Time.unscaledTime + BotTurnBattleDelay;

            // Any change since preparation cancels the battle: another match, a newer revision,
            // another player's turn, a phase other than Attack, or an attack that is no longer
            // legal. The revision is not raised.
            if (hostModel == null || hostModel.State == null || battle.matchId != MatchId || battle.revision != CurrentRevision || battle.attacker != hostModel.State.player || hostModel.State.phase != Phase.Attack || hostModel.AttackError(battle.source, battle.target) != null)
            {
                string err = hostModel == null || hostModel.State == null ? "Null hostModel" :
                    battle.matchId != MatchId ? $"MatchId mismatch ('{battle.matchId}' != '{MatchId}')" :
                    battle.revision != CurrentRevision ? $"Revision mismatch ({battle.revision} != {CurrentRevision})" :
                    battle.attacker != hostModel.State.player ? $"Attacker mismatch ({battle.attacker} != {hostModel.State.player})" :
                    hostModel.State.phase != Phase.Attack ? $"Phase mismatch ({hostModel.State.phase} != Attack)" :
                    hostModel.AttackError(battle.source, battle.target);
                UnityEngine.Debug.LogWarning($"[OnlineHost] ResolveActiveBattle cancelled: {err}");
                if (!string.IsNullOrEmpty(effectiveCmdId))
                {
                    SendSnapshotToPlayer(battle.attacker, effectiveCmdId);
                }
                BroadcastFullSnapshot();
                return;
            }

            Battle result = hostModel.Attack(battle.source, battle.target, battle.requestedAttackDice, battle.requestedDefenseDice, battle.attackBonusEarned, battle.defenseBonusEarned, battle.attackerCard, battle.defenderCard);

            // Decrement reusable prototype stocks
            if (hostModel.State != null && hostModel.State.isCombatCardPrototypeMatch)
            {
                var state = hostModel.State;
                if (battle.attackerCard == (int)CombatCardType.Focus && state.combatCardFocusStocks != null && battle.attacker >= 0 && battle.attacker < state.combatCardFocusStocks.Length)
                {
                    if (state.combatCardFocusStocks[battle.attacker] > 0)
                    {
                        state.combatCardFocusStocks[battle.attacker]--;
                    }
                }
                else if (battle.attackerCard == (int)CombatCardType.Precision && state.combatCardPrecisionStocks != null && battle.attacker >= 0 && battle.attacker < state.combatCardPrecisionStocks.Length)
                {
                    if (state.combatCardPrecisionStocks[battle.attacker] > 0)
                    {
                        state.combatCardPrecisionStocks[battle.attacker]--;
                    }
                }

                if (battle.defenderCard == (int)CombatCardType.Focus && state.combatCardFocusStocks != null && battle.defender >= 0 && battle.defender < state.combatCardFocusStocks.Length)
                {
                    if (state.combatCardFocusStocks[battle.defender] > 0)
                    {
                        state.combatCardFocusStocks[battle.defender]--;
                    }
                }
                else if (battle.defenderCard == (int)CombatCardType.Precision && state.combatCardPrecisionStocks != null && battle.defender >= 0 && battle.defender < state.combatCardPrecisionStocks.Length)
                {
                    if (state.combatCardPrecisionStocks[battle.defender] > 0)
                    {
                        state.combatCardPrecisionStocks[battle.defender]--;
                    }
                }
            }

            // With a null result nothing is broadcast and the revision stays the same.
            if (result != null)
            {
                if (!string.IsNullOrEmpty(effectiveCmdId))
                {
                    executedCommandIds.Add(effectiveCmdId);
                }

                CurrentRevision++;

                // Optional dice arrays fall back to the final dice, so clients always get arrays
                // to show, even when the model did not record base or skill dice.
                OnlineBattleEventData eventData = new OnlineBattleEventData
                {
                    matchId = MatchId,
                    battleId = battle.battleId,
                    source = result.source,
                    target = result.target,
                    attacker = result.attacker,
                    defender = result.defender,
                    attackDice = result.attackDice,
                    defenseDice = result.defenseDice,
                    baseAttackDice = result.baseAttackDice ?? result.attackDice,
                    baseDefenseDice = result.baseDefenseDice ?? result.defenseDice,
                    skillAttackDice = result.skillAttackDice ?? result.attackDice,
                    skillDefenseDice = result.skillDefenseDice ?? result.defenseDice,
                    attackSkillApplied = result.attackSkillApplied,
                    defenseSkillApplied = result.defenseSkillApplied,
                    attackSkillBonusIndex = result.attackSkillBonusIndex,
                    defenseSkillBonusIndex = result.defenseSkillBonusIndex,
                    lostAttack = result.lostAttack,
                    lostDefense = result.lostDefense,
                    captured = result.captured,
                    moved = result.moved,
                    sourceAfter = result.sourceAfter,
                    targetAfter = result.targetAfter,
                    advanceSource = hostModel.State.advanceSource,
                    advanceTarget = hostModel.State.advanceTarget,
                    attackBonusEarned = result.attackBonusEarned,
                    defenseBonusEarned = result.defenseBonusEarned,
                    attackBonusApplied = result.attackBonusApplied,
                    defenseBonusApplied = result.defenseBonusApplied,
                    attackerCard = result.attackerActiveCard,
                    defenderCard = result.defenderActiveCard,
                    attackBoostedDieRaw = result.attackBoostedDieRaw,
                    attackBoostedDieFinal = result.attackBoostedDieFinal,
                    defenseBoostedDieRaw = result.defenseBoostedDieRaw,
                    defenseBoostedDieFinal = result.defenseBoostedDieFinal,
                    attackBonusAlteredOutcome = result.attackBonusAlteredOutcome,
                    attackBonusUncompared = result.attackBonusUncompared
                };

                this.lastBattleEventDataForTest = eventData;

                BroadcastFullSnapshot(effectiveCmdId, eventData);
                // A running bot turn continues by itself after its battle delay. A new bot turn
                // starts only when none is running, for example after a human attack ends on a
                // bot's turn.
                if (botExecutionCoroutine == null)
                {
                    CheckTriggerBotTurn();
                }
            }
        }

        /// <summary>
        /// Raises the battle preparation for the UI. The match id is checked only when both sides
        /// know one, so a client that has not yet learned its MatchId still sees the battle.
        /// </summary>
        public void ClientHandleBattlePrepare(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            OnlineBattlePrepareData prepData = JsonUtility.FromJson<OnlineBattlePrepareData>(json);
            if (prepData == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(MatchId) && !string.IsNullOrEmpty(prepData.matchId) && prepData.matchId != MatchId)
            {
                UnityEngine.Debug.LogWarning($"[OnlineClient] Prepared battle rejected: mismatched matchId '{prepData.matchId}' != '{MatchId}'");
                return;
            }

            OnBattlePrepared?.Invoke(prepData);
        }

        /// <summary>
        /// Takes a combat card choice from a client for the pending battle and passes the sender's
        /// player index to the shared internal handler.
        /// </summary>
        public void HostHandleSelectCombatCard(ulong senderClientId, FastBufferReader reader)
        {
            if (!IsHost || hostActiveBattle == null || hostModel == null || hostModel.State == null)
            {
                return;
            }

            reader.ReadValueSafe(out string json);
            OnlineSelectCombatCardData data = JsonUtility.FromJson<OnlineSelectCombatCardData>(json);
            if (data == null || string.IsNullOrEmpty(data.matchId) || data.matchId != MatchId || data.battleId != hostActiveBattle.battleId)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Combat card selection rejected: matchId or battleId mismatch.");
                return;
            }

            var senderSlot = CurrentLobby?.humanSlots?.FirstOrDefault(s => s.isConnected && s.clientId == senderClientId);
            int senderPid = senderClientId == LocalClientId ? MyPlayerIndex : (senderSlot != null ? senderSlot.playerIndex : -1);

            HostHandleSelectCombatCardInternal(senderClientId, senderPid, data.battleId, data.cardType);
        }

        /// <summary>
        /// Lets attacker or defender switch cards before committing, in prototype matches only,
        /// with stock above 0 for Focus and Precision. The side's frequency and zone multiplier
        /// change to the card's platform values, and a new initial phase is derived from elapsed
        /// time and the old and new frequencies. All clients get the new parameters.
        /// </summary>
        public void HostHandleSelectCombatCardInternal(ulong senderClientId, int senderPid, string battleId, int cardTypeInt)
        {
            if (!IsHost || hostActiveBattle == null || hostActiveBattle.battleId != battleId || hostModel == null || hostModel.State == null)
            {
                return;
            }

            var state = hostModel.State;
            if (!state.isCombatCardPrototypeMatch)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Combat card selection rejected: Match is not a prototype combat card match.");
                return;
            }

            // Refuses integers that are not CombatCardType values, so casting the payload cannot
            // produce an undefined card.
            if (!Enum.IsDefined(typeof(CombatCardType), cardTypeInt))
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Combat card selection rejected: Invalid card enum {cardTypeInt}");
                return;
            }

            var cardType = (CombatCardType)cardTypeInt;

            bool isAttacker = senderPid == hostActiveBattle.attacker;
            bool isDefender = senderPid == hostActiveBattle.defender;

            if (!isAttacker && !isDefender && senderClientId != LocalClientId)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Combat card selection rejected: sender {senderPid} is neither attacker nor defender.");
                return;
            }

            if (isAttacker && hostActiveBattle.attackerCommitted)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Combat card selection rejected: Attacker already committed roll.");
                return;
            }
            if (isDefender && hostActiveBattle.defenderCommitted)
            {
                UnityEngine.Debug.LogWarning("[OnlineHost] Combat card selection rejected: Defender already committed roll.");
                return;
            }

            // Validate the sender's remaining card stock
            int focusStock = (state.combatCardFocusStocks != null && senderPid >= 0 && senderPid < state.combatCardFocusStocks.Length) ? state.combatCardFocusStocks[senderPid] : 0;
            int precisionStock = (state.combatCardPrecisionStocks != null && senderPid >= 0 && senderPid < state.combatCardPrecisionStocks.Length) ? state.combatCardPrecisionStocks[senderPid] : 0;

            if (cardType == CombatCardType.Focus && focusStock <= 0)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Combat card selection rejected: player {senderPid} has 0 Focus stock.");
                return;
            }
            if (cardType == CombatCardType.Precision && precisionStock <= 0)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] Combat card selection rejected: player {senderPid} has 0 Precision stock.");
                return;
            }

            // Apply smooth phase starts on the shared command authority
            bool isMobile = IsPlayerMobile(senderPid);
            float now = Time.unscaledTime;
            float elapsed = now - hostActiveBattle.startTime;

            float oldFreq = isAttacker ? hostActiveBattle.attackerFrequency : hostActiveBattle.defenderFrequency;
            float newFreq = CombatSkillConfig.GetPlatformFrequency(cardType, isMobile);
            float oldPhase = isAttacker ? hostActiveBattle.attackerInitialPhase : hostActiveBattle.defenderInitialPhase;
            // Phase, frequency and zone come from the host and are broadcast to everyone, so host
            // and clients continue the indicator from the same values.
            float newPhase = CombatSkillConfig.CalculateSmoothPhaseOnFrequencyChange(elapsed, oldFreq, newFreq, oldPhase);
            float newZoneMult = CombatSkillConfig.GetPlatformZoneMultiplier(cardType, isMobile);

            if (isAttacker)
            {
                hostActiveBattle.attackerCard = (int)cardType;
                // Backwards compat alias fields sync
                hostActiveBattle.attackerFrequency = newFreq;
                hostActiveBattle.attackerInitialPhase = newPhase;
                hostActiveBattle.attackerZoneMultiplier = newZoneMult;
                hostActiveBattle.timingFrequency = newFreq;
                hostActiveBattle.timingInitialPhase = newPhase;
                hostActiveBattle.zoneMultiplier = newZoneMult;
            }
            else
            {
                hostActiveBattle.defenderCard = (int)cardType;
                hostActiveBattle.defenderFrequency = newFreq;
                hostActiveBattle.defenderInitialPhase = newPhase;
                hostActiveBattle.defenderZoneMultiplier = newZoneMult;
            }

            // Broadcast definitive response
            var response = new OnlineSelectCombatCardResponseData
            {
                battleId = hostActiveBattle.battleId,
                playerIndex = senderPid,
                isAttacker = isAttacker,
                cardType = (int)cardType,
                remainingFocusStock = focusStock,
                remainingPrecisionStock = precisionStock,
                newFrequency = newFreq,
                newZoneMultiplier = newZoneMult,
                newInitialPhase = newPhase
            };

            BroadcastMessage("Risk_SelectCombatCardResp", response);
            // The host's own listeners get the response directly as well as through the broadcast.
            ClientHandleSelectCombatCardResponseInternal(response);
        }

        public void ClientHandleSelectCombatCardResponse(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            OnlineSelectCombatCardResponseData resp = JsonUtility.FromJson<OnlineSelectCombatCardResponseData>(json);
            if (resp != null)
            {
                ClientHandleSelectCombatCardResponseInternal(resp);
            }
        }

        public void ClientHandleSelectCombatCardResponseInternal(OnlineSelectCombatCardResponseData resp)
        {
            if (resp == null) return;

            // Notify UI/listeners to update card loadout and timing indicators
            OnCombatCardSelected?.Invoke(resp);
        }

        /// <summary>
        /// The host applies its own choice directly as its own player index. A client sends it to
        /// the host and sees the result when the response comes back.
        /// </summary>
        public void SendSelectCombatCard(string battleId, CombatCardType card)
        {
            if (IsHost)
            {
                HostHandleSelectCombatCardInternal(LocalClientId, MyPlayerIndex, battleId, (int)card);
            }
            else
            {
                OnlineSelectCombatCardData data = new OnlineSelectCombatCardData
                {
                    matchId = MatchId,
                    battleId = battleId,
                    cardType = (int)card
                };
                SendToServer("Risk_SelectCombatCard", data);
            }
        }

        /// <summary>
        /// The host submits its own input directly, but only for the battle that is pending. An
        /// input naming an old battle id is dropped without notice.
        /// </summary>
        public void SendAttackInput(string battleId, int requestedAttackDice = 0, float attackerTimingValue = 0f, bool hasAttackerTiming = false, float attackerElapsedSeconds = 0f, int cardUsed = 0)
        {
            OnlineAttackInputData data = new OnlineAttackInputData
            {
                matchId = MatchId,
                battleId = battleId,
                playerIndex = MyPlayerIndex,
                requestedAttackDice = requestedAttackDice,
                attackerTimingValue = attackerTimingValue,
                hasAttackerTiming = hasAttackerTiming,
                attackerElapsedSeconds = attackerElapsedSeconds,
                cardUsed = cardUsed
            };

            if (IsHost)
            {
                if (hostActiveBattle != null && hostActiveBattle.battleId == battleId)
                {
                    HostHandleAttackInputInternal(LocalClientId, MyPlayerIndex, data);
                }
            }
            else
            {
                SendToServer("Risk_AttackInput", data);
            }
        }

        public void SendDefenseInput(string battleId, int requestedDefenseDice = 0, float defenderTimingValue = 0f, bool hasDefenderTiming = false, float defenderElapsedSeconds = 0f, int cardUsed = 0)
        {
            OnlineDefenseInputData data = new OnlineDefenseInputData
            {
                matchId = MatchId,
                battleId = battleId,
                playerIndex = MyPlayerIndex,
                requestedDefenseDice = requestedDefenseDice,
                defenderTimingValue = defenderTimingValue,
                hasDefenderTiming = hasDefenderTiming,
                defenderElapsedSeconds = defenderElapsedSeconds,
                cardUsed = cardUsed
            };

            if (IsHost)
            {
                if (hostActiveBattle != null && hostActiveBattle.battleId == battleId)
                {
                    HostHandleDefenseInputInternal(LocalClientId, MyPlayerIndex, data);
                }
            }
            else
            {
                SendToServer("Risk_DefenseInput", data);
            }
        }

        /// <summary>
        /// Gives a returning player back a held slot by reconnect token, the same way as a
        /// mid-match join. A stale socket is dropped, the player is rebound and the disconnect
        /// notice cleared. The setup and snapshot follow. An unknown or expired token gets a
        /// failure response.
        /// </summary>
        public void HostHandleReconnectRequest(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            ReconnectRequestData req = JsonUtility.FromJson<ReconnectRequestData>(json);

            var matchSlot = CurrentLobby.humanSlots.FirstOrDefault(s =>
                slotReconnectTokens.TryGetValue(s.slotIndex, out string t) && t == req.reconnectToken);

            var resp = new ReconnectResponseData();
            if (matchSlot == null)
            {
                resp.success = false;
                resp.errorMessage = "Oturum bulunamadı veya süre aşımına uğradı.";
                SendToClient(senderClientId, "Risk_ReconnectResp", resp);
                return;
            }

            if (matchSlot.isConnected && matchSlot.clientId != senderClientId && matchSlot.clientId != 0UL)
            {
                UnityEngine.Debug.Log($"[OnlineHost] Evicting stale socket clientId={matchSlot.clientId} in HostHandleReconnectRequest for slot={matchSlot.slotIndex}");
                try
                {
                    if (networkManager != null && networkManager.ConnectedClients.ContainsKey(matchSlot.clientId))
                    {
                        networkManager.DisconnectClient(matchSlot.clientId);
                    }
                }
                catch { }
                matchSlot.isConnected = false;
            }
            else if (matchSlot.isConnected && matchSlot.clientId != senderClientId)
            {
                resp.success = false;
                resp.errorMessage = "Bu slot halen bağlıdır.";
                SendToClient(senderClientId, "Risk_ReconnectResp", resp);
                return;
            }

            matchSlot.clientId = senderClientId;
            matchSlot.isConnected = true;

            resp.success = true;
            resp.assignedSlot = matchSlot.slotIndex;
            resp.assignedPlayerIndex = matchSlot.playerIndex;
            resp.snapshot = CreateSnapshotForPlayer(matchSlot.playerIndex);

            SendToClient(senderClientId, "Risk_ReconnectResp", resp);

            // Clear disconnection notice if we are the player waiting
            if (ActiveDisconnect != null && ActiveDisconnect.slotIndex == matchSlot.slotIndex)
            {
                if (disconnectTimeoutCoroutine != null)
                {
                    StopCoroutine(disconnectTimeoutCoroutine);
                    disconnectTimeoutCoroutine = null;
                }
                ActiveDisconnect = null;
                BroadcastDisconnectNotice(null);
            }

            // Send synchronous full match config descriptor directly before StateUpdate
            if (hostModel != null && hostModel.State != null)
            {
                StartMatchData matchData = new StartMatchData
                {
                    matchId = MatchId,
                    botDifficulty = CurrentLobby.botDifficulty,
                    playerNames = (string[])hostModel.State.playerNames.Clone(),
                    playerTeams = (int[])hostModel.State.playerTeams.Clone(),
                    playerIsBot = (bool[])hostModel.State.playerIsBot.Clone(),
                    teamAName = hostModel.State.teamAName,
                    teamBName = hostModel.State.teamBName,
                    playerColors = hostModel.State.playerColors != null ? (int[])hostModel.State.playerColors.Clone() : new int[0],
                    maxConquestsPerTurn = hostModel.State.maxConquestsPerTurn,
                    maxArmyPerTerritory = hostModel.State.maxArmyPerTerritory,
                    saveVersion = hostModel.State.version,
                    allowDistantFortify = hostModel.State.allowDistantFortify,
                    allowDraftAid = hostModel.State.allowDraftAid,
                    allowSkillDice = hostModel.State.allowSkillDice,
                    isCombatCardPrototype = hostModel.State.isCombatCardPrototypeMatch,
                    playerBotLevels = hostModel.State.playerBotLevels != null ? (int[])hostModel.State.playerBotLevels.Clone() : new int[hostModel.PlayerCount],
                    initialSnapshot = resp.snapshot
                };
                SendToClient(senderClientId, "Risk_StartMatch", matchData);
            }
            SendSnapshotToPlayer(matchSlot.playerIndex);

            BroadcastLobbyUpdate();
        }

        /// <summary>
        /// Starts the bot turn coroutine when the current player is a bot, no winner exists and no
        /// bot turn is already running.
        /// </summary>
        public void CheckTriggerBotTurn()
        {
            if (!IsHost || !MatchStarted || hostModel == null)
            {
                return;
            }

            var s = hostModel.State;
            if (s.winner >= 0)
            {
                return;
            }

            if (hostModel.IsBot(s.player) && botExecutionCoroutine == null)
            {
                botExecutionCoroutine = StartCoroutine(ExecuteBotTurn());
            }
        }

        /// <summary>
        /// Plays bot turns one step at a time. Each step plans with WorldAi, runs the action, logs
        /// it, raises the revision and broadcasts. The loop keeps going through consecutive bot
        /// players until a human's turn, a winner or a shutdown. Attacks go through the same battle
        /// preparation as humans, so human defenders get their input window.
        /// </summary>
        private IEnumerator ExecuteBotTurn()
        {
            try
            {
                yield return new WaitForSecondsRealtime(BotTurnStepDelay);

                int aiAttacks = 0;
                int safetySteps = 0;

                while (IsHost && MatchStarted && hostModel != null && hostModel.State.winner < 0 && hostModel.IsBot(hostModel.State.player))
                {
                    safetySteps++;
                    // After 150 steps the turn is ended by force, so a planner that never ends its
                    // turn cannot stall the match.
                    if (safetySteps > 150)
                    {
                        UnityEngine.Debug.LogWarning("[OnlineHost] Bot turn exceeded safety steps limit. Forcing EndTurn.");
                        hostModel.EndTurn();
                        CurrentRevision++;
                        BroadcastFullSnapshot();
                        break;
                    }

                    int playerBeforeStep = hostModel.State.player;
                    string beforeName = hostModel.PlayerName(playerBeforeStep);

                    var plan = WorldAi.Plan(hostModel, aiAttacks);

                    // Track attacks to reset EndTurn premature transitions
                    if (plan.action == AiAction.Attack)
                    {
                        aiAttacks++;
                    }
                    else if (plan.action == AiAction.EndTurn || plan.action == AiAction.NextPhase)
                    {
                        aiAttacks = 0;
                    }

                    if (plan.action == AiAction.Attack && plan.source > 0 && plan.target > 0)
                    {
                        // Bots attack with the maximum dice, with no card, and report timing at
                        // 0.5. Their actual bonus comes from the bot skill roll made during
                        // preparation.
                        var battle = CreateAuthoritativeBattlePreparation(plan.source, plan.target, 0, 0f, true, 0.5f, null, 0);
                        if (battle != null)
                        {
                            // A bot defender resolves during preparation. Against a human the loop
                            // checks every frame until the battle is resolved or cancelled.
                            if (!battle.isBotDefender)
                            {
                                while (hostActiveBattle != null)
                                {
                                    yield return null;
                                }
                            }
                            yield return new WaitForSecondsRealtime(BotTurnBattleDelay);
                            // After a created battle the step skips the revision raise and
                            // broadcast below, because ResolveActiveBattle already did both. If no
                            // battle was created, the attack plan falls through to
                            // WorldAi.Execute.
                            continue;
                        }
                    }

                    WorldAi.Execute(hostModel, plan);

                    string entry = "";
                    if (plan.action == AiAction.Place && plan.source > 0)
                    {
                        entry = $"{beforeName} · {hostModel.Region(plan.source).name} bölgesine +{plan.amount} asker yerleştirdi.";
                    }
                    else if (plan.action == AiAction.Fortify && plan.source > 0 && plan.target > 0)
                    {
                        entry = $"{beforeName} · {hostModel.Region(plan.source).name} → {hostModel.Region(plan.target).name}: {plan.amount} asker aktardı.";
                    }
                    else if (plan.action == AiAction.Trade)
                    {
                        entry = $"{beforeName} · Kart takası yaptı (+{hostModel.NextCardBonus} asker).";
                    }
                    else if (plan.action == AiAction.NextPhase)
                    {
                        entry = $"{beforeName} · Sıradaki aşamaya geçti.";
                    }
                    else if (plan.action == AiAction.EndTurn)
                    {
                        entry = $"{beforeName} · Turunu tamamladı.";
                    }

                    if (!string.IsNullOrEmpty(entry))
                    {
                        hostModel.Record(entry);
                    }

                    CurrentRevision++;
                    BroadcastFullSnapshot();
                    yield return new WaitForSecondsRealtime(BotTurnStepDelay);
                }
            }
            finally
            {
                botExecutionCoroutine = null;
            }
        }

        /// <summary>
        /// Only one countdown runs at a time. A new disconnect stops the previous slot's countdown
        /// before starting its own.
        /// </summary>
        private void StartDisconnectCountdown(OnlinePlayerSlotInfo slot)
        {
            if (disconnectTimeoutCoroutine != null)
            {
                StopCoroutine(disconnectTimeoutCoroutine);
            }
            disconnectTimeoutCoroutine = StartCoroutine(DisconnectCountdownRoutine(slot));
        }

        /// <summary>
        /// Holds a disconnected player's slot for the reconnect timeout, ticking once per real
        /// second. The slot's remaining seconds and the broadcast notice are updated on each tick.
        /// It stops early when the slot reconnects. When time runs out, the slot token is removed,
        /// so later reconnect attempts for that slot fail.
        /// </summary>
        private IEnumerator DisconnectCountdownRoutine(OnlinePlayerSlotInfo slot)
        {
            disconnectTimer = OnlineProtocol.ReconnectTimeoutSeconds;
            if (slot != null)
            {
                slot.hasReservation = true;
                slot.remainingReservationSeconds = Mathf.CeilToInt(disconnectTimer);
            }
            // The remaining time is rounded up for display. If the timeout were 3.5 s, the display
            // would show 4, then 3, 2 and 1. After the fourth tick the timer is -0.5, the loop
            // ends and the display is clamped to 0.
            while (disconnectTimer > 0f)
            {
                if (slot != null && slot.isConnected)
                {
                    slot.hasReservation = false;
                    slot.remainingReservationSeconds = 0;
                    disconnectTimeoutCoroutine = null;
                    yield break;
                }
                yield return new WaitForSecondsRealtime(1f);
                disconnectTimer -= 1f;

                if (slot != null)
                {
                    slot.remainingReservationSeconds = Mathf.Max(0, Mathf.CeilToInt(disconnectTimer));
                }
                
                if (ActiveDisconnect != null && slot != null && ActiveDisconnect.slotIndex == slot.slotIndex)
                {
                    ActiveDisconnect.timeoutSeconds = disconnectTimer;
                    BroadcastDisconnectNotice(ActiveDisconnect);
                }
            }

            UnityEngine.Debug.Log($"[OnlineHost] Reconnect timeout expired for slot {(slot != null ? slot.slotIndex.ToString() : "-")}");
            if (slot != null)
            {
                slot.hasReservation = false;
                slot.remainingReservationSeconds = 0;
                slotReconnectTokens.Remove(slot.slotIndex);
            }

            // A final notice with 0 seconds tells clients the wait is over. Only the host clears
            // its own copy afterwards.
            if (ActiveDisconnect != null && slot != null && ActiveDisconnect.slotIndex == slot.slotIndex)
            {
                ActiveDisconnect.timeoutSeconds = 0f;
                BroadcastDisconnectNotice(ActiveDisconnect);
                ActiveDisconnect = null;
            }
            disconnectTimeoutCoroutine = null;
        }

        /// <summary>
        /// Sent once the transport is connected. An empty token asks for a fresh seat, and a stored
        /// token asks for a reconnect into the same slot.
        /// </summary>
        private void SendJoinRequest()
        {
            JoinRequestData req = new JoinRequestData
            {
                protocolVersion = OnlineProtocol.ProtocolVersion,
                playerName = MyPlayerName,
                reconnectToken = ReconnectToken,
                isMobile = Application.isMobilePlatform
            };
            SendToServer("Risk_JoinReq", req);
        }

        /// <summary>
        /// On rejection the client shuts down. A reconnect attempt also raises OnReconnectFailed.
        /// On success the client takes the assigned slot, player index and reconnect token, and
        /// adopts the host's lobby and match id.
        /// </summary>
        public void ClientHandleJoinResponse(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            JoinResponseData resp = JsonUtility.FromJson<JoinResponseData>(json);

            if (!resp.success)
            {
                if (ConnectionStatus == OnlineConnectionStatus.Reconnecting)
                {
                    OnReconnectFailed?.Invoke(resp.errorMessage ?? "Yeniden bağlanma reddedildi.");
                }
                OnErrorNotification?.Invoke(resp.errorMessage ?? "Odaya katılım reddedildi.");
                ShutdownNetwork();
                return;
            }

            SetConnectionStatus(OnlineConnectionStatus.Connected);
            MySlotIndex = resp.assignedSlot;
            MyPlayerIndex = resp.assignedPlayerIndex;
            // Saved so a later drop can rejoin with the same token into the same slot.
            ReconnectToken = resp.reconnectToken;

            if (resp.lobbyState != null)
            {
                CurrentLobby = resp.lobbyState;
                MatchId = resp.lobbyState.matchId;
                if (resp.lobbyState.humanSlots != null)
                {
                    var mySlot = resp.lobbyState.humanSlots.FirstOrDefault(s => s.slotIndex == MySlotIndex);
                    if (mySlot != null && !string.IsNullOrEmpty(mySlot.playerName))
                    {
                        MyPlayerName = mySlot.playerName;
                    }
                }
                if (resp.lobbyState.matchStarted)
                {
                    MatchStarted = true;
                }
                OnLobbyUpdated?.Invoke(CurrentLobby);
            }
        }

        /// <summary>
        /// Replaces the local lobby with the host's copy and works out which slot is this client's.
        /// It tries the client's own connected id first, then the host flag on the host, then the
        /// saved slot index. The index is accepted only when this client's id is unknown or the
        /// slot is connected under it, so a slot that moved to another player is not claimed by
        /// mistake.
        /// </summary>
        public void ClientHandleLobbyUpdate(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            CurrentLobby = JsonUtility.FromJson<OnlineLobbyState>(json);

            if (CurrentLobby != null && CurrentLobby.humanSlots != null)
            {
                OnlinePlayerSlotInfo mySlot = null;
                ulong localId = LocalClientId;
                if (localId > 0UL)
                {
                    mySlot = CurrentLobby.humanSlots.FirstOrDefault(s => s.isConnected && s.clientId == localId);
                }
                if (mySlot == null && IsHost)
                {
                    mySlot = CurrentLobby.humanSlots.FirstOrDefault(s => s.isHost);
                }
                if (mySlot == null && MySlotIndex >= 0)
                {
                    var indexSlot = CurrentLobby.humanSlots.FirstOrDefault(s => s.slotIndex == MySlotIndex);
                    if (indexSlot != null)
                    {
                        if (localId > 0UL)
                        {
                            if (indexSlot.isConnected && indexSlot.clientId == localId)
                            {
                                mySlot = indexSlot;
                            }
                        }
                        else
                        {
                            mySlot = indexSlot;
                        }
                    }
                }

                if (mySlot != null)
                {
                    MySlotIndex = mySlot.slotIndex;
                    MyPlayerIndex = mySlot.playerIndex;
                    if (!string.IsNullOrEmpty(mySlot.playerName))
                    {
                        MyPlayerName = mySlot.playerName;
                    }
                }
            }

            OnLobbyUpdated?.Invoke(CurrentLobby);
        }

        /// <summary>
        /// Marks the match started, adopts the match id and the revision of the initial snapshot,
        /// or 1 if there is none, and hands the setup to the game controller.
        /// </summary>
        public void ClientHandleStartMatch(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            StartMatchData matchData = JsonUtility.FromJson<StartMatchData>(json);

            MatchStarted = true;
            CurrentLobby.matchStarted = true;
            MatchId = matchData.matchId;
            CurrentRevision = matchData.initialSnapshot != null ? matchData.initialSnapshot.revision : 1;

            if (matchData.playerNames != null && MyPlayerIndex >= 0 && MyPlayerIndex < matchData.playerNames.Length && !string.IsNullOrEmpty(matchData.playerNames[MyPlayerIndex]))
            {
                MyPlayerName = matchData.playerNames[MyPlayerIndex];
            }

            if (gameController != null)
            {
                gameController.InitializeOnlineMatch(matchData);
            }

            OnMatchStarted?.Invoke();
        }

        /// <summary>
        /// Applies a host snapshot. A snapshot without a match id, or with another match's id, is
        /// dropped. A client without a match id adopts the snapshot's. Revisions lower than the
        /// current one are dropped, and equal ones are kept, because rejection replies resend the
        /// same revision.
        /// </summary>
        public void ClientHandleStateUpdate(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            OnlineStateSnapshot snapshot = JsonUtility.FromJson<OnlineStateSnapshot>(json);

            if (string.IsNullOrEmpty(snapshot.matchId) || (!string.IsNullOrEmpty(MatchId) && snapshot.matchId != MatchId))
            {
                UnityEngine.Debug.LogWarning($"[OnlineClient] Snapshot rejected: Mismatched matchId {snapshot.matchId}");
                return;
            }

            if (snapshot.revision < CurrentRevision)
            {
                UnityEngine.Debug.LogWarning($"[OnlineClient] Snapshot rejected: Outdated revision {snapshot.revision} < {CurrentRevision}");
                return;
            }

            CurrentRevision = snapshot.revision;
            MatchId = snapshot.matchId;
            OnStateUpdated?.Invoke(snapshot);

            // JsonUtility can return an absent nested event as an instance with zeroed fields, so
            // only events whose source and target are above 0 are forwarded.
            if (snapshot.battleEvent != null && snapshot.battleEvent.source > 0 && snapshot.battleEvent.target > 0)
            {
                OnBattleReceived?.Invoke(snapshot.battleEvent);
            }
        }

        public void ClientHandleBattleEvent(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            OnlineBattleEventData battleEvent = JsonUtility.FromJson<OnlineBattleEventData>(json);
            if (battleEvent == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(MatchId) && !string.IsNullOrEmpty(battleEvent.matchId) && battleEvent.matchId != MatchId)
            {
                UnityEngine.Debug.LogWarning($"[OnlineClient] Battle event rejected: mismatched matchId '{battleEvent.matchId}' != '{MatchId}'");
                return;
            }

            OnBattleReceived?.Invoke(battleEvent);
        }

        /// <summary>
        /// A payload that is the literal text "null" clears the notice, matching what
        /// BroadcastDisconnectNotice sends when a disconnect ends.
        /// </summary>
        public void ClientHandleDisconnectNotice(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            ActiveDisconnect = json != "null" ? JsonUtility.FromJson<DisconnectNoticeData>(json) : null;
            OnDisconnectNotice?.Invoke(ActiveDisconnect);
        }

        public void ClientHandleSessionEnd(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string reason);
            ShutdownNetwork();
            OnSessionEnded?.Invoke(reason ?? "Oda kurucusu oturumu kapattı.", true);
        }

        // --- Production Support Utilities ---

        public bool HostReturnToLobby(string reqMatchId = null, bool force = false)
        {
            // Only the host may return to the lobby.
            if (!IsHost)
            {
                return false;
            }

            // Unless forced, the return needs the current match id and a finished match with a
            // winner. A stray or stale request cannot end a match still being played.
            if (MatchStarted && !force)
            {
                if (string.IsNullOrEmpty(reqMatchId) || reqMatchId != MatchId)
                {
                    UnityEngine.Debug.LogWarning($"[OnlineHost] ReturnToLobby rejected: Mismatched or empty matchId '{reqMatchId}', active is '{MatchId}'.");
                    return false;
                }
                if (hostModel == null || hostModel.State == null || hostModel.State.phase != Phase.Finished || hostModel.State.winner < 0)
                {
                    UnityEngine.Debug.LogWarning($"[OnlineHost] ReturnToLobby rejected: Match '{MatchId}' is still in progress (phase={hostModel?.State?.phase}, winner={hostModel?.State?.winner}).");
                    return false;
                }
            }

            // 1. Reset all runtime logic state
            if (botExecutionCoroutine != null)
            {
                // The bot turn stops before the match state is dropped, so it cannot act on a
                // model that is about to be replaced.
                StopCoroutine(botExecutionCoroutine);
                botExecutionCoroutine = null;
            }

            hostActiveBattle = null;
            pendingAttackCommandId = null;
            nextAllowedActionTime = 0f;

            MatchStarted = false;
            // A new match id makes any message still on the way from the old match fail the match
            // id checks.
            MatchId = Guid.NewGuid().ToString("N").Substring(0, 8);
            CurrentRevision = 0;
            executedCommandIds.Clear();

            // 2. Update lobby configurations & reset ready flags
            CurrentLobby.matchStarted = false;
            CurrentLobby.matchId = MatchId;
            
            // The host is marked ready at once, and everyone else must confirm again for the next
            // match.
            for (int i = 0; i < CurrentLobby.humanSlots.Count; i++)
            {
                if (CurrentLobby.humanSlots[i].isHost)
                {
                    // Host readies himself instantly
                    CurrentLobby.humanSlots[i].isReady = true;
                }
                else
                {
                    // Non-host players must explicitly ready up
                    CurrentLobby.humanSlots[i].isReady = false;
                }
            }

            // 3. Broadcast target PlayerIndex-specific lobby state to active non-host slots
            foreach (var slot in CurrentLobby.humanSlots)
            {
                // Each connected remote client gets the lobby directly. Slots without a remote
                // client id are skipped.
                if (!slot.isHost && slot.isConnected && slot.clientId > 0UL)
                {
                    SendToClient(slot.clientId, "Risk_ReturnLobby", CurrentLobby);
                }
            }

            // 4. Update host GUI directly
            if (gameController != null)
            {
                gameController.HandleReturnToLobbyReceived(CurrentLobby);
            }

            return true;
        }

        /// <summary>
        /// The host tries the return directly. A connected client sends a request with its match id
        /// and indices, and that can only succeed once the match has finished.
        /// </summary>
        public bool RequestReturnToLobby()
        {
            if (IsHost)
            {
                return HostReturnToLobby(MatchId);
            }
            else if (IsConnected)
            {
                ReturnToLobbyRequestData req = new ReturnToLobbyRequestData
                {
                    matchId = MatchId,
                    slotIndex = MySlotIndex,
                    playerIndex = MyPlayerIndex
                };
                SendToServer("Risk_ReturnLobby", req);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes a return-to-lobby request from a connected remote player. Requests from the host's
        /// own id are ignored, because the host goes through HostReturnToLobby directly. The
        /// payload may be a JSON request or a bare match id string. A player index, when given,
        /// must match the sender's slot.
        /// </summary>
        public void HostHandleReturnToLobby(ulong senderClientId, FastBufferReader reader)
        {
            if (networkManager != null && senderClientId == networkManager.LocalClientId)
            {
                return;
            }

            var senderSlot = CurrentLobby.humanSlots.FirstOrDefault(s => s.clientId == senderClientId);
            if (senderSlot == null || !senderSlot.isConnected)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] ReturnToLobby rejected: Sender {senderClientId} is not a connected player.");
                return;
            }

            string reqMatchId = null;
            int reqPlayerIndex = -1;
            try
            {
                reader.ReadValueSafe(out string json);
                if (!string.IsNullOrEmpty(json))
                {
                    if (json.TrimStart().StartsWith("{"))
                    {
                        var req = JsonUtility.FromJson<ReturnToLobbyRequestData>(json);
                        if (req != null)
                        {
                            reqMatchId = req.matchId;
                            reqPlayerIndex = req.playerIndex;
                        }
                    }
                    else
                    {
                        reqMatchId = json;
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] ReturnToLobby read error: {ex.Message}");
                return;
            }

            if (string.IsNullOrEmpty(reqMatchId))
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] ReturnToLobby rejected: Empty matchId from sender {senderClientId}");
                return;
            }

            // A request with player index -1 skips this check, which lets the bare string format
            // through.
            if (reqPlayerIndex >= 0 && reqPlayerIndex != senderSlot.playerIndex)
            {
                UnityEngine.Debug.LogWarning($"[OnlineHost] ReturnToLobby rejected: PlayerIndex mismatch. Slot has {senderSlot.playerIndex}, request has {reqPlayerIndex}");
                return;
            }

            HostReturnToLobby(reqMatchId);
        }

        /// <summary>
        /// Replaces the lobby with the host's copy, clears the match state and moves the controller
        /// back to the lobby screen.
        /// </summary>
        public void ClientHandleReturnToLobby(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string lobbyJson);
            OnlineLobbyState updatedLobby = JsonUtility.FromJson<OnlineLobbyState>(lobbyJson);
            this.CurrentLobby = updatedLobby;

            MatchStarted = false;
            MatchId = updatedLobby != null ? updatedLobby.matchId : "";
            CurrentRevision = 0;

            if (gameController != null)
            {
                gameController.HandleReturnToLobbyReceived(updatedLobby);
            }
        }

        public void ResetMatchForLobby()
        {
            // Forces the return, so the match-finished check is skipped.
            HostReturnToLobby(MatchId, force: true);
        }

        /// <summary>
        /// Applies the host's answer to a reconnect request. A client no longer showing an online
        /// match ignores it and disconnects. A failure reports and shuts down. A success restores
        /// the slot and rebuilds the match from the snapshot before the state event is raised.
        /// </summary>
        public void ClientHandleReconnectResponse(ulong senderClientId, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            ReconnectResponseData resp = JsonUtility.FromJson<ReconnectResponseData>(json);

            if (gameController != null && (!gameController.isOnlineMatch || gameController.screenState != ScreenState.Gameplay))
            {
                ShutdownNetwork();
                return;
            }

            if (!resp.success)
            {
                SetConnectionStatus(OnlineConnectionStatus.Disconnected);
                OnReconnectFailed?.Invoke(resp.errorMessage ?? "Yeniden bağlanma başarısız.");
                OnErrorNotification?.Invoke(resp.errorMessage ?? "Yeniden bağlanma başarısız.");
                ShutdownNetwork();
                return;
            }

            SetConnectionStatus(OnlineConnectionStatus.Connected);
            MySlotIndex = resp.assignedSlot;
            MyPlayerIndex = resp.assignedPlayerIndex;
            IsConnected = true;
            MatchStarted = true;

            if (resp.snapshot != null)
            {
                if (resp.snapshot.playerNames != null && MyPlayerIndex >= 0 && MyPlayerIndex < resp.snapshot.playerNames.Length && !string.IsNullOrEmpty(resp.snapshot.playerNames[MyPlayerIndex]))
                {
                    MyPlayerName = resp.snapshot.playerNames[MyPlayerIndex];
                }

                CurrentRevision = resp.snapshot.revision;
                MatchId = resp.snapshot.matchId;

                if (gameController != null)
                {
                    // The match setup is rebuilt from the snapshot's own fields, because a
                    // reconnect response carries no separate setup. Bot difficulty is set to 0.
                    var matchData = new StartMatchData
                    {
                        matchId = resp.snapshot.matchId,
                        botDifficulty = 0,
                        playerNames = resp.snapshot.playerNames,
                        playerTeams = resp.snapshot.playerTeams,
                        playerIsBot = resp.snapshot.playerIsBot,
                        teamAName = resp.snapshot.teamAName,
                        teamBName = resp.snapshot.teamBName,
                        playerColors = resp.snapshot.playerColors,
                        maxConquestsPerTurn = resp.snapshot.maxConquestsPerTurn,
                        maxArmyPerTerritory = resp.snapshot.maxArmyPerTerritory,
                        saveVersion = resp.snapshot.saveVersion,
                        allowDistantFortify = resp.snapshot.allowDistantFortify,
                        allowDraftAid = resp.snapshot.allowDraftAid,
                        allowSkillDice = resp.snapshot.allowSkillDice,
                        playerBotLevels = resp.snapshot.playerBotLevels,
                        initialSnapshot = resp.snapshot
                    };
                    gameController.InitializeOnlineMatch(matchData);
                }

                OnMatchStarted?.Invoke();
                OnStateUpdated?.Invoke(resp.snapshot);
            }
        }

        /// <summary>
        /// The host flips its own slot directly. A client sends the ready message, and the 0
        /// payload is not read by the host.
        /// </summary>
        public void ToggleReady()
        {
            if (IsHost)
            {
                HostToggleSlotReady(MySlotIndex);
                return;
            }

            if (IsConnected)
            {
                SendToServer("Risk_ToggleReady", 0);
            }
        }

        /// <summary>
        /// Sends a move command stamped with the current revision. The host serializes it and runs
        /// its own handler directly, so host and client moves go through the same checks. A reused
        /// customCommandId makes a retry count as a duplicate, so the host answers with a snapshot
        /// instead of running it again.
        /// </summary>
        public void SendMoveCommand(CommandType type, int src = -1, int tgt = -1, int amount = 0, int[] cardIndices = null, string customCommandId = null, int requestedAttackDice = 0, float attackerTimingValue = 0f, bool hasAttackerTiming = false, float attackerElapsedSeconds = 0f)
        {
            if (!IsConnected)
            {
                return;
            }

            string cmdId = !string.IsNullOrEmpty(customCommandId) ? customCommandId : Guid.NewGuid().ToString("N");
            LastSentCommandId = cmdId;
            LastSentExpectedRevision = CurrentRevision;

            OnlineMoveCommand cmd = new OnlineMoveCommand
            {
                matchId = MatchId,
                commandId = cmdId,
                playerIndex = MyPlayerIndex,
                expectedRevision = CurrentRevision,
                commandType = type,
                sourceRegion = src,
                targetRegion = tgt,
                amount = amount,
                cardIndices = cardIndices,
                requestedAttackDice = requestedAttackDice,
                attackerTimingValue = attackerTimingValue,
                hasAttackerTiming = hasAttackerTiming,
                attackerElapsedSeconds = attackerElapsedSeconds
            };

            if (IsHost)
            {
                string json = JsonUtility.ToJson(cmd);
                // A temporary buffer pair of 1 KB that can grow to 64 KB carries the JSON in the
                // same form the network handler reads. Both buffers are released right after the
                // call.
                FastBufferWriter writer = new FastBufferWriter(1024, Unity.Collections.Allocator.Temp, 65536);
                writer.WriteValueSafe(json);
                FastBufferReader reader = new FastBufferReader(writer, Unity.Collections.Allocator.Temp, -1);
                HostHandleMoveCommand(LocalClientId, reader);
                writer.Dispose();
                reader.Dispose();
            }
            else
            {
                SendToServer("Risk_MoveCmd", cmd);
            }
        }

        /// <summary>
        /// Builds the state view for one player. Hands are included only for a valid target index,
        /// and other players show only card counts. The arrays are cloned, so later changes to the
        /// live model do not alter the snapshot. A pending battle is included so a rejoining or
        /// out-of-date client can show it.
        /// </summary>
        public OnlineStateSnapshot CreateSnapshotForPlayer(int targetPlayerIndex, string lastCmdId = null, OnlineBattleEventData battleEvent = null, string rejectedCmdId = null)
        {
            if (hostModel == null)
            {
                return null;
            }

            var s = hostModel.State;
            int pc = hostModel.PlayerCount;

            OnlineStateSnapshot snapshot = new OnlineStateSnapshot
            {
                matchId = MatchId,
                revision = CurrentRevision,
                lastCommandId = lastCmdId,
                rejectedCommandId = rejectedCmdId,
                turn = s.turn,
                player = s.player,
                phase = (int)s.phase,
                reserve = s.reserve,
                winner = s.winner,
                fortified = s.fortified,
                advanceSource = s.advanceSource,
                advanceTarget = s.advanceTarget,
                saveVersion = s.version,
                allowDistantFortify = s.allowDistantFortify,
                allowDraftAid = s.allowDraftAid,
                allowSkillDice = s.allowSkillDice,
                draftTotalGranted = s.draftTotalGranted,
                draftAidUsed = s.draftAidUsed,
                playerBotLevels = s.playerBotLevels != null ? (int[])s.playerBotLevels.Clone() : new int[pc],

                isTeamMode = hostModel.IsTeamMode,
                playerCount = pc,
                playerNames = (string[])s.playerNames.Clone(),
                playerTeams = (int[])s.playerTeams.Clone(),
                playerIsBot = (bool[])s.playerIsBot.Clone(),
                teamAName = s.teamAName,
                teamBName = s.teamBName,
                playerColors = s.playerColors != null ? (int[])s.playerColors.Clone() : new int[0],
                maxConquestsPerTurn = s.maxConquestsPerTurn,
                maxArmyPerTerritory = s.maxArmyPerTerritory,
                conquestCountThisTurn = s.conquestCountThisTurn != null ? (int[])s.conquestCountThisTurn.Clone() : new int[0],
                owners = (int[])s.owners.Clone(),
                troops = (int[])s.troops.Clone(),
                eliminated = new bool[pc],
                cardCounts = new int[pc],
                latestHistory = s.history.FirstOrDefault() ?? "",
                history = s.history != null ? s.history.ToArray() : new string[0],
                battleEvent = battleEvent
            };

            for (int i = 0; i < pc; i++)
            {
                snapshot.eliminated[i] = hostModel.IsEliminated(i);
                snapshot.cardCounts[i] = hostModel.Hand(i).Count;
            }

            // Index -1, used for the broadcast match setup, gives an empty hand.
            if (targetPlayerIndex >= 0 && targetPlayerIndex < pc)
            {
                snapshot.myCards = hostModel.Hand(targetPlayerIndex).ToArray();
            }
            else
            {
                snapshot.myCards = new int[0];
            }

            snapshot.combatCardFocusStocks = s.combatCardFocusStocks != null ? (int[])s.combatCardFocusStocks.Clone() : new int[pc];
            snapshot.combatCardPrecisionStocks = s.combatCardPrecisionStocks != null ? (int[])s.combatCardPrecisionStocks.Clone() : new int[pc];
            snapshot.isCombatCardPrototypeMatch = s.isCombatCardPrototypeMatch;

            if (hostActiveBattle != null)
            {
                // The remaining time is never below 0.5 s, so a client that receives the snapshot
                // after the deadline still gets a short window. The host-measured elapsed time
                // lets the client line up its timing indicator.
                float timeRemaining = Mathf.Max(0.5f, hostActiveBattle.deadline - Time.unscaledTime);
                float now = Time.unscaledTime;
                float elapsedSoFar = now - hostActiveBattle.startTime;

                int attackerFocusStock = (s.combatCardFocusStocks != null && hostActiveBattle.attacker >= 0 && hostActiveBattle.attacker < s.combatCardFocusStocks.Length) ? s.combatCardFocusStocks[hostActiveBattle.attacker] : 0;
                int attackerPrecisionStock = (s.combatCardPrecisionStocks != null && hostActiveBattle.attacker >= 0 && hostActiveBattle.attacker < s.combatCardPrecisionStocks.Length) ? s.combatCardPrecisionStocks[hostActiveBattle.attacker] : 0;
                int defenderFocusStock = (s.combatCardFocusStocks != null && hostActiveBattle.defender >= 0 && hostActiveBattle.defender < s.combatCardFocusStocks.Length) ? s.combatCardFocusStocks[hostActiveBattle.defender] : 0;
                int defenderPrecisionStock = (s.combatCardPrecisionStocks != null && hostActiveBattle.defender >= 0 && hostActiveBattle.defender < s.combatCardPrecisionStocks.Length) ? s.combatCardPrecisionStocks[hostActiveBattle.defender] : 0;

                snapshot.activeBattlePrepare = new OnlineBattlePrepareData
                {
                    matchId = MatchId,
                    battleId = hostActiveBattle.battleId,
                    revision = hostActiveBattle.revision,
                    source = hostActiveBattle.source,
                    target = hostActiveBattle.target,
                    attacker = hostActiveBattle.attacker,
                    defender = hostActiveBattle.defender,
                    sourceTroops = hostActiveBattle.sourceTroops,
                    targetTroops = hostActiveBattle.targetTroops,
                    timeoutSeconds = timeRemaining,
                    attackerFrequency = hostActiveBattle.attackerFrequency,
                    attackerInitialPhase = hostActiveBattle.attackerInitialPhase,
                    attackerZoneMultiplier = hostActiveBattle.attackerZoneMultiplier,
                    defenderFrequency = hostActiveBattle.defenderFrequency,
                    defenderInitialPhase = hostActiveBattle.defenderInitialPhase,
                    defenderZoneMultiplier = hostActiveBattle.defenderZoneMultiplier,
                    timingFrequency = hostActiveBattle.timingFrequency,
                    timingInitialPhase = hostActiveBattle.timingInitialPhase,
                    zoneMultiplier = hostActiveBattle.zoneMultiplier,
                    requestedAttackDice = hostActiveBattle.requestedAttackDice,
                    attackerTimingValue = hostActiveBattle.attackerTimingValue,
                    attackerSkillSuccess = hostActiveBattle.attackSkillApplied,
                    attackerBonus = hostActiveBattle.attackBonusEarned,
                    attackerCard = hostActiveBattle.attackerCard,
                    defenderCard = hostActiveBattle.defenderCard,
                    hostElapsedSeconds = elapsedSoFar,
                    attackerCommitted = hostActiveBattle.attackerCommitted,
                    defenderCommitted = hostActiveBattle.defenderCommitted,
                    requestedDefenseDice = hostActiveBattle.requestedDefenseDice,
                    defenderTimingValue = hostActiveBattle.defenderTimingValue,
                    defenderBonus = hostActiveBattle.defenseBonusEarned,
                    attackerFocusStock = attackerFocusStock,
                    attackerPrecisionStock = attackerPrecisionStock,
                    defenderFocusStock = defenderFocusStock,
                    defenderPrecisionStock = defenderPrecisionStock,
                    isCombatCardPrototypeMatch = s.isCombatCardPrototypeMatch
                };
            }

            return snapshot;
        }

        /// <summary>
        /// Sends each human their own snapshot. The host's own view is raised locally first,
        /// together with any battle event. Each connected remote slot then gets a version with its
        /// own hand.
        /// </summary>
        private void BroadcastFullSnapshot(string lastCmdId = null, OnlineBattleEventData battleEvent = null)
        {
            if (!IsHost || hostModel == null || CurrentLobby == null || CurrentLobby.humanSlots == null)
            {
                return;
            }

            OnlineStateSnapshot hostSnapshot = CreateSnapshotForPlayer(MyPlayerIndex, lastCmdId, battleEvent);
            OnStateUpdated?.Invoke(hostSnapshot);
            if (battleEvent != null)
            {
                OnBattleReceived?.Invoke(battleEvent);
            }

            foreach (var hSlot in CurrentLobby.humanSlots)
            {
                if (!hSlot.isHost && hSlot.isConnected && hSlot.clientId > 0UL)
                {
                    OnlineStateSnapshot specificSnapshot = CreateSnapshotForPlayer(hSlot.playerIndex, lastCmdId, battleEvent);
                    SendToClient(hSlot.clientId, "Risk_StateUpdate", specificSnapshot);
                }
            }
        }

        /// <summary>
        /// Sends one player the current state, tagged with a rejected command id if there is one.
        /// The host's own slot is raised locally. A disconnected or unknown player is skipped.
        /// </summary>
        private void SendSnapshotToPlayer(int playerIndex, string rejectedCmdId = null)
        {
            if (!IsHost || hostModel == null || CurrentLobby == null || CurrentLobby.humanSlots == null)
            {
                return;
            }

            var targetSlot = CurrentLobby.humanSlots.FirstOrDefault(s => s.playerIndex == playerIndex);
            if (targetSlot == null || !targetSlot.isConnected)
            {
                return;
            }

            OnlineStateSnapshot snapshot = CreateSnapshotForPlayer(playerIndex, rejectedCmdId: rejectedCmdId);
            if (targetSlot.isHost || (IsHost && targetSlot.slotIndex == MySlotIndex))
            {
                OnStateUpdated?.Invoke(snapshot);
            }
            else if (targetSlot.clientId > 0UL)
            {
                SendToClient(targetSlot.clientId, "Risk_StateUpdate", snapshot);
            }
        }

        /// <summary>
        /// Updates the host UI first, then sends the same lobby to all clients.
        /// </summary>
        private void BroadcastLobbyUpdate()
        {
            if (!IsHost)
            {
                return;
            }

            OnLobbyUpdated?.Invoke(CurrentLobby);
            BroadcastMessage("Risk_LobbyUpdate", CurrentLobby);
        }

        /// <summary>
        /// A null notice is sent as the literal "null", which ClientHandleDisconnectNotice reads as
        /// "clear".
        /// </summary>
        private void BroadcastDisconnectNotice(DisconnectNoticeData notice)
        {
            if (!IsHost)
            {
                return;
            }

            string json = notice != null ? JsonUtility.ToJson(notice) : "null";
            OnDisconnectNotice?.Invoke(notice);
            BroadcastRawMessage("Risk_DisconnectNotice", json);
        }

        // --- Custom NetworkMessage Sender & Broadcaster ---

        public void SendToServer<T>(string msgKey, T data)
        {
            // Clients always send to client id 0, Netcode's server id. The buffer starts at twice
            // the JSON length plus 256 bytes, so 1000 characters start at 2256 bytes, and may grow
            // to 64 KB. Fragmented sequenced delivery lets large payloads arrive whole and in
            // order.
            if (!IsConnected || networkManager?.CustomMessagingManager == null)
            {
                return;
            }

            string json = JsonUtility.ToJson(data);
            FastBufferWriter writer = new FastBufferWriter(json.Length * 2 + 256, Unity.Collections.Allocator.Temp, 65536);
            writer.WriteValueSafe(json);
            networkManager.CustomMessagingManager.SendNamedMessage(msgKey, 0UL, writer, NetworkDelivery.ReliableFragmentedSequenced);
            writer.Dispose();
        }

        public void SendToClient<T>(ulong clientId, string msgKey, T data)
        {
            // Only the host sends to individual clients. The buffer sizing and delivery mode are
            // the same as SendToServer.
            if (!IsHost || networkManager?.CustomMessagingManager == null)
            {
                return;
            }

            string json = JsonUtility.ToJson(data);
            FastBufferWriter writer = new FastBufferWriter(json.Length * 2 + 256, Unity.Collections.Allocator.Temp, 65536);
            writer.WriteValueSafe(json);
            networkManager.CustomMessagingManager.SendNamedMessage(msgKey, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            writer.Dispose();
        }

        public void BroadcastMessage<T>(string msgKey, T data)
        {
            if (!IsHost || networkManager?.CustomMessagingManager == null)
            {
                return;
            }

            string json = JsonUtility.ToJson(data);
            BroadcastRawMessage(msgKey, json);
        }

        /// <summary>
        /// Sends the same payload to every connected client. DisconnectNotice uses this directly,
        /// because its "null" payload is not JSON produced by ToJson.
        /// </summary>
        public void BroadcastRawMessage(string msgKey, string rawPayload)
        {
            if (!IsHost || networkManager?.CustomMessagingManager == null)
            {
                return;
            }

            FastBufferWriter writer = new FastBufferWriter(rawPayload.Length * 2 + 256, Unity.Collections.Allocator.Temp, 65536);
            writer.WriteValueSafe(rawPayload);
            networkManager.CustomMessagingManager.SendNamedMessageToAll(msgKey, writer, NetworkDelivery.ReliableFragmentedSequenced);
            writer.Dispose();
        }
    }
}
