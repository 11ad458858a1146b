using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests;

/// <summary>
/// Updates end to end: the launcher and updater starting the game on a temp
/// install, the in-app update game → updater → new game with its health watchdog, the settings'
/// version check and update download, and update notifications. Programs run under Mono; the
/// manifest and the package come from a loopback server. The user folders (%LOCALAPPDATA% for the
/// download cache, Unity's persistentDataPath for saves and PlayerPrefs) point at a temp dir.
/// </summary>
public class UpdateFlowTests : IDisposable
{
    readonly string home = Path.Combine(Path.GetTempPath(), "bralemex-home-" + Guid.NewGuid().ToString("N"));
    readonly string dataHome, configHome;
    string root;

    public UpdateFlowTests()
    {
        dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        ManifestServer.Use(false);
        if (root != null) Install.Delete(root);
        Install.Delete(home);
    }

    string Root
    {
        get
        {
            if (root != null) return root;
            root = Install.LayOut(realGame: true);
            // The built game folder may hold a health.json of an earlier run there; only a fresh one counts.
            File.Delete(Path.Combine(GameFolder("0.11.4", 26), "health.json"));
            return root;
        }
    }

    string GameFolder(string version, int build) => Install.VersionDir(Root, version, build);

    string RootFile(string name) => File.ReadAllText(Path.Combine(Root, name));

    /// <summary>A zip of the built game folder, its size and SHA-256 (lower-case hex).</summary>
    (string Path, long Size, string Sha256) GamePackage()
    {
        string zip = Path.Combine(home, "DunyaKlasik-0.11.5.zip");
        Directory.CreateDirectory(home);
        if (!File.Exists(zip)) ZipFile.CreateFromDirectory(Install.GameDir, zip);
        return (zip, new FileInfo(zip).Length, Install.Sha256(zip));
    }

    /// <summary>A manifest offering 0.11.5 build 27 for Windows: the package link, size and hash as given.</summary>
    static string NewerManifest(string packageUrl, long size, string sha256) =>
        "{\"urunId\":\"dunyaklasik\",\"surum\":\"0.11.5\",\"buildKodu\":27,\"protokol\":5,\"minUyumluProtokol\":5,\"not\":\"Yerel test paketi.\","
        + "\"windows\":{\"surum\":\"0.11.5\",\"buildCode\":27,\"indirmeUrl\":\"https://game-updates.example/DunyaKlasik-0.11.5.zip\","
        + "\"paketUrl\":\"" + packageUrl + "\",\"paketSha256\":\"" + sha256 + "\",\"paketBoyut\":" + size + "}}";

    /// <summary>Serves the built game's package at /pkg.zip and its newer manifest at /surum-0.11.5.json.</summary>
    void ServeNewerPackage()
    {
        var package = GamePackage();
        ManifestServer.Files["/pkg.zip"] = File.ReadAllBytes(package.Path);
        ManifestServer.Files["/surum-0.11.5.json"] = Encoding.UTF8.GetBytes(NewerManifest(ManifestServer.BaseUrl + "/pkg.zip", package.Size, package.Sha256));
    }

    /// <summary>Starts a program under Mono with the test's own output (not redirected, so nothing waits on the game's pipes).</summary>
    static int RunDetached(string exe, params string[] args)
    {
        using var process = Process.Start(Install.StartInfo(exe, args, redirect: false));
        Assert.True(process.WaitForExit(30000), Path.GetFileName(exe) + " still running");
        return process.ExitCode;
    }

    static string WaitForFile(string path)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < 20000)
        {
            try { if (File.Exists(path) && File.ReadAllText(path).Contains("}")) return File.ReadAllText(path); } catch (IOException) { }
            Thread.Sleep(100);
        }
        return null;
    }

    /// <summary>
    /// Serves the built game's package, whose manifest from the settings' version check gives the
    /// size and hash as given, and starts its download there: the download fails.
    /// </summary>
    GameSession FailedDownloadFromSettings(long size, string sha256)
    {
        var session = new GameSession();
        ManifestServer.Files["/pkg.zip"] = File.ReadAllBytes(GamePackage().Path);
        session.WaitForMenu();
        session.Do("click Ayarlar");
        ManifestServer.Manifest = NewerManifest(ManifestServer.BaseUrl + "/pkg.zip", size, sha256);
        session.Do("click Sürümü Denetle");
        session.Until(() => session.Screen.Contains("İndir ve Kur"));

        session.Do("click Windows Güncellemesini İndir ve Kur");

        session.Until(() => session.Screen.Contains("Güncelleme Başarısız"));
        return session;
    }

    [Fact]
    public void LauncherStart_StartsTheGameCurrentJsonNames_WithItsOtherArguments()
    {
        string health = Path.Combine(GameFolder("0.11.4", 26), "health.json");

        var run = Install.Run(Path.Combine(Root, "DunyaKlasikLauncher.exe"), ["--silent", "-batchmode", "-qaPing", "-testProfile"]);

        Assert.True(run.ExitCode == 0, run.Stderr);
        // -qaPing reached the game: it reports healthy and quits by itself.
        Assert.Contains("ATLAS_HEALTH_OK 0.11.4 26", run.Stdout);
        Assert.Matches("^\\{\"version\":\"0.11.4\",\"buildCode\":26,\"pid\":\\d+,.*\"status\":\"healthy\"\\}$", WaitForFile(health));
    }

    [Fact]
    public void UpdaterStandalone_StartsTheLauncher_WhichStartsTheInstalledGame()
    {
        string health = Path.Combine(GameFolder("0.11.4", 26), "health.json");

        int exitCode = RunDetached(Path.Combine(Root, "DunyaKlasikUpdater.exe"), "--standalone", "--silent");

        Assert.Equal(0, exitCode);
        string report = WaitForFile(health);
        Assert.NotNull(report);
        // The game keeps running as a player would; end it.
        int pid = int.Parse(Regex.Match(report, "\"pid\":(\\d+)").Groups[1].Value);
        using (var game = Process.GetProcessById(pid)) { game.Kill(); game.WaitForExit(5000); }
    }

    [Fact]
    public void Watchdog_PackageInstalledAsTheBuildItReports_IsAcceptedAndStaysCurrent()
    {
        var package = GamePackage();

        var run = Install.Run(Path.Combine(Root, "DunyaKlasikUpdater.exe"),
            ["--silent", "--apply-zip", package.Path, "--sha256", package.Sha256, "--newVersion", "0.11.4", "--newBuild", "26", "--appRoot", Root, "--launch-args", "-batchmode -qaPing -testProfile"]);

        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        Assert.Contains("Yeni surum saglik dogrulamasi basarili", RootFile("updater.log"));
        Assert.Contains("\"exePath\": \"versions/0.11.4-build26/DunyaKlasik.exe\"", RootFile("current.json"));
        Assert.False(File.Exists(Path.Combine(Root, "quarantine.json")));
    }

    [Fact]
    public void QaInAppUpdate_DownloadsAndHandsOverToTheUpdater_WhichRollsBackTheBuildReportingAnotherVersion()
    {
        ServeNewerPackage();

        var run = Install.Run(Path.Combine(GameFolder("0.11.4", 26), "DunyaKlasik.exe"),
            ["-batchmode", "-profile", Path.Combine(home, "profile"), "-qaInAppUpdate", "-qaManifestUrl", ManifestServer.BaseUrl + "/surum-0.11.5.json"]);

        string log = run.Stdout + run.Stderr;
        Assert.True(run.ExitCode == 0, log);
        Assert.True(File.Exists(Path.Combine(home, "data", "DunyaKlasik", "cache", "update-27.zip")), log);
        // The updater installed and started 0.11.5 build 27, whose health report says 0.11.4 / 26:
        // the watchdog quarantined it, switched back to build 26 and relaunched it (-qaPing: healthy).
        string updaterLog = RootFile("updater.log");
        Assert.Contains("Yeni oyun baslatiliyor: " + Path.Combine(GameFolder("0.11.5", 27), "DunyaKlasik.exe"), updaterLog);
        Assert.Contains("Geri donus surumune geciliyor: 0.11.4 (Derleme 26)", updaterLog);
        Assert.Contains("\"0.11.5-build27\"", RootFile("quarantine.json"));
        Assert.Contains("\"exePath\": \"versions/0.11.4-build26/DunyaKlasik.exe\"", RootFile("current.json"));
        Assert.Equal(2, Regex.Matches(log, "ATLAS_HEALTH_OK 0.11.4 26").Count);
    }

    [Fact]
    public void QaInAppUpdateNegativeHelper_NoUpdaterBesideTheGame_StaysAliveAndWritesItsProof()
    {
        ServeNewerPackage();
        string game = Path.Combine(home, "game");
        Install.WriteGameFolder(game, realGame: true);
        File.Delete(Path.Combine(game, "qa_helper_missing_proof.json"));

        var run = Install.Run(Path.Combine(game, "DunyaKlasik.exe"),
            ["-batchmode", "-profile", Path.Combine(home, "profile"), "-qaInAppUpdate", "-qaNegativeHelper", "-qaManifestUrl", ManifestServer.BaseUrl + "/surum-0.11.5.json"]);

        Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
        Assert.Contains("\"status\":\"helper_missing_handled\",\"stayedAlive\":true,\"errorMessage\":\"Güncelleyici yürütülebilir dosyası (DunyaKlasikUpdater.exe) bulunamadı.",
            File.ReadAllText(Path.Combine(game, "qa_helper_missing_proof.json")));
    }

    [Fact]
    public void ManualVersionCheck_FromSettings_ShowsUpToDateFailedAndUpdateAvailable()
    {
        using var session = new GameSession();
        session.WaitForMenu();
        session.Do("click Ayarlar");

        session.Do("click Sürümü Denetle");
        session.Until(() => session.Screen.Contains("Oyununuz En Güncel Sürümde!"));
        session.Do("click Tamam");

        ManifestServer.Manifest = null;
        session.Do("click Sürümü denetle");
        session.Until(() => session.Screen.Contains("Güncelleme Kontrol Edilemedi"));
        Assert.Contains("Sunucuya bağlanılamadı (HTTP/1.1 404", session.Screen);

        ManifestServer.Manifest = NewerManifest("http://127.0.0.1:1/pkg.zip", 1, "00");
        session.Do("click Tekrar Dene");
        session.Until(() => session.Screen.Contains("Yeni Sürüm: v0.11.5 (Derleme 27)"));
        Assert.Contains("\"Windows Güncellemesini İndir ve Kur\"", session.Screen);
    }

    [Fact]
    public void InAppUpdate_FromSettings_PackageWithWrongHash_IsRefusedWithTheGamesMessage()
    {
        var package = GamePackage();

        using var session = FailedDownloadFromSettings(package.Size, new string('a', 64));

        Assert.Contains("Paket hash eşleşmedi!\\nHesaplanan: " + package.Sha256.Substring(0, 8).ToUpperInvariant() + "...\\nBeklenen: aaaaaaaa...", session.Screen);
        Assert.False(File.Exists(Path.Combine(home, "data", "DunyaKlasik", "cache", "update-27.zip")));
        Assert.False(PlayerHost.QuitRequested);
    }

    [Fact]
    public void InAppUpdate_FromSettings_PackageOfAnotherSize_IsRefusedWithTheGamesMessage()
    {
        var package = GamePackage();

        using var session = FailedDownloadFromSettings(package.Size + 1, package.Sha256);

        Assert.Contains("Paket boyut uyuşmazlığı: İndirilen " + package.Size + " bayt, beklenen " + (package.Size + 1) + " bayt.", session.Screen);
    }

    [Fact]
    public void UpdateNotifications_FirstStartPrompt_NotNowIsRemembered_AndTheToggleShowsTheDeniedHelp()
    {
        // The permission prompt is the Android one; the service's own switch turns it on.
        UpdateNotificationService.s_SimulateAndroidPrompt = true;
        try
        {
            using var session = new GameSession();
            session.Until(() => session.Screen.Contains("Bildirimleri Aç"));
            session.Do("click Şimdi Değil");
            Assert.Equal(1, PlayerPrefs.GetInt(UpdateNotificationService.PrefKeyPrompted, 0));

            session.Restart();
            session.WaitForMenu();
            session.Frames(10);
            Assert.DoesNotContain("Bildirimleri Aç", session.Screen);

            // Settings: notifications off, then on again while the permission stays denied.
            session.Do("click Ayarlar");
            session.Do("tap 1074 487");
            Assert.Contains("Button (992,467 164x40) \"Kapalı\"", session.Screen);
            session.Do("tap 1074 487");
            Assert.Contains("Bildirim İzni Gerekli", session.Screen);
        }
        finally
        {
            UpdateNotificationService.s_SimulateAndroidPrompt = false;
        }
    }

    [Fact]
    public void UpdateNotifications_ValidMessageStartsASilentCheck_InvalidOnesAreIgnored()
    {
        using var session = new GameSession();
        session.WaitForMenu();
        var service = UpdateNotificationService.Instance;
        int Checks() { session.Frames(20); return ManifestServer.Requests; }

        int before = Checks();
        service.SimulateMessageForTest("Yeni sürüm", "0.11.5", "r27", 27, "baskaoyun");
        service.SimulateMessageForTest("Yeni sürüm", "0.11.4", "r26", 26, "dunyaklasik");
        Assert.Equal(before, Checks());

        service.SimulateMessageForTest("Yeni sürüm", "0.11.5", "r27", 27, "dunyaklasik");
        session.Until(() => ManifestServer.Requests == before + 1);

        service.SimulateMessageForTest("Yeni sürüm", "0.11.5", "r27", 27, "dunyaklasik");
        Assert.Equal(before + 1, Checks());
    }
}
