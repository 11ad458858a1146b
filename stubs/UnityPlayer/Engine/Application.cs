// Stand-in for Unity's Application, Debug, Time, Screen, Input and SystemInfo: the members the game
// calls. Time comes from the real clock, Quit ends the player loop with its exit code, the logs go
// to stdout/stderr and to Application.logMessageReceived.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public enum RuntimePlatform { Android = 11, LinuxPlayer = 13 }

    public enum NetworkReachability { NotReachable = 0, ReachableViaLocalAreaNetwork = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal const string CloudProjectIdVariable = "DUNYAKLASIK_CLOUD_PROJECT_ID";

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => PlayerHost.RequestQuit(exitCode);

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        /// <summary>
        /// Always true in this stub, unlike Unity, where it follows whether the player window has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool isBatchMode => Array.Exists(Environment.GetCommandLineArgs(), a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// A fixed value in this stub, whatever the machine; Unity reports the platform the player
        /// actually runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        // Loopback play (the session stand-in) needs no internet, so the machine counts as reachable.
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string cloudProjectId => Environment.GetEnvironmentVariable(CloudProjectIdVariable) ?? "";

        // <folder of UnityPlayer.dll>/DunyaKlasik_Data, as a built player's <exe folder>/<exe name>_Data.
        public static string dataPath => Path.Combine(PlayerHost.PlayerFolder, "DunyaKlasik_Data");

        public static string persistentDataPath
        {
            get
            {
                string root = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow")
                    : Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is string xdg && xdg.Length > 0
                        ? xdg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "unity3d");
                string path = Path.Combine(root, "BraleMex", "DunyaKlasik");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // Nothing is opened: the URL is printed for whoever runs the player.
        public static void OpenURL(string url) => Console.WriteLine("Application.OpenURL: " + url);

        internal static void ClearLogHandlers() => logMessageReceived = null;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);

        // An exception thrown out of a message, a coroutine or an await continuation, logged as Unity does.
        internal static void ReportException(Exception e)
        {
            while (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
            Emit(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
        }

        static void Write(object message, LogType type) => Emit(message == null ? "Null" : message.ToString(), "", type);

        static void Emit(string condition, string stackTrace, LogType type)
        {
            lock (s_Lock)
            {
                TextWriter writer = type == LogType.Log || type == LogType.Warning ? Console.Out : Console.Error;
                writer.WriteLine(stackTrace.Length > 0 ? condition + "\n" + stackTrace : condition);
                writer.Flush();
            }
            // Unity raises logMessageReceived on the main thread only; logs of other threads get there
            // through the main thread's synchronization context.
            if (PlayerHost.OnMainThread) Application.RaiseLog(condition, stackTrace, type);
            else PlayerHost.Post(() => Application.RaiseLog(condition, stackTrace, type));
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup => (float)PlayerHost.Clock.Elapsed.TotalSeconds;
        public static float unscaledTime => PlayerHost.FrameTime;
        public static float unscaledDeltaTime => PlayerHost.FrameDeltaTime;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always Null in this stub; Unity gives the graphics API in use and reports Null only when
        /// the player runs without a graphics device, as in batch mode.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
    }

    public enum FullScreenMode { Windowed = 3 }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        internal const int DefaultWidth = 1600, DefaultHeight = 900;

        public static int width { get; private set; } = DefaultWidth;
        public static int height { get; private set; } = DefaultHeight;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; }

        /// <summary>
        /// In this stub width and height change at once and fullscreenMode is ignored; in Unity the
        /// switch takes effect at the end of the current frame and the mode is applied.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
        }

        internal static void ResetSize() => SetResolution(DefaultWidth, DefaultHeight, FullScreenMode.Windowed);
    }

    public enum TouchPhase { Began = 0, Ended = 3, Canceled = 4 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    // A desktop player: keys come from the player's `key` command; there are no touches.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => s_KeysDown.Contains(key);
        public static int touchCount => 0;
        public static Touch GetTouch(int index) { throw new ArgumentException("Index out of bounds."); }
        public static bool simulateMouseWithTouches { get; set; }
    }

    public enum KeyCode { Backspace = 8, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271, F1 = 282, F12 = 293 }
}
