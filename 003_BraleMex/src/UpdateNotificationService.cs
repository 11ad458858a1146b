/*
 * Keeps the app's subscription to update announcements in line with the user's choice and the
 * notification permission, and filters incoming update messages. Calls such as Initialize,
 * SetNotificationsEnabled, RetryCoordinator or a qualifying focus regain go through
 * ScheduleCoordinator. That method bumps a sequence number and restarts a coordinator coroutine,
 * which runs the one-time initialization step and then either the subscribe task or the
 * unsubscribe task. Any task that sees a newer sequence number stops without finishing its work.
 * Static hooks let tests replace those steps, and outside play mode the coroutines are advanced by
 * hand through StepCoroutinesForTest. HandleIncomingMessage checks the preference, product id,
 * build code and release id before it raises OnValidUpdateMessageReceived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        // ── Battle flow state machine ─────────────────────
        public enum BattleFlowState { PreRoll, DefenderPreRoll, Rolling, Result }

        // ═════════════════════════════════════════════════════════════════════
        // UPDATE CHECK
        // ═════════════════════════════════════════════════════════════════════
        public enum InAppUpdateState { None, Downloading, Verifying, Installing, Restarting, Failed }
        public enum MandatoryUpdateState { NotChecked, Checking, UpToDate, UpdateRequired, CheckFailed }
        private enum OnlineConnectSubState { SelectAction, CreateRoom, JoinRoom }
    }

    public class UpdateNotificationService : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake. Later instances destroy their own GameObject in
        /// Awake, and OnDestroy clears the reference only while it still points at the dying
        /// instance.
        /// </summary>
        public static UpdateNotificationService Instance { get; set; }
        
        public const string TopicName = "dunyaklasik_updates";
        public const string NotificationChannelId = "dunyaklasik_updates";
        public const string NotificationChannelName = "Dunya Klasik Güncellemeleri";
        public const string NotificationChannelDesc = "Yeni sürüm ve güncelleme duyuruları";
        /// <summary>
        /// PlayerPrefs key that holds 1 once RequestNotificationPermission has run.
        /// ShouldPromptInitialPermission and the simulated permission path both read it, with 0 as
        /// the default when the key is unset.
        /// </summary>
        public const string PrefKeyPrompted = "HasPromptedNotificationPermission";
        
        public enum PermissionState { NotDetermined, Granted, Denied }
        public enum SubscriptionState { Unsubscribed, Subscribing, Subscribed, Unsubscribing, Failed }
        
        private GamePreferences m_Preferences;
        /// <summary>
        /// Actions may be queued here from any thread, and Update runs them on the main thread,
        /// draining the whole queue each frame.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> m_MainThreadQueue = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        
        private bool m_DesiredEnabled = true;
        /// <summary>
        /// Incremented by every ScheduleCoordinator call. Routines capture the value when they
        /// start and abandon their work once it no longer matches, so results of a superseded
        /// request are dropped when they arrive.
        /// </summary>
        private int m_ActionSequence = 0;
        private bool m_FirebaseInitialized = false;
        
        private Coroutine m_ActiveCoordinator;
        /// <summary>
        /// Every routine started through StartTrackedCoroutine, kept so StepCoroutinesForTest can
        /// advance them when Unity is not running coroutines.
        /// </summary>
        private readonly List<IEnumerator> m_ActiveRoutinesForTest = new List<IEnumerator>();
        /// <summary>
        /// The IEnumerator behind m_ActiveCoordinator. It is kept separately because outside play
        /// mode there is no Coroutine handle to stop, and the entry must instead be removed from
        /// the tracked list.
        /// </summary>
        private IEnumerator m_ActiveCoordinatorRoutine;

        public PermissionState PermissionStatus { get; private set; } = PermissionState.NotDetermined;
        public SubscriptionState SubscriptionStatus { get; private set; } = SubscriptionState.Unsubscribed;
        public bool IsSubscribed => SubscriptionStatus == SubscriptionState.Subscribed;
        public string LastError { get; private set; } = "";
        public int LastBuildCode { get; private set; } = 0;
        public string LastMessageTitle { get; private set; } = "";
        public string LastMessageBody { get; private set; } = "";
        public string LastReleaseId { get; private set; } = "";
        
        public bool DesiredEnabled => m_DesiredEnabled;
        public bool IsFirebaseInitialized => m_FirebaseInitialized;
        public int CurrentActionSequence => m_ActionSequence;
        
        // ── DI Simülasyon ve Test Hook'ları ─────────────────────────────────────
        public static bool s_SimulateAndroidPrompt = false;
        /// <summary>
        /// Static test hooks apply to every instance and stay set until ResetForTest clears them.
        /// </summary>
        public static System.Func<bool> s_SimulateDependencyFault = null;
        public static System.Func<bool> s_SimulatePermissionRequestException = null;
        
        /// <summary>
        /// When set, the factory supplies a Task that is polled once per frame; a faulted or
        /// cancelled Task marks the subscription Failed.
        /// </summary>
        public static System.Func<System.Threading.Tasks.Task> s_CustomSubscribeTask = null;
        public static System.Func<System.Threading.Tasks.Task> s_CustomUnsubscribeTask = null;
        public static System.Func<System.Threading.Tasks.Task> s_CustomInitializeTask = null;
        
        /// <summary>
        /// Coroutine hooks take precedence over the Task hooks of the same kind, and completion of
        /// a hook counts as success.
        /// </summary>
        public static System.Func<System.Collections.IEnumerator> s_CustomSubscribeHook = null;
        public static System.Func<System.Collections.IEnumerator> s_CustomUnsubscribeHook = null;
        public static System.Func<System.Collections.IEnumerator> s_CustomInitializeHook = null;

        /// <summary>
        /// Counts attempts that got past the initialization check.
        /// </summary>
        public static int s_UnsubscribeCallCount = 0;
        public static int s_SubscribeCallCount = 0;
        
        /// <summary>
        /// Arguments are title, body, release id and build code, all taken from the stored Last*
        /// values.
        /// </summary>
        public event System.Action<string, string, string, int> OnValidUpdateMessageReceived;
        
        void Awake()
        {
            // Keeps a single instance: a second copy destroys its GameObject before registering.
            // The survivor is kept across scene loads only in play mode.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            if (Application.isPlaying)
            {
                DontDestroyOnLoad(gameObject);
            }
        }

        void Update()
        {
            while (m_MainThreadQueue.TryDequeue(out Action action))
            {
                // A throwing action is logged and the loop continues, so one bad action cannot
                // block the rest of the queue.
                try { action?.Invoke(); }
                catch (Exception e) { Debug.LogWarning("[UpdateNotificationService] Main thread action error: " + e.Message); }
            }
        }
        
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
        
        public void OnApplicationFocus(bool hasFocus)
        {
            // Permission may have changed while the app was in the background, so it is read again
            // first. A retry is scheduled after a failure, or when the user wants notifications,
            // has permission and is not yet subscribed. A disabled preference on its own does not
            // trigger an unsubscribe here.
            if (hasFocus)
            {
                UpdatePermissionStatusFromSystem();
                if (SubscriptionStatus == SubscriptionState.Failed ||
                    (m_DesiredEnabled && PermissionStatus == PermissionState.Granted && SubscriptionStatus != SubscriptionState.Subscribed))
                {
                    ScheduleCoordinator();
                }
            }
        }
        
        public void Initialize(GamePreferences preferences)
        {
            m_Preferences = preferences;
            // A null preferences object counts as enabled.
            m_DesiredEnabled = preferences == null || preferences.updateNotificationsEnabled;
            UpdatePermissionStatusFromSystem();
            ScheduleCoordinator();
        }
        
        /// <summary>
        /// Updates the cached preference without scheduling the coordinator, so the subscription
        /// only follows on the next scheduled run. A null argument clears the reference but keeps
        /// the current desired flag.
        /// </summary>
        public void SyncPreferences(GamePreferences preferences)
        {
            m_Preferences = preferences;
            if (preferences != null)
                m_DesiredEnabled = preferences.updateNotificationsEnabled;
        }
        
        public void SetNotificationsEnabled(bool enabled)
        {
            m_DesiredEnabled = enabled;
            // Writes the choice back to the shared preferences object, which HandleIncomingMessage
            // also checks. Persisting that object is left to its owner.
            if (m_Preferences != null) m_Preferences.updateNotificationsEnabled = enabled;
            ScheduleCoordinator();
        }
        
        public void RetryCoordinator()
        {
            ScheduleCoordinator();
        }
        
        /// <summary>
        /// Restores the defaults of a fresh instance and clears every static hook and counter, so
        /// one test's settings do not carry into the next.
        /// </summary>
        public void ResetForTest()
        {
            m_FirebaseInitialized = false;
            m_DesiredEnabled = true;
            m_ActionSequence = 0;
            SubscriptionStatus = SubscriptionState.Unsubscribed;
            PermissionStatus = PermissionState.NotDetermined;
            LastError = "";
            s_SimulateAndroidPrompt = false;
            s_SimulateDependencyFault = null;
            s_SimulatePermissionRequestException = null;
            s_CustomSubscribeTask = null;
            s_CustomUnsubscribeTask = null;
            s_CustomInitializeTask = null;
            s_CustomSubscribeHook = null;
            s_CustomUnsubscribeHook = null;
            s_CustomInitializeHook = null;
            s_UnsubscribeCallCount = 0;
            s_SubscribeCallCount = 0;
            m_ActiveRoutinesForTest.Clear();
            m_ActiveCoordinatorRoutine = null;
            m_ActiveCoordinator = null;
        }

        /// <summary>
        /// Exposes the private tasks so tests can drive one with a chosen sequence number. A number
        /// other than CurrentActionSequence makes the task exit at once.
        /// </summary>
        public IEnumerator RunUnsubscribeTaskForTest(int seq) => UnsubscribeTask(seq);
        public IEnumerator RunSubscribeTaskForTest(int seq) => SubscribeTask(seq);

        /// <summary>
        /// In play mode the routine is handed to Unity and also tracked. Outside play mode it runs
        /// up to its first yield at once and is tracked only if it has not already finished. It
        /// then returns null, so a parent that yields the result does not wait and must poll state
        /// instead.
        /// </summary>
        private Coroutine StartTrackedCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (Application.isPlaying)
            {
                m_ActiveRoutinesForTest.Add(routine);
                return StartCoroutine(routine);
            }
            else
            {
                if (routine.MoveNext())
                {
                    m_ActiveRoutinesForTest.Add(routine);
                }
                return null;
            }
        }
        
        private void StopTrackedCoordinator()
        {
            // Stops the running coordinator and forgets its routine in both modes. Child routines
            // it started keep running.
            if (m_ActiveCoordinator != null)
            {
                StopCoroutine(m_ActiveCoordinator);
                m_ActiveCoordinator = null;
            }
            if (m_ActiveCoordinatorRoutine != null)
            {
                m_ActiveRoutinesForTest.Remove(m_ActiveCoordinatorRoutine);
                m_ActiveCoordinatorRoutine = null;
            }
        }
        
        public void StepCoroutinesForTest()
        {
            // Walks backwards so that removing a finished routine does not shift the ones still to
            // visit. Routines added during the pass land past the current index and are first
            // stepped on the next call. The bounds check covers a step that removed several
            // entries, such as one that reschedules and drops the coordinator.
            for (int i = m_ActiveRoutinesForTest.Count - 1; i >= 0; i--)
            {
                if (i >= m_ActiveRoutinesForTest.Count) continue;
                var routine = m_ActiveRoutinesForTest[i];
                bool hasNext = false;
                // An exception ends that routine instead of aborting the whole pass.
                try { hasNext = routine.MoveNext(); }
                catch (Exception e) { Debug.LogWarning("[UpdateNotificationService] StepCoroutinesForTest error: " + e); hasNext = false; }
                if (!hasNext) m_ActiveRoutinesForTest.Remove(routine);
            }
        }
        
        private void ScheduleCoordinator()
        {
            // The sequence number is bumped before the old coordinator is stopped, so any child
            // task of the old run sees a stale number and exits at its next check.
            m_ActionSequence++;
            int seq = m_ActionSequence;
            StopTrackedCoordinator();
            m_ActiveCoordinatorRoutine = RunCoordinator(seq);
            m_ActiveCoordinator = StartTrackedCoroutine(m_ActiveCoordinatorRoutine);
        }
        
        private IEnumerator RunCoordinator(int seq)
        {
            UpdatePermissionStatusFromSystem();
            
            if (!m_FirebaseInitialized)
            {
                var initRoutine = InitializeFirebaseTask(seq);
                // In play mode, yielding the returned Coroutine waits for the child. Outside play
                // mode null is yielded, so the loop below does the real waiting and ends on
                // success or on Failed.
                yield return StartTrackedCoroutine(initRoutine);
                while (!m_FirebaseInitialized && SubscriptionStatus != SubscriptionState.Failed)
                {
                    yield return null;
                }
                // A newer request or a failed initialization ends this run without subscribing.
                if (seq != m_ActionSequence) yield break;
                if (!m_FirebaseInitialized) yield break;
            }

            // For example, after SetNotificationsEnabled(false) the flag is false, so this run
            // unsubscribes. Each wait loop also stops as soon as the sequence number moves on.
            if (m_DesiredEnabled)
            {
                var subRoutine = SubscribeTask(seq);
                yield return StartTrackedCoroutine(subRoutine);
                while (seq == m_ActionSequence && SubscriptionStatus == SubscriptionState.Subscribing)
                {
                    yield return null;
                }
            }
            else
            {
                var unsubRoutine = UnsubscribeTask(seq);
                yield return StartTrackedCoroutine(unsubRoutine);
                while (seq == m_ActionSequence && SubscriptionStatus == SubscriptionState.Unsubscribing)
                {
                    yield return null;
                }
            }
        }
        
        private IEnumerator InitializeFirebaseTask(int seq)
        {
            // Checks run in a fixed order: simulated fault, coroutine hook, Task hook. With no
            // hook, or with a Task factory that returns null, initialization succeeds at once.
            if (m_FirebaseInitialized) yield break;
            
            if (s_SimulateDependencyFault != null && s_SimulateDependencyFault())
            {
                SubscriptionStatus = SubscriptionState.Failed;
                LastError = "Simüle Firebase bağımlılık hatası (IsFaulted=true, Task.Result okunmadı)";
                yield break;
            }

            if (s_CustomInitializeHook != null)
            {
                yield return StartTrackedCoroutine(s_CustomInitializeHook());
                // A superseded run leaves the flag unset, so the next coordinator repeats
                // initialization.
                if (seq != m_ActionSequence) yield break;
                m_FirebaseInitialized = true;
                yield break;
            }
            
            if (s_CustomInitializeTask != null)
            {
                var initTask = s_CustomInitializeTask();
                if (initTask != null)
                {
                    while (!initTask.IsCompleted)
                    {
                        yield return null;
                    }
                    if (seq != m_ActionSequence) yield break;
                    if (initTask.IsFaulted || initTask.IsCanceled)
                    {
                        SubscriptionStatus = SubscriptionState.Failed;
                        // Uses the innermost exception message, and falls back to a fixed text
                        // when there is none, as for a cancelled Task.
                        LastError = initTask.Exception?.GetBaseException()?.Message ?? "Firebase bağımlılık görevi başarısız";
                        yield break;
                    }
                    m_FirebaseInitialized = true;
                    yield break;
                }
            }
            
            m_FirebaseInitialized = true;
        }
        
        private IEnumerator SubscribeTask(int seq)
        {
            if (seq != m_ActionSequence) yield break;
            // Status becomes Subscribing before the readiness check, so a call made before
            // initialization leaves it Failed rather than unchanged.
            SubscriptionStatus = SubscriptionState.Subscribing;
            
            if (!m_FirebaseInitialized)
            {
                SubscriptionStatus = SubscriptionState.Failed;
                LastError = "Firebase henüz hazır değil.";
                yield break;
            }

            // Counted only after the readiness check has passed.
            s_SubscribeCallCount++;
            
            if (s_CustomSubscribeHook != null)
            {
                yield return StartTrackedCoroutine(s_CustomSubscribeHook());
                if (seq != m_ActionSequence) yield break;
                SubscriptionStatus = SubscriptionState.Subscribed;
                LastError = "";
                yield break;
            }
            
            System.Threading.Tasks.Task subTask = null;
            if (s_CustomSubscribeTask != null)
            {
                subTask = s_CustomSubscribeTask();
            }
            
            if (subTask != null)
            {
                while (!subTask.IsCompleted)
                {
                    yield return null;
                }
                if (seq != m_ActionSequence) yield break;
                
                if (subTask.IsFaulted || subTask.IsCanceled)
                {
                    SubscriptionStatus = SubscriptionState.Failed;
                    LastError = subTask.Exception?.GetBaseException()?.Message ?? "Abonelik görevi başarısız";
                }
                else
                {
                    SubscriptionStatus = SubscriptionState.Subscribed;
                    LastError = "";
                }
            }
            else
            {
                // With no hook and no Task, the subscription is treated as done immediately.
                if (seq != m_ActionSequence) yield break;
                SubscriptionStatus = SubscriptionState.Subscribed;
                LastError = "";
            }
        }
        
        /// <summary>
        /// Mirrors SubscribeTask using Unsubscribing and Unsubscribed. A failure still ends in
        /// Failed, which OnApplicationFocus retries.
        /// </summary>
        private IEnumerator UnsubscribeTask(int seq)
        {
            if (seq != m_ActionSequence) yield break;
            SubscriptionStatus = SubscriptionState.Unsubscribing;
            
            if (!m_FirebaseInitialized)
            {
                SubscriptionStatus = SubscriptionState.Failed;
                LastError = "Firebase henüz hazır değil.";
                yield break;
            }
            
            s_UnsubscribeCallCount++;
            
            if (s_CustomUnsubscribeHook != null)
            {
                yield return StartTrackedCoroutine(s_CustomUnsubscribeHook());
                if (seq != m_ActionSequence) yield break;
                SubscriptionStatus = SubscriptionState.Unsubscribed;
                LastError = "";
                yield break;
            }
            
            System.Threading.Tasks.Task unsubTask = null;
            if (s_CustomUnsubscribeTask != null)
            {
                unsubTask = s_CustomUnsubscribeTask();
            }
            
            if (unsubTask != null)
            {
                while (!unsubTask.IsCompleted)
                {
                    yield return null;
                }
                if (seq != m_ActionSequence) yield break;
                
                if (unsubTask.IsFaulted || unsubTask.IsCanceled)
                {
                    SubscriptionStatus = SubscriptionState.Failed;
                    LastError = unsubTask.Exception?.GetBaseException()?.Message ?? "Abonelikten çıkış başarısız";
                }
                else
                {
                    SubscriptionStatus = SubscriptionState.Unsubscribed;
                    LastError = "";
                }
            }
            else
            {
                if (seq != m_ActionSequence) yield break;
                SubscriptionStatus = SubscriptionState.Unsubscribed;
                LastError = "";
            }
        }
        
        /// <summary>
        /// Without the simulated prompt, NotDetermined turns into Granted and an existing Denied is
        /// kept. With simulation on, a stored prompted flag of 1 turns anything but Granted into
        /// Denied. A missing flag resets the state to NotDetermined, even from Granted.
        /// </summary>
        public void UpdatePermissionStatusFromSystem()
        {
            if (s_SimulateAndroidPrompt)
            {
                if (PlayerPrefs.GetInt(PrefKeyPrompted, 0) == 1)
                {
                    if (PermissionStatus != PermissionState.Granted)
                        PermissionStatus = PermissionState.Denied;
                }
                else
                {
                    PermissionStatus = PermissionState.NotDetermined;
                }
            }
            else
            {
                if (PermissionStatus == PermissionState.NotDetermined)
                    PermissionStatus = PermissionState.Granted;
            }
        }
        
        public bool ShouldPromptInitialPermission()
        {
            // Returns true only when no prompt has been recorded and the refreshed state is
            // NotDetermined. Without simulation, the refresh never leaves NotDetermined, so the
            // result is false.
            UpdatePermissionStatusFromSystem();
            if (PlayerPrefs.GetInt(PrefKeyPrompted, 0) == 1) return false;
            return PermissionStatus == PermissionState.NotDetermined;
        }
        
        public void RequestNotificationPermission(Action<bool> onComplete)
        {
            // The prompted flag is saved before the outcome is known, so a failed request still
            // counts as having prompted.
            PlayerPrefs.SetInt(PrefKeyPrompted, 1);
            PlayerPrefs.Save();
            
            if (s_SimulatePermissionRequestException != null && s_SimulatePermissionRequestException())
            {
                PermissionStatus = PermissionState.Denied;
                // SetNotificationsEnabled schedules the coordinator before onComplete runs, so
                // callbacks see the new desired flag and sequence number.
                SetNotificationsEnabled(false);
                onComplete?.Invoke(false);
                return;
            }
            
            PermissionStatus = PermissionState.Granted;
            SetNotificationsEnabled(true);
            onComplete?.Invoke(true);
        }
        
        public bool HandleIncomingMessage(string title, string body, string releaseId, int buildCode, string urunId)
        {
            // Both the in-memory flag and the preferences object must allow notifications.
            if (!m_DesiredEnabled || (m_Preferences != null && !m_Preferences.updateNotificationsEnabled))
                return false;

            if (string.IsNullOrEmpty(urunId) || urunId != "dunyaklasik")
                return false;

            // Messages whose build code is 26 or lower are dropped: 26 is rejected and 27 passes
            // this check.
            if (buildCode <= 26)
                return false;

            // Repeats of the last accepted release id are dropped; a null or empty id never
            // matches, so such messages are not filtered here. For example, two messages with
            // release id r1 in a row return true and then false.
            if (!string.IsNullOrEmpty(releaseId) && releaseId == LastReleaseId)
                return false;

            // Null text fields are stored as empty strings, and the event receives those stored
            // values.
            LastReleaseId = releaseId ?? "";
            LastBuildCode = buildCode;
            LastMessageTitle = title ?? "";
            LastMessageBody = body ?? "";

            OnValidUpdateMessageReceived?.Invoke(LastMessageTitle, LastMessageBody, LastReleaseId, LastBuildCode);
            return true;
        }
        
        /// <summary>
        /// Runs the full filter but discards its result.
        /// </summary>
        public void SimulateMessageForTest(string title, string body, string releaseId, int buildCode, string urunId)
        {
            HandleIncomingMessage(title, body, releaseId, buildCode, urunId);
        }
        
        /// <summary>
        /// Sets both states directly, skipping the coordinator and the permission refresh.
        /// </summary>
        public void SetStatusForTest(PermissionState perm, SubscriptionState sub)
        {
            PermissionStatus = perm;
            SubscriptionStatus = sub;
        }
    }
}
