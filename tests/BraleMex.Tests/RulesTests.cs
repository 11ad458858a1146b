/*
 * Exercises the match rules directly on a WorldModel, with no game scene running. Each test builds
 * its own match through Match, which hands every region to the computer with one troop. The test
 * then reassigns owners, troops, reserve and phase through the live MatchState before calling the
 * model, so the setup bypasses the rules. The test instance's Draw replaces the random source and
 * replays queued dice faces. The save test writes real files under a per-test temp folder, which
 * Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BraleMex.Tests;

/// <summary>
/// The match rules where a fault could hide: reinforcements and continent
/// bonuses, card trades, the attack/advance/fortify refusals, victory and save recovery, through
/// WorldModel and WorldSave as the game calls them.
/// </summary>
public class RulesTests : IDisposable
{
    /// <summary>
    /// Static, so the map is loaded once and shared by every test; tests change only the per-match
    /// MatchState, never the map.
    /// </summary>
    static readonly WorldMap Map = MapDataTests.LoadAsAwake();
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder name.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "bralemex-rules-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Install.Delete(temp);

    // The dice faces (1-6) the next rolls show, then 1s; every other draw is 0.
    readonly Queue<int> dice = new Queue<int>();

    /// <summary>
    /// Only draws with n == 6 consume the queue, and each face is shifted to a zero-based result.
    /// Enqueuing 6 makes the next Draw(6) return 5. An empty queue returns 0, the face 1.
    /// </summary>
    int Draw(int n) => n == 6 && dice.Count > 0 ? dice.Dequeue() - 1 : 0;

    // A match against the computer in which the computer holds every region with 1 troop.
    WorldModel Match(params int[] faces)
    {
        var model = new WorldModel(Map, Draw);
        model.NewMatch(true, true, 0, 0);
        foreach (Region r in Map.regions) { model.State.owners[r.id] = 1; model.State.troops[r.id] = 1; }
        // The faces are queued after NewMatch, so any draws NewMatch makes return 0 and leave the
        // test's faces for the attack.
        foreach (int face in faces) dice.Enqueue(face);
        return model;
    }

    /// <summary>
    /// Assert.Throws needs exactly InvalidOperationException, not a subclass; the message is
    /// returned so the test can compare the refusal text.
    /// </summary>
    static string Refusal(Action action) => Assert.Throws<InvalidOperationException>(action).Message;

    [Fact]
    public void Reinforcements_RegionShareRoundsDownWithMinimumThree_PlusWholeContinentBonuses()
    {
        WorldModel model = Match();
        foreach (int id in new[] { 1, 2, 3, 4 }) model.State.owners[id] = 0;
        // Four regions give 4 / 3 = 1, which the minimum of three raises to 3.
        Assert.Equal(3, model.Reinforcements(0));

        // Oceania (39-42, +2) and South America (10-13, +2), and one region of Africa: 9 regions.
        foreach (int id in new[] { 39, 40, 41, 42, 10, 11, 12, 13, 21 }) model.State.owners[id] = 0;
        // Player 0 now holds 4 + 9 = 13 regions: 13 / 3 = 4, plus 2 + 2 for the two whole
        // continents.
        Assert.Equal(13 / 3 + 4, model.Reinforcements(0));
        // The computer keeps the other 29 regions, so 29 / 3 = 9 plus 5 + 7 for the continents it
        // still holds whole.
        Assert.Equal(29 / 3 + 5 + 7, model.Reinforcements(1));

        model.State.phase = Phase.Fortify;
        // EndTurn is called from the fortify phase; the next player's reserve is then expected to
        // be their reinforcements, 9 + 12 = 21.
        model.EndTurn();
        Assert.Equal(1, model.State.player);
        Assert.Equal(29 / 3 + 12, model.State.reserve);
    }

    [Fact]
    public void CardTrades_BonusRuns4To15ThenFiveMore_OnlyValidSetsInTheDraft()
    {
        WorldModel model = Match();
        model.State.owners[1] = 0;
        // The returned list is changed in place below, so cards added to it are cards the model
        // sees in the hand.
        List<int> hand = model.Hand(0);
        var bonuses = new List<int>();
        for (int i = 0; i < 8; i++)
        {
            hand.AddRange(i % 2 == 0 ? new[] { 0, 1, 2 } : new[] { 1, 1, 1 });
            // The three cards are added and then traded at hand positions 0-2 in each round, so
            // the hand is expected to be empty again before the next round; sets alternate between
            // one of each type and three of type 1.
            bonuses.Add(model.TradeCards(new[] { 0, 1, 2 }));
        }
        Assert.Equal(new[] { 4, 6, 8, 10, 12, 15, 20, 25 }, bonuses);

        hand.AddRange(new[] { 0, 0, 1, 2, 2 });
        Assert.True(model.MustTrade);
        // Positions 0, 1 and 3 hold types 0, 0 and 2, which are neither three of a kind nor one of
        // each.
        Assert.Equal("Üç aynı türden veya her türden bir kart seç.", Refusal(() => model.TradeCards(new[] { 0, 1, 3 })));
        Assert.Equal("Önce 5 kartından geçerli bir üçlü takas et.", Refusal(() => model.NextPhase()));
        model.State.phase = Phase.Attack;
        Assert.Equal("Bu işlem için uygun aşamada değilsin.", Refusal(() => model.TradeCards(new[] { 0, 2, 3 })));
    }

    [Fact]
    public void AttackAdvanceAndFortify_RefuseWhatTheRulesForbid()
    {
        WorldModel model = Match(6, 6, 6, 1);
        MatchState s = model.State;
        foreach (int id in new[] { 2, 4, 38 }) { s.owners[id] = 0; s.troops[id] = 5; }
        s.troops[38] = 1;
        s.reserve = 0;
        // The reserve is 0, so NextPhase can leave the draft; before it runs, attacks are refused
        // by phase.
        Assert.Equal("Saldırı aşamasına geç.", model.AttackError(2, 1));
        model.NextPhase();
        Assert.Equal("Kendi bölgeni kaynak seç.", model.AttackError(1, 2));
        Assert.Equal("Rakibin bölgesini hedef seç.", model.AttackError(2, 4));
        Assert.Equal("Yalnız bağlantılı bölgeye saldırabilirsin.", model.AttackError(2, 37));
        // Region 38 was set to one troop.
        Assert.Equal("Kaynakta en az iki asker olmalı.", model.AttackError(38, 37));

        // A defender with one troop loses the region once the queued faces beat it.
        Battle battle = model.Attack(2, 1);
        Assert.True(battle.captured);
        Assert.Equal(0, s.owners[1]);
        Assert.Equal(1, model.AdvanceMaximum);
        Assert.Equal("Kaynakta en az bir asker bırak.", Refusal(() => model.FinishCaptureAdvance(2)));
        model.FinishCaptureAdvance(1);
        // The advance was already completed, so a second one is refused.
        Assert.Equal("Ek asker aktarımı yalnız son fetihte yapılabilir.", Refusal(() => model.FinishCaptureAdvance(0)));

        Assert.Equal("Takviye aşamasına geç.", model.FortifyError(1, 2));
        model.NextPhase();
        Assert.Equal("Kendi bağlı bölgelerin arasında aktarım yap.", model.FortifyError(1, 38));
        Assert.Equal("Hedef bölge sana veya müttefikine ait olmalı.", model.FortifyError(1, 5));
        Assert.Equal("Kaynakta en az iki asker olmalı.", model.FortifyError(2, 4));
        // Moving every troop would leave the source empty.
        Assert.Equal("Geçerli bir asker miktarı seç.", Refusal(() => model.Fortify(1, 4, s.troops[1])));
        model.Fortify(1, 4, 2);
        Assert.Equal("Bu tur aktarım hakkını kullandın.", model.FortifyError(4, 2));
    }

    [Fact]
    public void Victory_LastRegionTaken_EndsTheMatchForThePlayerOrTheTeam()
    {
        WorldModel model = Match(6, 1);
        foreach (Region r in Map.regions) model.State.owners[r.id] = 0;
        model.State.owners[1] = 1; model.State.troops[2] = 3; model.State.reserve = 0;
        model.NextPhase();
        model.Attack(2, 1);
        // In a solo match, winner is the player index.
        Assert.Equal(0, model.State.winner);
        Assert.Equal(Phase.Finished, model.State.phase);
        Assert.Equal("Maç sona erdi.", model.AttackError(2, 1));

        var team = new WorldModel(Map, Draw);
        team.NewTeamMatch(MatchConfig.Create2v2(0, 0, "Elif"));
        dice.Enqueue(6);
        MatchState t = team.State;
        // me is the player whose turn it is; ally is the other seat of the same team, and enemy is
        // any seat of the other team.
        int me = t.player, ally = Enumerable.Range(0, 4).First(p => p != me && t.playerTeams[p] == t.playerTeams[me]);
        int enemy = Enumerable.Range(0, 4).First(p => t.playerTeams[p] != t.playerTeams[me]);
        foreach (Region r in Map.regions) { t.owners[r.id] = ally; t.troops[r.id] = 1; }
        // Region 1 is the enemy's only region; every other region is the ally's or one's own.
        t.owners[2] = me; t.troops[2] = 3; t.owners[1] = enemy; t.reserve = 0;
        team.NextPhase();
        team.Attack(2, 1);
        // In a team match, winner holds the team number, not a player index.
        Assert.Equal(t.playerTeams[me], t.winner);
        Assert.Equal(Phase.Finished, t.phase);
    }

    [Fact]
    public void SaveRecovery_DamagedMainFileFallsBackToBak_BothDamagedLoadsNothing()
    {
        Directory.CreateDirectory(temp);
        string path = Path.Combine(temp, "world-match-v3.json");
        WorldModel model = Match();
        model.State.owners[1] = 0;
        WorldSave.Write(path, Map, model.State);
        model.State.turn = 7;
        // The second write is expected to move the first save, at turn 1, to the .bak file.
        WorldSave.Write(path, Map, model.State);

        // The JSON is cut off, so the main file cannot be parsed.
        File.WriteAllText(path, "{\"version\":");
        SaveLoadResult recovered = WorldSave.Load(path, Map);
        Assert.True(recovered.recovered);
        Assert.Equal(1, recovered.state.turn);

        File.WriteAllText(path + ".bak", "[]");
        SaveLoadResult lost = WorldSave.Load(path, Map);
        // Both files exist but neither loads, so no state is returned, while filesExist still
        // tells this case apart from a missing save.
        Assert.Null(lost.state);
        Assert.True(lost.filesExist);
        Assert.False(WorldSave.Load(Path.Combine(temp, "none.json"), Map).filesExist);
    }
}
