// Stand-in for the Unity player loop (no counterpart in Unity's API): the frame loop that
// DunyaKlasik.exe and in-process tests drive. Each frame: queued input, the main thread's
// synchronization context, Start, Update, coroutines, OnGUI once per input event and once for
// Repaint, end-of-frame coroutines; Application.Quit ends the loop after OnApplicationQuit.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerHost
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<KeyValuePair<int, Event>> s_PendingInput = new List<KeyValuePair<int, Event>>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static MainThreadContext s_Context;
        static int s_MainThreadId;
        static int s_FrameCount;
        static bool s_InEndOfFrame;
        static bool s_QuitHandled;
        static float s_LastFrameStart;
        static Vector2 s_MousePosition;

        internal static readonly Stopwatch Clock = new Stopwatch();
        internal static float FrameTime { get; private set; }
        internal static float FrameDeltaTime { get; private set; }

        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }

        internal static string PlayerFolder =>
            Path.GetDirectoryName(typeof(PlayerHost).Assembly.Location) is string dir && dir.Length > 0 ? dir : AppDomain.CurrentDomain.BaseDirectory;

        internal static bool OnMainThread => Thread.CurrentThread.ManagedThreadId == s_MainThreadId;

        static PlayerHost() { Install(); }

        static void Install()
        {
            s_Context = new MainThreadContext();
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(s_Context);
            Clock.Restart();
        }

        // Destroys every object and clears the engine's state, as a fresh player start.
        public static void Reset()
        {
            foreach (GameObject go in s_GameObjects.ToArray()) Guard(go.DestroyNow);
            foreach (Object obj in s_PendingDestroy.ToArray()) Guard(obj.DestroyNow);
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_PendingDestroy.Clear();
            s_PendingInput.Clear();
            Input.s_KeysDown.Clear();
            s_FrameCount = 0;
            s_InEndOfFrame = false;
            s_QuitHandled = false;
            QuitRequested = false;
            ExitCode = 0;
            FrameTime = FrameDeltaTime = s_LastFrameStart = 0f;
            s_MousePosition = default(Vector2);
            Application.ClearLogHandlers();
            Application.targetFrameRate = -1;
            Screen.ResetSize();
            PlayerPrefs.ClearCache();
            Resources.ClearCache();
            Install();
            ImguiHost.Reset();
        }

        // Runs every [RuntimeInitializeOnLoadMethod] static method of the loaded assemblies that
        // reference the engine, as Unity does after the first scene has loaded.
        public static void RunRuntimeInitializeMethods()
        {
            string engine = typeof(PlayerHost).Assembly.GetName().Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.GetReferencedAssemblies().Any(a => a.Name == engine)) continue;
                foreach (Type type in assembly.GetTypes())
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) Guard(() => method.Invoke(null, null));
            }
        }

        public static void RunFrame()
        {
            if (s_QuitHandled) return;
            if (!OnMainThread || SynchronizationContext.Current != s_Context)
            {
                s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
                SynchronizationContext.SetSynchronizationContext(s_Context);
            }
            s_FrameCount++;
            float now = Time.realtimeSinceStartup;
            FrameDeltaTime = s_FrameCount == 1 ? 0f : now - s_LastFrameStart;
            FrameTime = s_LastFrameStart = now;

            var events = new List<Event>();
            Input.s_KeysDown.Clear();
            foreach (var pending in s_PendingInput.Where(p => p.Key <= s_FrameCount).ToList())
            {
                s_PendingInput.Remove(pending);
                Event e = pending.Value;
                if (e.type == EventType.KeyDown) Input.s_KeysDown.Add(e.keyCode);
                if (e.isMouse) s_MousePosition = e.mousePosition;
                events.Add(e);
            }

            FlushDestroy();
            s_Context.Pump();
            foreach (MonoBehaviour b in LiveBehaviours())
                if (!b.m_Started && b.enabled)
                {
                    b.m_Started = true;
                    MethodInfo start = Message(b.GetType(), "Start");
                    if (start != null)
                        Guard(() => { if (start.Invoke(b, null) is IEnumerator routine) StartCoroutine(b, routine); });
                }
            // Only Update is sent each frame; Unity's FixedUpdate and LateUpdate are never called
            // in this stub.
            foreach (MonoBehaviour b in LiveBehaviours())
                if (b.m_Started && b.enabled) SendMessage(b, "Update");
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (!c.m_Done && Ready(c)) Step(c);
            FlushDestroy();

            events.Add(new Event { type = EventType.Repaint, mousePosition = s_MousePosition });
            foreach (Event e in events)
            {
                ImguiHost.BeginEvent(e);
                try
                {
                    foreach (MonoBehaviour b in LiveBehaviours())
                        if (b.m_Started && b.enabled) SendMessage(b, "OnGUI");
                }
                finally { ImguiHost.EndEvent(); }
            }

            s_InEndOfFrame = true;
            foreach (Coroutine c in s_Coroutines.ToArray())
                if (!c.m_Done && c.m_Wait == Coroutine.Wait.EndOfFrame && c.m_WaitFrame <= s_FrameCount) Step(c);
            s_InEndOfFrame = false;
            s_Coroutines.RemoveAll(c => c.m_Done);
            FlushDestroy();
            if (QuitRequested) HandleQuit();
        }

        // Runs frames at about the target frame rate (60 by default) until done() or the timeout.
        public static bool RunUntil(Func<bool> done, float timeoutSeconds)
        {
            double deadline = Clock.Elapsed.TotalSeconds + timeoutSeconds;
            while (!done() && !QuitRequested)
            {
                if (Clock.Elapsed.TotalSeconds >= deadline) return false;
                double frameStart = Clock.Elapsed.TotalSeconds;
                RunFrame();
                double wait = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60) - (Clock.Elapsed.TotalSeconds - frameStart);
                if (wait > 0 && !done()) Thread.Sleep(TimeSpan.FromSeconds(Math.Min(wait, Math.Max(0, deadline - Clock.Elapsed.TotalSeconds))));
            }
            if (QuitRequested) HandleQuit();
            return done();
        }

        // The player's typed commands (see README): click <text>, tap <x> <y>, drag <x1> <y1> <x2> <y2>, key <KeyCode>,
        // type <text>, wait <seconds>, screen, quit. Input commands run frames until their events
        // have been handled and one more frame has been drawn. Returns the text to print.
        public static string Execute(string commandLine)
        {
            string line = (commandLine ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#")) return "";
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command.ToLowerInvariant())
            {
                case "click":
                    if (rest.Length == 0 || !ImguiHost.TryFindButton(rest, out Rect target)) return "error: no button with text \"" + rest + "\"";
                    Click(target.center);
                    return "";
                case "tap":
                    float[] xy = Numbers(rest);
                    if (xy.Length != 2 || xy.Any(float.IsNaN)) return "error: usage: tap <x> <y>";
                    Click(new Vector2(xy[0], xy[1]));
                    return "";
                case "drag":
                    float[] p = Numbers(rest);
                    if (p.Length != 4 || p.Any(float.IsNaN)) return "error: usage: drag <x1> <y1> <x2> <y2>";
                    QueueInput(0, new Event { type = EventType.MouseDown, mousePosition = new Vector2(p[0], p[1]), button = 0 });
                    QueueInput(1, new Event { type = EventType.MouseDrag, mousePosition = new Vector2(p[2], p[3]), button = 0 });
                    QueueInput(2, new Event { type = EventType.MouseUp, mousePosition = new Vector2(p[2], p[3]), button = 0 });
                    Settle();
                    return "";
                case "key":
                    if (!Enum.TryParse(rest, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key)) return "error: unknown key \"" + rest + "\"";
                    QueueInput(0, new Event { type = EventType.KeyDown, keyCode = key });
                    QueueInput(1, new Event { type = EventType.KeyUp, keyCode = key });
                    Settle();
                    return "";
                case "type":
                    ImguiHost.TypeText(rest);
                    Settle();
                    return "";
                case "wait":
                    if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) return "error: usage: wait <seconds>";
                    RunUntil(() => false, seconds);
                    return "";
                case "screen":
                    var sb = new StringBuilder();
                    foreach (var c in ImguiHost.LastRepaint)
                        sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0},{2:0} {3:0}x{4:0}) \"{5}\"{6}",
                            c.Kind, c.ScreenRect.x, c.ScreenRect.y, c.ScreenRect.width, c.ScreenRect.height,
                            (c.Text ?? "").Replace("\n", "\\n"), c.Enabled ? "" : " [disabled]"));
                    return sb.ToString().TrimEnd('\n', '\r');
                case "quit":
                    Application.Quit(0);
                    return "";
                default:
                    return "error: unknown command \"" + command + "\" (click, tap, drag, key, type, wait, screen, quit)";
            }
        }

        // A command's arguments as numbers; NaN where one is not a number.
        static float[] Numbers(string rest) => rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();

        static void Click(Vector2 position)
        {
            QueueInput(0, new Event { type = EventType.MouseDown, mousePosition = position, button = 0 });
            QueueInput(1, new Event { type = EventType.MouseUp, mousePosition = position, button = 0 });
            Settle();
        }

        static void QueueInput(int frameOffset, Event e) => s_PendingInput.Add(new KeyValuePair<int, Event>(s_FrameCount + 1 + frameOffset, e));

        static void Settle()
        {
            RunUntil(() => s_PendingInput.Count == 0, 10f);
            int frame = s_FrameCount;
            RunUntil(() => s_FrameCount > frame, 10f);
        }

        internal static void RequestQuit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            ExitCode = exitCode;
        }

        static void HandleQuit()
        {
            if (s_QuitHandled) return;
            s_QuitHandled = true;
            foreach (MonoBehaviour b in LiveBehaviours()) SendMessage(b, "OnApplicationQuit");
            Guard(PlayerPrefs.SaveIfLoaded);
        }

        // ---- objects and messages ----

        internal static void RegisterGameObject(GameObject go) => s_GameObjects.Add(go);
        internal static void UnregisterGameObject(GameObject go) => s_GameObjects.Remove(go);
        internal static IEnumerable<GameObject> LiveGameObjects() => s_GameObjects.ToArray();
        static MonoBehaviour[] LiveBehaviours() => s_Behaviours.ToArray();

        internal static void Awaken(MonoBehaviour b)
        {
            s_Behaviours.Add(b);
            SendMessage(b, "Awake");
        }

        internal static void DestroyBehaviour(MonoBehaviour b)
        {
            // Only OnDestroy is sent; Unity sends OnDisable first to an enabled behaviour.
            SendMessage(b, "OnDestroy");
            foreach (Coroutine c in s_Coroutines.Where(c => c.m_Owner == b).ToArray()) StopCoroutine(c);
            s_Behaviours.Remove(b);
        }

        internal static void QueueDestroy(Object obj) => s_PendingDestroy.Add(obj);

        static void FlushDestroy()
        {
            while (s_PendingDestroy.Count > 0)
            {
                Object obj = s_PendingDestroy[0];
                s_PendingDestroy.RemoveAt(0);
                Guard(obj.DestroyNow);
            }
        }

        static MethodInfo Message(Type type, string name)
        {
            if (!s_Messages.TryGetValue(type, out var messages)) s_Messages[type] = messages = new Dictionary<string, MethodInfo>();
            if (!messages.TryGetValue(name, out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
                messages[name] = method;
            }
            return method;
        }

        internal static void SendMessage(MonoBehaviour b, string name)
        {
            MethodInfo method = Message(b.GetType(), name);
            if (method != null) Guard(() => method.Invoke(b, null));
        }

        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.ReportException(e); }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            if (owner.m_Destroyed) { c.m_Done = true; return c; }
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null || c.m_Done) return;
            c.m_Done = true;
            c.m_Stack.Clear();
            ReleaseWaiters(c, false);
        }

        static bool Ready(Coroutine c)
        {
            if (s_FrameCount <= c.m_WaitFrame) return false;
            switch (c.m_Wait)
            {
                case Coroutine.Wait.NextFrame: return true;
                case Coroutine.Wait.Seconds: return FrameTime >= c.m_ResumeTime;
                case Coroutine.Wait.Operation: return ((AsyncOperation)c.m_WaitOn).isDone;
                default: return false;
            }
        }

        // Runs a coroutine up to its next yield; a nested IEnumerator runs inside it, a finished or
        // failed coroutine resumes the coroutines that wait on it.
        static void Step(Coroutine c)
        {
            c.m_Wait = Coroutine.Wait.None;
            c.m_WaitOn = null;
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.ReportException(e);
                    Finish(c);
                    return;
                }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object yielded = top.Current;
                c.m_WaitFrame = s_FrameCount;
                switch (yielded)
                {
                    case WaitForSeconds seconds:
                        c.m_Wait = Coroutine.Wait.Seconds;
                        c.m_ResumeTime = FrameTime + seconds.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c.m_Wait = Coroutine.Wait.EndOfFrame;
                        c.m_WaitFrame = s_InEndOfFrame ? s_FrameCount + 1 : s_FrameCount;
                        return;
                    case WaitForSecondsRealtime realtime:
                        c.m_Wait = Coroutine.Wait.Seconds;
                        c.m_ResumeTime = Time.realtimeSinceStartup + realtime.m_Seconds;
                        return;
                    case AsyncOperation operation:
                        c.m_Wait = Coroutine.Wait.Operation;
                        c.m_WaitOn = operation;
                        return;
                    case Coroutine other:
                        if (other.m_Done) c.m_Wait = Coroutine.Wait.NextFrame;
                        else { c.m_Wait = Coroutine.Wait.Coroutine; other.m_Waiters.Add(c); }
                        return;
                    case IEnumerator nested:
                        c.m_Stack.Push(nested);
                        continue;
                    default:
                        c.m_Wait = Coroutine.Wait.NextFrame;
                        return;
                }
            }
        }

        static void Finish(Coroutine c)
        {
            c.m_Done = true;
            c.m_Stack.Clear();
            ReleaseWaiters(c, true);
        }

        static void ReleaseWaiters(Coroutine c, bool now)
        {
            Coroutine[] waiters = c.m_Waiters.ToArray();
            c.m_Waiters.Clear();
            foreach (Coroutine w in waiters)
            {
                if (w.m_Done || w.m_Wait != Coroutine.Wait.Coroutine) continue;
                if (now) Step(w);
                else { w.m_Wait = Coroutine.Wait.NextFrame; w.m_WaitFrame = s_FrameCount; }
            }
        }

        // ---- main-thread synchronization context ----

        internal static void Post(Action action) => s_Context.Post(_ => action(), null);

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> m_Queue = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));

            public override SynchronizationContext CreateCopy() => this;

            // Runs what was posted before this call; what those callbacks post waits for the next frame.
            public void Pump()
            {
                for (int n = m_Queue.Count; n > 0 && m_Queue.TryDequeue(out var item); n--)
                    Guard(() => item.Key(item.Value));
            }
        }
    }
}
