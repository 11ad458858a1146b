/*
 * Runs the game's QA scenarios in batch mode against a fresh temporary profile, then checks the
 * exit code and the first log line that carries each scenario's tag. When a scenario resumes a
 * saved match, the test first writes that save from a WorldModel and derives the expected numbers
 * from the same model state. Runs inside one test share the profile, so a later run sees what an
 * earlier one saved.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BraleMex.Tests;

/// <summary>
/// The game's own QA scenarios for local play, run as DunyaKlasik.exe runs them under
/// Mono: -batchmode, the scenario flag and a temp -profile, with the loopback manifest server up.
/// </summary>
public class LocalQaTests : IDisposable
{
    /// <summary>
    /// A Guid in "N" form (32 hex digits) keeps concurrent or leftover profiles apart.
    /// </summary>
    readonly string profile = Path.Combine(Path.GetTempPath(), "bralemex-qa-" + Guid.NewGuid().ToString("N"));

    public LocalQaTests() => Directory.CreateDirectory(profile);

    public void Dispose()
    {
        // The manifest server is switched off here, so the next test starts without it whatever
        // this one chose.
        ManifestServer.Use(false);
        Install.Delete(profile);
    }

    (int ExitCode, string Log) RunScenario(string flag, bool manifest = true)
    {
        ManifestServer.Use(manifest);
        var run = Install.Run(Path.Combine(Install.GameDir, "DunyaKlasik.exe"), ["-batchmode", flag, "-profile", profile]);
        // Stdout and stderr are joined so a tag is found whichever stream carried it.
        return (run.ExitCode, run.Stdout + run.Stderr);
    }

    /// <summary>
    /// Finds the first line that begins with the tag and a space (Multiline makes ^ and $ match per
    /// line) and trims a trailing \r. It returns "" when no such line exists, so a missing line
    /// fails the Assert.Equal showing the whole expected text.
    /// </summary>
    static string Line(string log, string tag) => Regex.Match(log, "^" + tag + " .*$", RegexOptions.Multiline).Value.TrimEnd();

    void WriteSave(WorldMap map, MatchState state) => WorldSave.Write(Path.Combine(profile, "world-match-v3.json"), map, state);

    [Fact]
    public void QaNormalMove_PlacesTwoOnRegion27OfTheSavedMatch_AndQaNormalResume_FindsThatMoveAfterARestart()
    {
        // A saved hot-seat match on its first turn in which the player to move holds region 27.
        WorldMap map = MapDataTests.LoadAsAwake();
        var model = new WorldModel(map, n => 0);
        model.NewMatch(false, true);
        // The first match only serves to read who owns region 27; that owner is then passed into
        // this second call.
        model.NewMatch(false, true, 0, model.State.owners[27]);
        WriteSave(map, model.State);
        // The scenario is expected to place two troops on 27, so the reserve drops by 2 and 27
        // shows 4.
        string placed = "turn=1 player=" + model.State.player + " reserve=" + (model.State.reserve - 2) + " troops27=4 p1=Elif p2=Kerem";

        // The resume run must come second: it reads what the move run saved in the shared profile.
        var move = RunScenario("-qaNormalMove");
        var resume = RunScenario("-qaNormalResume");

        Assert.True(move.ExitCode == 0, move.Log);
        Assert.Equal("WORLD_QA_NORMAL_MOVE_SUCCESS " + placed, Line(move.Log, "WORLD_QA_NORMAL_MOVE_SUCCESS"));
        Assert.True(resume.ExitCode == 0, resume.Log);
        Assert.Equal("WORLD_QA_RESUME_VERIFIED " + placed + " redCards=0 blueCards=0", Line(resume.Log, "WORLD_QA_RESUME_VERIFIED"));
    }

    [Fact]
    public void QaAdvance_ResumesTheSavedCaptureAdvance_AndMovesTwoTroopsIntoTheCapturedRegion()
    {
        // A saved match right after 27 took 22: the capture advance is still open.
        WorldMap map = MapDataTests.LoadAsAwake();
        var dice = new System.Random(11);
        var model = new WorldModel(map, n => dice.Next(n));
        model.NewMatch(false, true);
        model.State.owners[27] = 0; model.State.troops[27] = 10;
        model.State.owners[22] = 1; model.State.troops[22] = 1;
        model.State.reserve = 0;
        // With the reserve at 0 the match moves on, so the loop below can attack 27 → 22 with the
        // seeded dice until player 0 owns 22.
        model.NextPhase();
        while (model.State.owners[22] != 0) model.Attack(27, 22);
        int source = model.State.troops[27], target = model.State.troops[22];
        WriteSave(map, model.State);

        var run = RunScenario("-qaAdvance");

        Assert.True(run.ExitCode == 0, run.Log);
        Assert.Equal("WORLD_QA_ADVANCE_RESUMED modal=advance source=27 target=22 troopsSrc=" + source + " troopsTgt=" + target, Line(run.Log, "WORLD_QA_ADVANCE_RESUMED"));
        // Two troops move over: for example, 8 and 2 after the capture would be expected here as
        // troopsSrc=6 and troopsTgt=4.
        Assert.Equal("WORLD_QA_ADVANCE_SUCCESS source=0 target=0 troopsSrc=" + (source - 2) + " troopsTgt=" + (target + 2) + " ownerTgt=0 currentTarget=-1", Line(run.Log, "WORLD_QA_ADVANCE_SUCCESS"));
    }

    [Fact]
    public void QaFullMatch_ComputerPlaysBothSides_UntilOneSideHoldsTheWorld()
    {
        var run = RunScenario("-qaFullMatch");

        Assert.True(run.ExitCode == 0, run.Log);
        Assert.Matches(@"^WORLD_QA_FULL_MATCH_DONE winner=[01] turns=\d+ battles=\d+ captures=\d+ trades=\d+ modal=victory$", Line(run.Log, "WORLD_QA_FULL_MATCH_DONE"));
        Assert.Equal("WORLD_QA_FULL_MATCH_RESET_OK screenState=MainMenu modal=", Line(run.Log, "WORLD_QA_FULL_MATCH_RESET_OK"));
    }

    /// <summary>
    /// Without the manifest server the update gate doesn't clear the build: the natural victory is
    /// still reached, but step 9 fails and the game exits with 25.
    /// </summary>
    [Theory]
    [InlineData(true, 0, "WORLD_QA_INTEGRATION_NEW_MATCH_RESTARTED turn=1 winner=-1 phase=Draft")]
    [InlineData(false, 25, "FATAL_INTEGRATION_STEP_FAIL: Step 9 OpenNewMatch failed!")]
    public void QaUiWorkflow_ScriptedMatchFromSetupToVictoryAndRestart_PassesOnlyWhenTheUpdateGateFindsThisBuildCurrent(bool manifest, int exitCode, string lastLine)
    {
        var run = RunScenario("-qaUiWorkflow", manifest);

        Assert.True(run.ExitCode == exitCode, run.Log);
        Assert.Contains("WORLD_QA_INTEGRATION_NATURAL_VICTORY_OK winner=0 phase=Finished", run.Log);
        Assert.Contains(lastLine, run.Log);
    }

    [Fact]
    public void Qa3v3Workflow_SixSeatTeamMatch_FriendlyFireBotTurnEliminationTeamVictoryAndSave()
    {
        var run = RunScenario("-qa3v3Workflow");

        Assert.True(run.ExitCode == 0, run.Log);
        Assert.Contains("WORLD_QA_3V3_STEP10_SAVE_AND_BACKWARD_COMPAT_OK", run.Log);
        Assert.Contains("WORLD_QA_3V3_WORKFLOW_ALL_ASSERTIONS_PASSED", run.Log);
    }
}
