using System;
using System.IO;
using System.Net;
using System.Threading;
using UnityEngine;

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

    public void Start()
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

    public void Frames(int count) { for (int i = 0; i < count; i++) PlayerHost.RunFrame(); }

    public void Dispose()
    {
        PlayerHost.Reset();
        WorldGame.DataDirectoryOverride = null;
        try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Serves stubs/update-server/surum.json (or a test's own manifest) on a loopback port, and points
/// the stand-in's manifest hosts at it through DUNYAKLASIK_UPDATE_HOST.
/// </summary>
public static class ManifestServer
{
    static HttpListener s_Listener;
    static string s_Base;

    /// <summary>The manifest served; null answers 404. Defaults to the shipped current-build manifest.</summary>
    public static string Manifest { get; set; } = DefaultManifest;

    public static string DefaultManifest =>
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-server", "surum.json"));

    public static string BaseUrl { get { EnsureStarted(); return s_Base; } }

    /// <summary>on: the default manifest is served; off: the manifest hosts reach nothing.</summary>
    public static void Use(bool on)
    {
        Manifest = DefaultManifest;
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
            string body = Manifest;
            context.Response.StatusCode = body == null ? 404 : 200;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "not found");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
