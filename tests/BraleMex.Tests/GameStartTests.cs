/*
 * Three tests start the built game as a child process through Install.Run on a fresh folder copy
 * and check exit codes, printed markers and written files; the other three drive the game
 * in-process through GameSession. The in-process tests depend on ManifestServer: with the default
 * manifest the startup update gate clears, and with manifest: false the manifest hosts reach
 * nothing and the gate stays shut.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests;

/// <summary>
/// The game's start: DunyaKlasik.exe under Mono on a copy of
/// the built game folder, and the main menu on the player loop in-process.
/// </summary>
public class GameStartTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test's game copy, profile and proof files sit
    /// under their own folder, which Dispose removes.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "bralemex-start-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Install.Delete(temp);

    // A copy of the game folder, so health.json is written beside that copy's exe.
    string GameCopy()
    {
        string dir = Path.Combine(temp, "game");
        Install.WriteGameFolder(dir, realGame: true);
        return Path.Combine(dir, "DunyaKlasik.exe");
    }

    /// <summary>
    /// Creates the folder if needed and returns its full path; the QA and preview runs pass it
    /// after -profile.
    /// </summary>
    string Profile() => Directory.CreateDirectory(Path.Combine(temp, "profile")).FullName;

    [Fact]
    public void Startup_QaPing_WritesHealthJsonAndExits0()
    {
        string exe = GameCopy();

        // Run closes stdin at once and kills the process after 60 s, so -qaPing must finish
        // without any typed command.
        var run = Install.Run(exe, ["-batchmode", "-qaPing", "-profile", Profile()]);

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("ATLAS_HEALTH_OK 0.11.4 26", run.Stdout);
        string health = File.ReadAllText(Path.Combine(Path.GetDirectoryName(exe), "health.json"));
        Assert.Contains("\"version\":\"0.11.4\",\"buildCode\":26,\"pid\":", health);
        Assert.Contains("\"status\":\"healthy\"", health);
    }

    [Fact]
    public void Startup_QaFlagWithoutProfile_RejectsAndExits1()
    {
        // The same flags without -profile; the marker is looked for on both streams together, so
        // the test does not depend on which one the game writes it to.
        var run = Install.Run(GameCopy(), ["-batchmode", "-qaPing"]);

        Assert.Equal(1, run.ExitCode);
        Assert.Contains("FATAL_QA_PROFILE_REJECTED", run.Stdout + run.Stderr);
    }

    [Fact]
    public void Preview_MenuPreviewWithProof_WritesPngAndExits0()
    {
        string exe = GameCopy();
        string proof = Path.Combine(temp, "proof", "menu.png");

        var run = Install.Run(exe, ["-menuPreview", "-proof", proof, "-profile", Profile()]);

        Assert.Equal(0, run.ExitCode);
        // Only the four-byte PNG signature is compared, so the check holds for any image size or
        // content.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(proof).Take(4).ToArray());

        // A bare file name is written in the working directory, the game's folder.
        run = Install.Run(exe, ["-menuPreview", "-proof", "bare.png", "-profile", Profile()], 30000);

        // Run sets the working directory to the exe's folder, so bare.png is expected beside the
        // copied exe; this second run has a 30 s limit instead of 60 s.
        Assert.Equal(0, run.ExitCode);
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(exe), "bare.png")));
    }

    [Fact]
    public void MainMenu_UpdateGateCleared_ListsEntries_SettingsApplyWritesPreferences()
    {
        using var game = new GameSession();
        // WaitForMenu draws one frame after the gate clears, so the screen read below shows the
        // menu in its cleared state.
        game.WaitForMenu();
        Assert.Equal("", game.World.modal);
        Assert.DoesNotContain("[disabled]", game.Line("\"Ayarlar\""));

        string screen = game.Screen;
        foreach (string entry in new[] { "Oyna", "Maçına devam et", "Nasıl oynanır", "Ayarlar", "Sürümü denetle", "Çıkış" })
            Assert.Contains("\"" + entry + "\"", screen);

        game.Do("click Ayarlar");
        Assert.Equal("settings", game.World.modal);
        game.Do("click Sakin (1.30s)");
        game.Do("click Ayarları Uygula");

        Assert.Equal("", game.World.modal);
        // The pace picked above is expected to be stored as aiPace 2 in world-preferences.json
        // inside the session's data folder.
        Assert.Equal(2, PreferencesFile.Load(Path.Combine(game.DataDir, "world-preferences.json")).aiPace);
    }

    [Fact]
    public void UpdateGate_NoManifestServer_KeepsCheckFailedDialogAndMenuDisabled()
    {
        // With manifest: false the update host variable is cleared, so the stub fails each
        // manifest request with a connection error and the gate cannot clear; Until fails with the
        // screen text if the dialog has not shown within 15 s.
        using var game = new GameSession(manifest: false);

        game.Until(() => game.Screen.Contains("Güncelleme Kontrol Edilemedi"));
        Assert.Equal("startupUpdateDialog", game.World.modal);
        Assert.False(game.World.IsMandatoryUpdateCleared());
        Assert.Contains("[disabled]", game.Line("\"Ayarlar\""));
        Assert.Contains("Tekrar Dene", game.Screen);
    }

    [Fact]
    public void SaveAndPreferences_JsonRoundTrip_ThroughWorldSaveAndPreferencesFile()
    {
        using var game = new GameSession();
        WorldModel model = game.World.Model;
        model.NewTeamMatch3v3(1, 0, new[] { "Ada", "Can", "Zeynep" }, new[] { "Bot Alfa", "Bot Beta", "Bot Gama" });
        string savePath = Path.Combine(temp, "world-match-v3.json");
        string preferencesPath = Path.Combine(temp, "world-preferences.json");
        var preferences = new GamePreferences { aiPace = 2, reducedMotion = true, soundVolume = 0.8f, guideEnabled = false, updateNotificationsEnabled = false };

        // Both files go under the test's temp folder rather than the session's DataDir.
        WorldSave.Write(savePath, model.Map, model.State);
        PreferencesFile.Write(preferencesPath, preferences);
        SaveLoadResult loaded = WorldSave.Load(savePath, model.Map);
        GamePreferences preferencesBack = PreferencesFile.Load(preferencesPath);

        Assert.NotNull(loaded.state);
        Assert.False(loaded.recovered);
        // Comparing the pretty-printed JsonUtility output checks every serialized field at once;
        // the names are then compared sorted, so their order in playerNames is not asserted.
        Assert.Equal(JsonUtility.ToJson(model.State, true), JsonUtility.ToJson(loaded.state, true));
        Assert.Equal(new[] { "Ada", "Bot Alfa", "Can", "Bot Beta", "Zeynep", "Bot Gama" }.OrderBy(n => n), loaded.state.playerNames.OrderBy(n => n));
        Assert.Equal(JsonUtility.ToJson(preferences, true), JsonUtility.ToJson(preferencesBack, true));
        Assert.True(preferencesBack.reducedMotion);
        // Exact float equality holds only if the value comes back unchanged through the JSON text.
        Assert.Equal(0.8f, preferencesBack.soundVolume);
    }
}
