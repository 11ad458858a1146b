/*
 * Drives the updater executable on a fresh install laid out by Install.LayOut for each test. The
 * updater gets an archive through --apply-zip or a ready folder through --apply, with --no-launch
 * so no game is started. Each test checks the exit code and what is left on disk: the version
 * folder, its staging folder and current.json. A failed install must leave current.json byte for
 * byte as before.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace BraleMex.Tests;

/// <summary>The updater's installs, run under Mono with --silent and --no-launch on a temp install.</summary>
public class UpdaterTests : IDisposable
{
    /// <summary>
    /// Each test instance lays out its own install, so tests neither share nor clean up each
    /// other's state.
    /// </summary>
    readonly string root = Install.LayOut();

    public void Dispose() => Install.Delete(root);

    string Current => Path.Combine(root, "current.json");

    /// <summary>An update archive holding a placeholder game folder plus the given extra entries.</summary>
    string Zip(params string[] extraEntries)
    {
        // ZipArchiveMode.Create requires the file not to exist yet, so each test can build only
        // one archive in its fresh root.
        string zip = Path.Combine(root, "update.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Each file's content names its version and entry, so the test can tell an installed
            // file came from this archive.
            foreach (string name in new[] { "DunyaKlasik.exe", "UnityPlayer.dll", "DunyaKlasik_Data/Resources/a.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("0.11.5 " + name);
            foreach (string name in extraEntries)
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("extra");
        }
        return zip;
    }

    (int ExitCode, string Stdout, string Stderr) ApplyZip(string zip, string sha256) =>
        Install.Run(Install.UpdaterExe, ["--silent", "--apply-zip", zip, "--sha256", sha256, "--newVersion", "0.11.5", "--newBuild", "27", "--appRoot", root, "--no-launch"]);

    [Fact]
    public void InstallArchive_MatchingSha256_InstallsVersionAndRewritesCurrentJson()
    {
        string zip = Zip();
        string before = File.ReadAllText(Current);

        // The archive's real SHA-256 is passed, so the check must pass.
        var run = ApplyZip(zip, Install.Sha256(zip));

        Assert.True(run.ExitCode == 0, run.Stderr);
        string installed = Install.VersionDir(root, "0.11.5", 27);
        Assert.Equal("0.11.5 DunyaKlasik_Data/Resources/a.txt", File.ReadAllText(Path.Combine(installed, "DunyaKlasik_Data", "Resources", "a.txt")));
        // The archive is expected to be unpacked into a staging folder next to the target; that
        // folder must be gone after success.
        Assert.False(Directory.Exists(installed + ".staging"));
        // The previous current.json is kept as current.json.bak before it is rewritten.
        Assert.Equal(before, File.ReadAllText(Current + ".bak"));
        string json = File.ReadAllText(Current);
        Assert.Matches("^\\{\\s*\"version\": \"0.11.5\",\\s*\"buildCode\": 27,\\s*\"exePath\": \"versions/0.11.5-build27/DunyaKlasik.exe\"", json);
        // The install laid out beforehand, 0.11.4 build 26, becomes lastKnownGood, the build the
        // updater can fall back to.
        Assert.Matches("\"lastKnownGood\": \\{\\s*\"version\": \"0.11.4\",\\s*\"buildCode\": 26,\\s*\"exePath\": \"versions/0.11.4-build26/DunyaKlasik.exe\"\\s*\\}", json);
        // The launcher now finds the new build.
        var launcher = Install.ResolveOnly(root);
        // The launcher's resolve-only run prints the executable path it would start.
        Assert.Equal(Path.Combine(installed, "DunyaKlasik.exe"), launcher.Stdout.Trim());
    }

    [Fact]
    public void InstallArchive_WrongSha256_Exits5AndKeepsCurrentJson()
    {
        string zip = Zip();
        string before = File.ReadAllText(Current);

        // Sixty-four zeros have the length of a SHA-256 hex string but do not match the archive.
        var run = ApplyZip(zip, new string('0', 64));

        Assert.Equal(5, run.ExitCode);
        Assert.Equal(before, File.ReadAllText(Current));
        Assert.False(Directory.Exists(Install.VersionDir(root, "0.11.5", 27)));
    }

    [Fact]
    public void InstallArchive_EntryEscapingFolder_Exits4AndLeavesNoVersionFolder()
    {
        // The hash is correct, so only the entry path that leaves the target folder can cause the
        // refusal.
        string zip = Zip("../../escaped.txt");

        var run = ApplyZip(zip, Install.Sha256(zip));

        Assert.Equal(4, run.ExitCode);
        string installed = Install.VersionDir(root, "0.11.5", 27);
        Assert.False(Directory.Exists(installed));
        Assert.False(Directory.Exists(installed + ".staging"));
        // The entry must not have been written to the install root, two levels above the version
        // folder.
        Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
    }

    [Fact]
    public void ActivateFolder_FolderLackingExe_Exits6AndKeepsCurrentJson()
    {
        string folder = Install.VersionDir(root, "0.11.5", 27);
        Install.WriteGameFolder(folder);
        // The folder holds everything except the executable the updater must find before it
        // activates the folder.
        File.Delete(Path.Combine(folder, "DunyaKlasik.exe"));
        string before = File.ReadAllText(Current);

        // The ready folder is activated in place with --apply, with no archive or hash involved.
        var run = Install.Run(Install.UpdaterExe, ["--silent", "--apply", folder, "--newVersion", "0.11.5", "--newBuild", "27", "--appRoot", root, "--no-launch"]);

        Assert.Equal(6, run.ExitCode);
        Assert.Equal(before, File.ReadAllText(Current));
    }
}
