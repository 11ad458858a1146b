using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace BraleMex.Tests;

/// <summary>
/// Runs the built net48 programs under Mono and lays out install folders (the README's install
/// layout) in temp dirs. The build copies the updater and launcher into mono/ and the player's
/// output folder (a game folder) into game/ beside the tests.
/// </summary>
public static class Install
{
    public static readonly string UpdaterExe = Path.Combine(AppContext.BaseDirectory, "mono", "DunyaKlasikUpdater.exe");
    public static readonly string LauncherExe = Path.Combine(AppContext.BaseDirectory, "mono", "DunyaKlasikLauncher.exe");
    public static readonly string GameDir = Path.Combine(AppContext.BaseDirectory, "game");

    /// <summary>Starts exe under Mono in its own folder, its standard streams redirected unless redirect is false.</summary>
    public static ProcessStartInfo StartInfo(string exe, IEnumerable<string> args, bool redirect = true)
    {
        var psi = new ProcessStartInfo("mono")
        {
            RedirectStandardInput = redirect,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe),
        };
        psi.ArgumentList.Add(exe);
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        return psi;
    }

    /// <summary>Runs exe under Mono, its stdin the typed commands (if any) and then closed, killing it after the timeout.</summary>
    public static (int ExitCode, string Stdout, string Stderr) Run(string exe, IEnumerable<string> args, int timeoutMs = 60000, IEnumerable<string> commands = null)
    {
        using var process = Process.Start(StartInfo(exe, args));
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        foreach (string command in commands ?? []) process.StandardInput.WriteLine(command);
        process.StandardInput.Close();
        if (!process.WaitForExit(timeoutMs))
        {
            process.Kill(true);
            throw new TimeoutException(Path.GetFileName(exe) + " still running after " + timeoutMs + " ms");
        }
        process.WaitForExit();
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>The launcher run with --resolve-only on the install at root: it prints the game it would start.</summary>
    public static (int ExitCode, string Stdout, string Stderr) ResolveOnly(string root) =>
        Run(LauncherExe, ["--silent", "--resolve-only", "--appRoot", root]);

    /// <summary>A file's SHA-256 (lower-case hex).</summary>
    public static string Sha256(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

    /// <summary>
    /// A temp install: the launcher and updater at the root, current.json naming
    /// versions/0.11.4-build26/DunyaKlasik.exe, and that game folder (see WriteGameFolder).
    /// </summary>
    public static string LayOut(bool realGame = false)
    {
        const string version = "0.11.4";
        const int build = 26;
        string root = Path.Combine(Path.GetTempPath(), "bralemex-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.Copy(LauncherExe, Path.Combine(root, "DunyaKlasikLauncher.exe"));
        File.Copy(UpdaterExe, Path.Combine(root, "DunyaKlasikUpdater.exe"));
        WriteGameFolder(VersionDir(root, version, build), realGame);
        File.WriteAllText(Path.Combine(root, "current.json"), CurrentJson(version, build));
        return root;
    }

    public static string VersionDir(string root, string version, int build) =>
        Path.Combine(root, "versions", version + "-build" + build);

    public static string CurrentJson(string version, int build) =>
        "{\n  \"version\": \"" + version + "\",\n  \"buildCode\": " + build + ",\n  \"exePath\": \"versions/" + version + "-build" + build + "/DunyaKlasik.exe\"\n}\n";

    /// <summary>
    /// A game folder: a copy of the built player's folder, or placeholders (DunyaKlasik.exe,
    /// UnityPlayer.dll, an empty DunyaKlasik_Data/) that pass the launcher's and updater's checks.
    /// </summary>
    public static void WriteGameFolder(string dir, bool realGame = false)
    {
        Directory.CreateDirectory(Path.Combine(dir, "DunyaKlasik_Data"));
        if (!realGame)
        {
            File.WriteAllText(Path.Combine(dir, "DunyaKlasik.exe"), "placeholder");
            File.WriteAllText(Path.Combine(dir, "UnityPlayer.dll"), "placeholder");
            return;
        }
        foreach (string file in Directory.GetFiles(GameDir, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(dir, Path.GetRelativePath(GameDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    public static void Delete(string root)
    {
        try { Directory.Delete(root, true); } catch (IOException) { }
    }
}
