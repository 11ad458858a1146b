/*
 * Each test lays out a throwaway install, changes its pointer files, version folders or pending
 * updater, runs the launcher in resolve-only mode, and checks the exit code, the printed
 * executable path and the files left behind.
 */
using System;
using System.IO;
using Xunit;

namespace BraleMex.Tests;

/// <summary>The launcher, run under Mono with --silent on a temp install.</summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own install here, and
    /// Dispose deletes it afterwards.
    /// </summary>
    readonly string root = Install.LayOut();

    public void Dispose() => Install.Delete(root);

    /// <summary>
    /// Builds the expected output from a version string and build number, so it follows Install's
    /// folder layout rather than a fixed path.
    /// </summary>
    string ExeOf(string version, int build) => Path.Combine(Install.VersionDir(root, version, build), "DunyaKlasik.exe");

    [Fact]
    public void FindGame_ResolveOnly_PrintsCurrentJsonExePath()
    {
        var run = Install.ResolveOnly(root);

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(ExeOf("0.11.4", 26), run.Stdout.Trim());
    }

    [Fact]
    public void FindGame_BrokenCurrentJson_FallsBackToBakAndRestoresCurrentJson()
    {
        string current = Path.Combine(root, "current.json");
        File.Copy(current, current + ".bak");
        // This is truncated JSON, so current.json can't be parsed and the launcher has to fall
        // back to the copy in current.json.bak.
        File.WriteAllText(current, "{ \"version\": ");

        var run = Install.ResolveOnly(root);

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(ExeOf("0.11.4", 26), run.Stdout.Trim());
        // The broken pointer must have been overwritten with the backup's content, not just
        // bypassed.
        Assert.Equal(File.ReadAllText(current + ".bak"), File.ReadAllText(current));
    }

    [Fact]
    public void FindGame_NoPointers_TakesNewestValidVersionFolder()
    {
        File.Delete(Path.Combine(root, "current.json"));
        Install.WriteGameFolder(Install.VersionDir(root, "0.11.6", 30));
        // None of these newer folders may be chosen: 40 is quarantined below under both spellings,
        // 35 loses UnityPlayer.dll, 34 loses DunyaKlasik_Data, and 36 to 39 carry a suffix after
        // the build number. That leaves 0.11.6 build 30 as the expected pick.
        foreach (string skipped in new[] { "0.11.9-build40", "0.11.9-build39.staging", "0.11.9-build38.old", "0.11.9-build37.bak", "0.11.9-build36.tmp", "0.11.8-build35", "0.11.8-build34" })
            Install.WriteGameFolder(Path.Combine(root, "versions", skipped));
        File.WriteAllText(Path.Combine(root, "quarantine.json"), "{\n  \"quarantined\": [\n    \"versions/0.11.9-build40\",\n    \"0.11.9-build40\"\n  ]\n}\n");
        File.Delete(Path.Combine(root, "versions", "0.11.8-build35", "UnityPlayer.dll"));
        Directory.Delete(Path.Combine(root, "versions", "0.11.8-build34", "DunyaKlasik_Data"));

        var run = Install.ResolveOnly(root);

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(ExeOf("0.11.6", 30), run.Stdout.Trim());
    }

    [Fact]
    public void FindGame_ResolveOnly_NothingValid_PrintsTargetNotFoundAndExits1()
    {
        // The pointer names a folder that doesn't exist, and 0.11.4 build 26 loses
        // UnityPlayer.dll, so no candidate is left.
        File.WriteAllText(Path.Combine(root, "current.json"), "{ \"exePath\": \"versions/missing/DunyaKlasik.exe\" }");
        File.Delete(Path.Combine(Install.VersionDir(root, "0.11.4", 26), "UnityPlayer.dll"));

        var run = Install.ResolveOnly(root);

        Assert.Equal(1, run.ExitCode);
        Assert.Equal("", run.Stdout.Trim());
        Assert.Contains("TARGET_NOT_FOUND", run.Stderr);
    }

    [Fact]
    public void HelperSelfUpdate_PendingUpdaterNew_IsSwappedInAtStart()
    {
        string updater = Path.Combine(root, "DunyaKlasikUpdater.exe");
        File.WriteAllText(updater + ".new", "new updater");

        var run = Install.ResolveOnly(root);

        Assert.Equal(0, run.ExitCode);
        Assert.Equal("new updater", File.ReadAllText(updater));
        Assert.False(File.Exists(updater + ".new"));
        Assert.False(File.Exists(updater + ".old"));
    }
}
