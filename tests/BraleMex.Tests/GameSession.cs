using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests;

/// <summary>
/// Runs the game in-process as DunyaKlasik.exe does: the scene's GameObject "WorldGame" with the
/// WorldGame component, on the stand-in's player loop, with its data folder in a temp dir
/// (WorldGame.DataDirectoryOverride). Typed commands go through PlayerHost.Execute.
/// </summary>
public sealed class GameSession : IDisposable
{
    public string DataDir { get; }
    public WorldGame World { get; private set; }

    public GameSession(string dataDir = null, bool manifest = true)
    {
        DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "bralemex-data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDir);
        ManifestServer.Use(manifest);
        Start();
    }

    void Start()
    {
        PlayerHost.Reset();
        WorldGame.DataDirectoryOverride = DataDir;
        World = new GameObject("WorldGame").AddComponent<WorldGame>();
        PlayerHost.RunRuntimeInitializeMethods();
        PlayerHost.RunFrame();
    }

    /// <summary>Ends the running game (OnDestroy releases the save) and starts it again on the same data.</summary>
    public void Restart() => Start();

    public string Do(string command) => PlayerHost.Execute(command);

    public string Screen => PlayerHost.Execute("screen");

    public bool RunUntil(Func<bool> done, float seconds = 15f) => PlayerHost.RunUntil(done, seconds);

    /// <summary>Runs until done, failing with the screen if it does not come.</summary>
    public void Until(Func<bool> done) => Assert.True(RunUntil(done), Screen);

    public void Frames(int count) { for (int i = 0; i < count; i++) PlayerHost.RunFrame(); }

    /// <summary>Runs until the startup update check has cleared this build, then draws the menu once.</summary>
    public void WaitForMenu()
    {
        Until(() => World.IsMandatoryUpdateCleared());
        Frames(1);
    }

    /// <summary>The first screen line containing the text, or "".</summary>
    public string Line(string text) => Screen.Split('\n').FirstOrDefault(l => l.Contains(text)) ?? "";

    /// <summary>
    /// Taps offset pixels right of and below a control's top-left corner: the index-th match of the
    /// pattern on the screen, whose groups 1 and 2 are the corner's x and y. Returns the match and
    /// the tap command (to tap there again).
    /// </summary>
    public (Match Control, string Tap) TapInside(string pattern, int offset, int index = 0)
    {
        Match m = Regex.Matches(Screen, pattern, RegexOptions.Multiline)[index];
        string tap = "tap " + (int.Parse(m.Groups[1].Value) + offset) + " " + (int.Parse(m.Groups[2].Value) + offset);
        Do(tap);
        return (m, tap);
    }

    /// <summary>Taps a region's troop counter on the board (the counters are drawn in region order).</summary>
    public void TapRegion(int id) => TapInside(@"^Label \((\d+),(\d+) 32x32\)", 16, id - 1);

    public void Dispose()
    {
        PlayerHost.Reset();
        WorldGame.DataDirectoryOverride = null;
        try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Serves stubs/update-server/surum.json (or a test's own manifest) on a loopback port, and points
/// the stand-in's manifest hosts at it through DUNYAKLASIK_UPDATE_HOST. Files (e.g. a package) are
/// served at their own paths; every other path answers the manifest.
/// </summary>
public static class ManifestServer
{
    static HttpListener s_Listener;
    static string s_Base;
    static int s_Requests;

    /// <summary>The manifest served; null answers 404. Defaults to the shipped current-build manifest.</summary>
    public static string Manifest { get; set; } = DefaultManifest;

    public static string DefaultManifest =>
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-server", "surum.json"));

    public static readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();

    /// <summary>The manifest requests answered so far.</summary>
    public static int Requests => Volatile.Read(ref s_Requests);

    public static string BaseUrl { get { EnsureStarted(); return s_Base; } }

    /// <summary>on: the default manifest is served; off: the manifest hosts reach nothing. Files are cleared.</summary>
    public static void Use(bool on)
    {
        Manifest = DefaultManifest;
        Files.Clear();
        Environment.SetEnvironmentVariable("DUNYAKLASIK_UPDATE_HOST", on ? BaseUrl : null);
    }

    static void EnsureStarted()
    {
        if (s_Listener != null) return;
        for (int port = 18400 + Environment.ProcessId % 500; ; port++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try { listener.Start(); }
            catch (HttpListenerException) { continue; }
            s_Listener = listener;
            s_Base = "http://127.0.0.1:" + port;
            break;
        }
        new Thread(Serve) { IsBackground = true }.Start();
    }

    static void Serve()
    {
        while (true)
        {
            HttpListenerContext context = s_Listener.GetContext();
            if (!Files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] bytes))
            {
                Interlocked.Increment(ref s_Requests);
                string body = Manifest;
                context.Response.StatusCode = body == null ? 404 : 200;
                bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "not found");
            }
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
