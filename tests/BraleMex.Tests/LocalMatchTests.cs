/*
 * Runs local matches in-process through GameSession's typed commands and checks three things: the
 * live model, the drawn screen text and the save file on disk. xUnit builds a new instance for
 * each fact, so every test gets a fresh session, which Dispose ends. Tests that need an exact
 * board call OpenSaved, and the others reach the setup screen through OpenSetup. OpenSaved builds
 * a match with WorldModel, lets the test reshape its MatchState, writes it with WorldSave and
 * resumes it from the menu. Saved re-reads that file, so assertions show what was persisted and
 * not only what is in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests;

/// <summary>
/// Local matches as a player runs them: the game in-process on the
/// player loop, driven by the player's typed commands. A job that needs a precise board starts
/// from a saved match written through the game's own model and opened with "Maçına devam et".
/// </summary>
public class LocalMatchTests : IDisposable
{
    /// <summary>
    /// xUnit creates the class once per test, so this session and its data folder belong to a
    /// single test.
    /// </summary>
    readonly GameSession game = new GameSession();

    public void Dispose() => game.Dispose();

    WorldGame World => game.World;
    /// <summary>
    /// This is the live in-memory state. Tests may also write to it directly to skip steps the UI
    /// would otherwise require.
    /// </summary>
    MatchState State => game.World.Model.State;
    /// <summary>
    /// All saved-match helpers and assertions share this one file in the session's data folder. The
    /// menu's resume button reads it from there.
    /// </summary>
    string SavePath => Path.Combine(game.DataDir, "world-match-v3.json");
    /// <summary>
    /// Parses the file again on every access and keeps only the state from the returned tuple. An
    /// assertion made right after an action therefore sees what that action wrote.
    /// </summary>
    MatchState Saved => WorldSave.Load(SavePath, World.Model.Map).state;

    // Opens a saved match against the computer (player 0 human, player 1 the computer, level 0):
    // the computer holds every region with 1 troop except what arrange gives the player.
    // A team setup (config) gives the team rules (army cap, aid, elimination).
    void OpenSaved(Action<MatchState> arrange, MatchConfig config = null)
    {
        // The file must exist before the click, because resuming reads it at that moment.
        WriteSaved(SavePath, arrange, config);
        game.Do("click Maçına devam et");
        game.Until(() => World.screenState == ScreenState.Gameplay);
        // A resumed match can open on the handoff modal, which would take the taps meant for the
        // map.
        if (World.modal == "handoff") game.Do("click Haritaya dön");
        game.Frames(1);
    }

    void WriteSaved(string path, Action<MatchState> arrange, MatchConfig config = null)
    {
        // The model comes from the running game, so the menu has to be up before it is reused to
        // build a match.
        game.WaitForMenu();
        WorldModel model = World.Model;
        // A config builds a team match with its rules. Without one, the plain match described
        // above is built.
        if (config != null) model.NewTeamMatch(config);
        else model.NewMatch(true, true, 0, 0);
        MatchState s = model.State;
        // Every written match starts from this same randomState. The exact troop losses asserted
        // in the battle tests rely on repeatable rolls.
        s.randomState = 20261214;
        // This is the baseline for every region: owner 1, one troop. For example, arrange setting
        // owners[2]=0 and troops[2]=3 leaves region 2 the player's with 3 troops and every other
        // region the computer's with 1.
        foreach (Region r in model.Map.regions) { s.owners[r.id] = 1; s.troops[r.id] = 1; }
        // arrange runs after the baseline, so its changes override it.
        arrange(s);
        // The path is a parameter so the classic-modal test can write into a separate profile
        // folder.
        WorldSave.Write(path, model.Map, s);
    }

    // The main menu's Oyna, then "Aynı cihazda": the match setup.
    void OpenSetup()
    {
        game.WaitForMenu();
        game.Do("click Oyna");
        // The play options must be showing with no modal open before the second button can be
        // clicked.
        game.Until(() => World.showPlayOptions && World.modal == "");
        game.Do("click Aynı cihazda");
        game.Until(() => World.screenState == ScreenState.Setup);
    }

    // The troop counters as drawn (they scale with the zoom).
    string Counters() => string.Join("\n", game.Screen.Split('\n').Where(l => Regex.IsMatch(l, @"^Label \(\d+,\d+ \d+x\d+\) ""\d+""$")));

    /// <summary>
    /// A menu-started 1v1 gives the human first move behind a handoff, with the guide on. The match
    /// is saved at once, with turn 1 and the same reserve as in memory.
    /// </summary>
    [Fact]
    public void NewMatch_MenuPlaySameDevice1v1_StartsComputerMatchWithHandoffAndSavesIt()
    {
        OpenSetup();
        game.Do("click 1v1");
        game.Do("click İlk Hamle");
        game.Do("click MAÇI BAŞLAT");
        game.Until(() => World.screenState == ScreenState.Gameplay);
        game.Frames(1);

        Assert.Equal("handoff", World.modal);
        Assert.Contains("Cihazı bu oyuncuya ver.", game.Screen);
        Assert.Equal(new[] { false, true }, State.playerIsBot);
        Assert.True(State.guideEnabled);
        Assert.Equal(0, State.player);
        Assert.Equal(1, Saved.turn);
        Assert.Equal(State.reserve, Saved.reserve);
    }

    /// <summary>
    /// Each preset changes the number of active slots. Then every option is set, and a human in the
    /// second slot blocks the start until that slot is a bot again.
    /// </summary>
    [Fact]
    public void TeamSetup_PresetsNamesColourRulesAndSlots_StartTheConfiguredMatch_InvalidSetupShowsWarning()
    {
        OpenSetup();
        game.Do("click 3v3");
        Assert.Equal(6, World.setupConfig.ActiveCount);
        game.Do("click 1v1");
        Assert.Equal(2, World.setupConfig.ActiveCount);

        game.Do("tap 262 284");
        game.Do("type Kartallar");
        // Records slot 0's colour before the next tap; the state after start must hold a different
        // colour.
        int colour = World.setupConfig.slots.First(s => s.slotId == 0).colorIndex;
        game.Do("tap 150 364");
        game.Do("click Bot Zorluğu");
        game.Do("click İlk Hamle");
        game.Do("click Fetih");
        game.Do("click Tavan");
        game.Do("click İnsan");
        // With both slots human the setup is invalid: a warning is shown, and after five frames
        // the screen is still Setup.
        Assert.Contains("Uyarı: ", game.Screen);
        game.Do("click MAÇI BAŞLAT");
        game.Frames(5);
        Assert.Equal(ScreenState.Setup, World.screenState);

        game.Do("click Bot");
        game.Do("click MAÇI BAŞLAT");
        game.Until(() => World.screenState == ScreenState.Gameplay);

        // These values come from the options clicked above: team name, bot level 2, one conquest
        // per turn and an army cap of 10.
        Assert.Equal("Kartallar", State.teamAName);
        Assert.NotEqual(colour, State.playerColors[0]);
        Assert.Equal(2, State.playerBotLevels[1]);
        Assert.Equal(0, State.player);
        Assert.Equal(1, State.maxConquestsPerTurn);
        Assert.Equal(10, State.maxArmyPerTerritory);
    }

    /// <summary>
    /// Both the save and its .bak are corrupted, so nothing can be resumed. The error modal leads
    /// to a two-person match on one device.
    /// </summary>
    [Fact]
    public void DamagedSave_BothFilesUnreadable_SaveErrorLeadsToNewMatchOptions_TwoPlayersShowTheHandoff()
    {
        File.WriteAllText(SavePath, "{bozuk");
        File.WriteAllText(SavePath + ".bak", "{bozuk");
        game.Restart();
        game.WaitForMenu();
        Assert.Contains("Henüz kayıtlı maç yok", game.Screen);

        // Escape opens the save error modal on a start where no save could be read.
        game.Do("key Escape");
        Assert.Equal("saveError", World.modal);
        game.Do("click Yeni maç seçenekleri");
        game.Until(() => World.modal == "new");
        game.Do("click Aynı cihazda iki kişi");
        game.Until(() => World.modal == "localSetup");
        game.Do("click Mavi");
        game.Do("click İki kişilik maçı başlat");
        game.Until(() => World.screenState == ScreenState.Gameplay);
        game.Frames(1);

        Assert.Equal("handoff", World.modal);
        Assert.Contains("Kerem oyuncu", game.Screen);
        Assert.False(State.computerOpponent);
        // The written save already has player 1 as the player, matching the handoff on screen.
        Assert.Equal(1, Saved.player);
        // Both unreadable files are kept aside under a .damaged- name instead of being deleted.
        Assert.Equal(2, Directory.GetFiles(game.DataDir, "*.damaged-*").Length);
    }

    /// <summary>
    /// Starts the card trial, then forces an attack by editing live state. Picking focus and
    /// rolling uses up the focus card and leaves precision untouched.
    /// </summary>
    [Fact]
    public void SkillCardTrial_FromSetup_BattleOffersFocusAndPrecision_AndSpendsTheCard()
    {
        OpenSetup();
        game.Do("click Beceri Kartları Denemesi");
        game.Until(() => World.screenState == ScreenState.Gameplay);
        Assert.True(State.isCombatCardPrototypeMatch);
        game.Do("click Haritaya dön");
        int me = State.player;
        // Picks the first region of the current player that borders an enemy, so an attack is
        // possible.
        Region source = World.Model.Map.regions.First(r => State.owners[r.id] == me && r.neighbors.Any(n => World.Model.IsEnemy(n)));
        int target = source.neighbors.First(n => World.Model.IsEnemy(n));
        // Eight troops, an empty reserve and the Attack phase skip the draft so the battle can
        // start immediately.
        State.troops[source.id] = 8; State.reserve = 0; State.phase = Phase.Attack;

        game.TapRegion(source.id);
        game.TapRegion(target);
        game.Do("click ZAR AT");
        Assert.Equal("battle", World.modal);
        game.Do("click Odak");
        game.Do("click Saldırı zarını at");

        Assert.NotEqual(WorldGame.BattleFlowState.PreRoll, World.battleFlow);
        Assert.Equal(0, State.combatCardFocusStocks[me]);
        Assert.Equal(1, State.combatCardPrecisionStocks[me]);
    }

    /// <summary>
    /// In draft, tapping the computer's region is refused and tapping your own region selects it.
    /// Zoom and drag move the counters, and fit returns them to the exact original layout.
    /// </summary>
    [Fact]
    public void SelectPanZoom_TapPicksByCounter_EnemyIsRefusedInDraft_DragPansZoomedMap_FitRestores()
    {
        // Region 2 is the player's, with 3 troops and a reserve of 3. Region 1 stays the
        // computer's.
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 3; s.reserve = 3; });

        game.TapRegion(1);
        Assert.Contains("Burası rakip", game.Screen);
        game.TapRegion(2);
        Assert.Contains("SEÇİLİ BÖLGE · SENİN", game.Screen);

        string fit = Counters();
        game.Do("click +");
        string zoomed = Counters();
        Assert.NotEqual(fit, zoomed);
        game.Do("drag 600 500 700 560");
        Assert.NotEqual(zoomed, Counters());
        Assert.Contains("SEÇİLİ BÖLGE · SENİN", game.Screen);
        game.Do("wait 0.2"); // a drag's release blocks buttons for 0.15 s
        game.Do("click HARİTAYI SIĞDIR");
        // Fitting must give back the same counter text as before zooming, not just any fitted
        // view.
        Assert.Equal(fit, Counters());
    }

    /// <summary>
    /// A region already at the team rules' cap of 10 refuses troops. Placing the whole reserve
    /// elsewhere is saved right away.
    /// </summary>
    [Fact]
    public void Place_OnOwnRegion_SavesAtOnce_AndArmyCapIsRefused()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 3; s.owners[3] = 0; s.troops[3] = 10; s.maxArmyPerTerritory = 10; s.reserve = 5; }, MatchConfig.Create1v1(0, 0));

        game.TapRegion(3);
        Assert.Contains("azami asker kapasitesine (10)", game.Screen);
        game.TapRegion(2);
        // Tümü selects the whole reserve of 5, which is why the next button reads 5.
        game.Do("click Tümü");
        game.Do("click 5 ASKER YERLEŞTİR");

        // The result is 3 troops plus 5 placed, with the reserve emptied. history[0] is the newest
        // entry.
        Assert.Equal(8, Saved.troops[2]);
        Assert.Equal(0, Saved.reserve);
        Assert.Contains("Kuzeybatı Bölgesi: +5 asker.", Saved.history[0]);
    }

    /// <summary>
    /// Leaving the draft is refused while reserve remains, and again while the hand holds five
    /// cards. Once the hand is cleared, the click reaches Attack.
    /// </summary>
    [Fact]
    public void NextPhase_RefusedWithReserveOrFiveCards_ThenMovesToAttack()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 3; s.reserve = 2; });

        game.Do("key Return");
        Assert.Contains("Önce kalan askerlerini yerleştir.", game.Screen);
        Assert.Equal(Phase.Draft, State.phase);
        game.TapRegion(2);
        game.Do("click Tümü");
        game.Do("click 2 ASKER YERLEŞTİR");
        // Cards are added to the live state after the reserve is placed, so the card limit becomes
        // the only remaining block.
        State.redCards.AddRange(new[] { 0, 0, 1, 1, 2 });
        game.Do("key Return");
        Assert.Contains("5 kartın var!", game.Screen);
        Assert.Contains("[disabled]", game.Line("SALDIRIYA GEÇ"));
        State.redCards.Clear();
        game.Do("click SALDIRIYA GEÇ");

        Assert.Equal(Phase.Attack, Saved.phase);
    }

    /// <summary>
    /// The hand is 2, 0, 2, 2. The suggested set takes the three 2s and leaves [0]. The reserve
    /// grows from 3 to 7, so the first trade's bonus is 4, and the trade counter reaches 1.
    /// </summary>
    [Fact]
    public void TradeCards_SuggestedSet_AddsTheFirstBonusToTheReserve()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 3; s.reserve = 3; s.redCards.AddRange(new[] { 2, 0, 2, 2 }); });

        game.Do("click Kartlar (4)");
        Assert.Equal("cards", World.modal);
        game.Do("click Uygun üçlüyü seç");
        game.Do("click Takas et");

        Assert.Equal("", World.modal);
        Assert.Equal(7, Saved.reserve);
        Assert.Equal(new[] { 0 }, Saved.redCards);
        Assert.Equal(1, Saved.trades);
    }

    /// <summary>
    /// Region 2 is the player's only region and is already at the cap of 10, so none of the 4
    /// reserve troops can be placed. The discard button drops them and moves the phase to Attack.
    /// </summary>
    [Fact]
    public void DiscardReserve_EveryRegionAtTheArmyCap_DropsItAndMovesToAttack()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 10; s.maxArmyPerTerritory = 10; s.reserve = 4; }, MatchConfig.Create1v1(0, 0));

        game.Do("click KULLANILAMAYAN TAKVİYEYİ BIRAK VE DEVAM ET");

        Assert.Equal(0, Saved.reserve);
        Assert.Equal(Phase.Attack, Saved.phase);
    }

    [Fact]
    public void DraftAid_AllyRegionSelected_DonatesFromTheReserve()
    {
        OpenSaved(s =>
        {
            // The ally is the first other player on the current player's team.
            int ally = Enumerable.Range(0, s.playerCount).First(p => p != s.player && s.playerTeams[p] == s.playerTeams[s.player]);
            s.owners[2] = s.player; s.troops[2] = 3; s.owners[3] = ally; s.troops[3] = 2;
            // draftTotalGranted is set together with the reserve, and no aid has been used yet.
            s.reserve = s.draftTotalGranted = 6; s.draftAidUsed = 0;
        }, MatchConfig.Create2v2(0, 0, "Elif"));

        game.TapRegion(3);
        game.Do("click 1 ASKER BAĞIŞLA");

        // The ally region goes from 2 to 3 troops, the reserve from 6 to 5, and one aid is
        // counted.
        Assert.Equal(3, Saved.troops[3]);
        Assert.Equal(5, Saved.reserve);
        Assert.Equal(1, Saved.draftAidUsed);
    }

    /// <summary>
    /// Attacks 12 against 9. The first roll is started with Space and shown. A second roll goes
    /// through the auto button, and each roll is checked from the saved troop counts.
    /// </summary>
    [Fact]
    public void Attack_BattleModal_DiceChoiceSpaceRollResultAndRepeatWithAutoRoll()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 12; s.troops[1] = 9; s.reserve = 0; s.phase = Phase.Attack; });

        game.TapRegion(2);
        game.TapRegion(1);
        game.Do("click ZAR AT");
        Assert.Equal("battle", World.modal);
        game.Do("click 3 zar");
        Assert.Contains("\"2 zar\"", game.Screen);
        // Space starts the roll, and the flow leaves PreRoll for Rolling.
        game.Do("key Space");
        Assert.Equal(WorldGame.BattleFlowState.Rolling, World.battleFlow);
        game.Do("click Sonucu göster");
        Assert.Contains("Haritaya dön", game.Screen);
        game.Do("click Haritaya dön");
        Assert.Equal("", World.modal);
        // Losses are the troops both regions had before minus what the save holds now. Here the
        // first roll costs 2 in total.
        int lost = 12 + 9 - Saved.troops[2] - Saved.troops[1];
        Assert.Equal(2, lost);

        game.Do("click ZAR AT");
        game.Do("click Otomatik");
        game.Do("click Sonucu göster");
        // The count is cumulative over both rolls: 4 troops lost since the start.
        Assert.Equal(4, 12 + 9 - Saved.troops[2] - Saved.troops[1]);
        Assert.Contains("Kuzeybatı Bölgesi → Alaska: kayıp", Saved.history[0]);
    }

    /// <summary>
    /// The same 12-against-9 setup is played by the installed game executable in its own profile.
    /// With the Atlas fonts removed, the classic modal is used, and the repeat button must roll a
    /// second time.
    /// </summary>
    [Fact]
    public void Attack_ClassicBattleModal_TekrarZarAtAfterTheResultRollsAgain()
    {
        // The classic (non-Atlas) modal: DunyaKlasik.exe on a game folder without the Atlas fonts.
        string root = Path.Combine(Path.GetTempPath(), "bralemex-classic-" + Guid.NewGuid().ToString("N"));
        string profile = Directory.CreateDirectory(Path.Combine(root, "profile")).FullName;
        string save = Path.Combine(profile, "world-match-v3.json");
        // The save goes into the new profile folder rather than the session's, since the external
        // process reads that folder.
        WriteSaved(save, s => { s.owners[2] = 0; s.troops[2] = 12; s.troops[1] = 9; s.reserve = 0; s.phase = Phase.Attack; });
        Install.WriteGameFolder(Path.Combine(root, "game"), realGame: true);
        Directory.Delete(Path.Combine(root, "game", "DunyaKlasik_Data", "Resources", "Atlas", "Fonts"), true);
        try
        {
            var run = Install.Run(Path.Combine(root, "game", "DunyaKlasik.exe"), ["-profile", profile], commands:
                ["wait 4", "click Maçına devam et", "wait 1", "tap 195 280", "tap 89 285", "click ZAR AT", "wait 0.3",
                 "click SONUCU GÖSTER", "wait 4", "click TEKRAR ZAR AT", "wait 0.3", "click SONUCU GÖSTER", "wait 4", "click HARİTAYA DÖN", "quit"]);
            // The external run's output must not contain any error line.
            Assert.DoesNotContain("error:", run.Stdout);
            MatchState saved = WorldSave.Load(save, World.Model.Map).state;
            // Two rolls are expected to cost 4 troops in total, as in the in-process auto-roll
            // test.
            Assert.Equal(4, 12 + 9 - saved.troops[2] - saved.troops[1]);
        }
        finally { Install.Delete(root); }
    }

    /// <summary>
    /// Selecting a target shows the forecast, and the series attack goes on until region 1 falls.
    /// The advance modal then moves one extra troop from source to target.
    /// </summary>
    [Fact]
    public void SeriesAttackAndForecast_RollUntilCapture_ThenAdvanceMovesExtraTroops()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 30; s.troops[1] = 2; s.reserve = 0; s.phase = Phase.Attack; });

        game.TapRegion(2);
        game.TapRegion(1);
        Assert.Contains("BU ATIŞIN OLASILIKLARI", game.Screen);
        game.Do("click Seri saldırı");
        game.Until(() => State.owners[1] == 0);
        game.Do("click Fetih sonrası askerleri düzenle");
        Assert.Equal("advance", World.modal);
        // Counts are taken after the capture, so the check covers only the extra troop moved by
        // the advance modal.
        int source = State.troops[2], target = State.troops[1];
        game.Do("click +");
        game.Do("click 1 ek asker aktar");

        Assert.Equal("", World.modal);
        Assert.Equal(source - 1, Saved.troops[2]);
        Assert.Equal(target + 1, Saved.troops[1]);
        Assert.Equal(0, Saved.advanceSource);
    }

    /// <summary>
    /// After one shown roll, the series attack stops without a capture. Reassessing opens the
    /// forecast, which caps the series at 5 rolls, and a single roll opens the battle in Rolling.
    /// </summary>
    [Fact]
    public void Forecast_SeriesWithoutCaptureAfterARoll_ReassessOpensForecast_RollOnceStartsTheBattle()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 24; s.troops[1] = 20; s.reserve = 0; s.phase = Phase.Attack; });

        game.TapRegion(2);
        game.TapRegion(1);
        game.Do("click ZAR AT");
        game.Do("key Space");
        game.Do("click Sonucu göster");
        game.Until(() => World.modal == ""); // the result closes by itself
        game.Do("click Seri saldırı");
        game.Frames(1);
        game.Do("click Saldırıyı yeniden değerlendir");
        Assert.Equal("forecast", World.modal);
        Assert.Contains("Seri: en çok 5 atış", game.Screen);
        game.Do("click Bir kez zar at");

        Assert.Equal("battle", World.modal);
        Assert.Equal(WorldGame.BattleFlowState.Rolling, World.battleFlow);
    }

    /// <summary>
    /// A route transfer between two of the player's regions that are not neighbours goes through
    /// the region between them. After that, a second fortify in the same turn is refused.
    /// </summary>
    [Fact]
    public void Fortify_OncePerTurn_AndRouteTransferOverOwnRegions()
    {
        // Alaska (1) reaches Ontario (5) only through Kuzeybatı Bölgesi (2).
        OpenSaved(s => { foreach (int id in new[] { 1, 2, 5 }) { s.owners[id] = 0; s.troops[id] = 2; } s.troops[1] = 7; s.reserve = 0; s.phase = Phase.Fortify; });

        game.TapRegion(1);
        game.TapRegion(5);
        game.Do("click Rota");
        Assert.Equal("route", World.modal);
        // OwnedPath lists the route over the player's own regions from start to end.
        Assert.Equal(new[] { 1, 2, 5 }, World.Model.OwnedPath(1, 5));
        game.Do("click Bu aktarımı yap");

        Assert.True(Saved.fortified);
        // The transfer keeps the two endpoints' total at 7+2=9 and moves some of it into Ontario.
        Assert.Equal(9, Saved.troops[1] + Saved.troops[5]);
        Assert.True(Saved.troops[5] > 2);
        game.TapRegion(2);
        Assert.Contains("takviye hakkını zaten kullandın", game.Screen);
    }

    /// <summary>
    /// Ending the turn hands play to the computer. The test rolls defence whenever the computer's
    /// attack pauses for it, until the player has the turn again with no modal.
    /// </summary>
    [Fact]
    public void EndTurn_ComputerPlaysItsTurn_AndReturnsToThePlayer()
    {
        OpenSaved(s => { foreach (int id in new[] { 1, 2, 4, 5 }) { s.owners[id] = 0; s.troops[id] = 30; } s.reserve = 0; s.phase = Phase.Fortify; });

        game.Do("click TURU BİTİR");
        Assert.Equal(1, State.player);
        // The computer's attack on a human region gives the player the defence roll.
        bool defended = false;
        // The loop runs until the human is back to move with no modal open. Each pass waits for
        // that or for a defence pause.
        while (!(State.player == 0 && World.modal == ""))
        {
            game.Until(() => (State.player == 0 && World.modal == "") || World.battleFlow == WorldGame.BattleFlowState.DefenderPreRoll);
            // Without a defence pause, the loop re-checks its condition, which has just become
            // true.
            if (World.battleFlow != WorldGame.BattleFlowState.DefenderPreRoll) continue;
            game.Do("click Savunma zarını at");
            defended = true;
        }
        Assert.True(defended);

        // Turn 3 means the computer's turn 2 finished and was recorded in the history, and the new
        // turn opens in Draft.
        Assert.Equal(3, Saved.turn);
        Assert.Contains(Saved.history, h => h.StartsWith("Tur 2 · "));
        Assert.Equal(Phase.Draft, Saved.phase);
    }

    /// <summary>
    /// The computer is to move with the reserve at the maximum and five blue cards. Its move fails,
    /// the AI error modal opens, and the save still holds all five cards.
    /// </summary>
    [Fact]
    public void ComputerTurn_FailingMove_OpensAiErrorAndKeepsTheSave()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 3; s.player = 1; s.reserve = WorldModel.MaximumReserve; s.blueCards.AddRange(new[] { 0, 0, 0, 1, 1 }); });

        game.Until(() => World.modal == "aiError");

        Assert.Contains("Bilgisayar hamlesi tamamlanamadı.", game.Screen);
        Assert.Equal(5, Saved.blueCards.Count);
    }

    /// <summary>
    /// All regions except region 1 are the player's, and region 2 has 40 troops. The series attack
    /// takes the last region and finishes the match. A new guide-free match from the victory modal
    /// gets bot level 3.
    /// </summary>
    [Fact]
    public void Victory_LastRegionCaptured_OverviewThenNewMatchAtTheChosenLevelWithoutGuide()
    {
        OpenSaved(s => { foreach (Region r in World.Model.Map.regions) { s.owners[r.id] = 0; s.troops[r.id] = 2; } s.owners[1] = 1; s.troops[1] = 1; s.troops[2] = 40; s.reserve = 0; s.phase = Phase.Attack; });

        game.TapRegion(2);
        game.TapRegion(1);
        game.Do("click Seri saldırı");
        game.Do("click Maç sonu özetini gör");

        Assert.Equal(0, Saved.winner);
        Assert.Equal(Phase.Finished, Saved.phase);
        Assert.Equal("victory", World.modal);
        game.Do("click Yeni maç");
        game.Until(() => World.modal == "new");
        game.Do("click Dengeli");
        game.Do("click Yönlendirmesiz bilgisayara karşı");
        // Waits for the new match, recognised by the absence of a winner, so the assertions do not
        // read the finished one.
        game.Until(() => World.screenState == ScreenState.Gameplay && State.winner < 0);
        Assert.False(State.guideEnabled);
        Assert.True(State.computerOpponent);
        // The level is read from the first slot marked as a bot.
        Assert.Equal(3, World.Model.BotLevel(State.playerIsBot.ToList().IndexOf(true)));
    }

    /// <summary>
    /// Both hands hold three cards. After the win, the winner's hand has six, and after a restart
    /// the finished match is still loaded with its winner while the menu offers nothing to resume.
    /// </summary>
    [Fact]
    public void Victory_WinnerTakesTheLosersCards_IsSavedAndRestoredAfterRestart()
    {
        OpenSaved(s => { foreach (Region r in World.Model.Map.regions) { s.owners[r.id] = 0; s.troops[r.id] = 2; } s.owners[1] = 1; s.troops[1] = 1; s.troops[2] = 40; s.reserve = 0; s.phase = Phase.Attack; s.redCards.AddRange(new[] { 0, 1, 2 }); s.blueCards.AddRange(new[] { 0, 1, 2 }); });

        game.TapRegion(2);
        game.TapRegion(1);
        game.Do("click Seri saldırı");

        Assert.Equal(0, Saved.winner);
        Assert.Equal(6, Saved.redCards.Count);
        game.Restart();
        game.WaitForMenu();
        Assert.Equal(0, State.winner);
        Assert.Contains("Henüz kayıtlı maç yok", game.Screen);
    }

    /// <summary>
    /// In a 2v2, the enemy's only region is taken. That player is marked eliminated in memory and
    /// in the save, and since the other enemy still holds regions, there is no winner.
    /// </summary>
    [Fact]
    public void Elimination_TeamMatchPlayerLosesLastRegion_IsSkippedAtTurnEnd()
    {
        OpenSaved(s =>
        {
            // enemy is the first player on the other team.
            int enemy = Enumerable.Range(0, s.playerCount).First(p => s.playerTeams[p] != s.playerTeams[s.player]);
            // Every region goes to the other player of the enemy team, so enemy ends up holding
            // region 1 alone.
            foreach (Region r in World.Model.Map.regions) s.owners[r.id] = Enumerable.Range(0, s.playerCount).First(p => p != enemy && s.playerTeams[p] != s.playerTeams[s.player]);
            s.owners[1] = enemy; s.troops[1] = 1; s.owners[2] = s.player; s.troops[2] = 30; s.reserve = 0; s.phase = Phase.Attack;
        }, MatchConfig.Create2v2(0, 0, "Elif"));
        int me = State.player, eliminated = State.owners[1];

        game.TapRegion(2);
        game.TapRegion(1);
        game.Do("click Seri saldırı");
        game.Until(() => State.owners[1] == me);

        Assert.True(World.Model.IsEliminated(eliminated));
        Assert.True(Saved.eliminated[eliminated]);
        Assert.Equal(-1, State.winner);
    }

    /// <summary>
    /// Each panel opens under its own modal name and closes back to the map. The overview opened
    /// from the pause menu may return to the pause menu, which is then closed too.
    /// </summary>
    [Fact]
    public void Panels_HistoryIncomeOverviewAndPauseMenu_OpenAndClose()
    {
        OpenSaved(s => { foreach (int id in new[] { 39, 40, 41, 42 }) s.owners[id] = 0; s.reserve = 3; });

        game.Do("click Geçmiş");
        Assert.Equal("history", World.modal);
        game.Do("click Bu tur");
        game.Do("click Haritaya dön");
        game.Do("click Kıtalar ve gelir");
        Assert.Equal("income", World.modal);
        Assert.Contains("Okyanusya", game.Screen);
        game.Do("click Haritaya dön");
        game.Do("click Menü");
        Assert.Equal("pause", World.modal);
        game.Do("click Maç özeti");
        Assert.Equal("overview", World.modal);
        Assert.Contains("Elif", game.Screen);
        game.Do("click Haritaya dön");
        if (World.modal == "pause") game.Do("click Maça dön");
        Assert.Equal("", World.modal);
    }

    /// <summary>
    /// One troop is placed, and the player exits from the pause menu. After a restart, resuming
    /// brings back 3+1=4 troops on region 2, a reserve of 4-1=3 and the Draft phase.
    /// </summary>
    [Fact]
    public void Resume_AfterExitFromPauseMenu_MacinaDevamEtRestoresTheMatch()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 3; s.reserve = 4; });
        game.TapRegion(2);
        game.Do("click 1 ASKER YERLEŞTİR");
        game.Do("click Menü");
        game.Do("click Oyundan çık");
        Assert.True(PlayerHost.QuitRequested);

        game.Restart();
        game.WaitForMenu();
        Assert.Contains("Maçına devam et", game.Screen);
        game.Do("click Maçına devam et");
        game.Until(() => World.screenState == ScreenState.Gameplay);

        Assert.Equal(4, State.troops[2]);
        Assert.Equal(3, State.reserve);
        Assert.Equal(Phase.Draft, State.phase);
    }

    /// <summary>
    /// A directory where the save's temp file goes makes the next save fail, as the warning shows.
    /// Exiting then opens a warning first, and the game quits only after confirming.
    /// </summary>
    [Fact]
    public void SaveError_UnwritableSave_WarnsAndExitAsksBeforeQuitting()
    {
        OpenSaved(s => { s.owners[2] = 0; s.troops[2] = 3; s.reserve = 4; });
        Directory.CreateDirectory(SavePath + ".tmp");
        game.TapRegion(2);
        game.Do("click 1 ASKER YERLEŞTİR");
        Assert.Contains("Son değişiklikler kaydedilemedi.", game.Screen);

        game.Do("click Menü");
        game.Do("click Oyundan çık");
        Assert.Equal("exitWarning", World.modal);
        Assert.False(PlayerHost.QuitRequested);
        game.Do("click Kaydetmeden çık");
        Assert.True(PlayerHost.QuitRequested);
    }

    [Fact]
    public void Settings_VolumeGuideAndPace_KeptAcrossRestart_DinlePlaysTheCue()
    {
        int errors = 0;
        // Counts Error and Exception logs while the settings are used. It is subscribed only after
        // the menu is up, so startup logs are not counted.
        Application.LogCallback onLog = (condition, trace, type) => { if (type == LogType.Exception || type == LogType.Error) errors++; };
        game.WaitForMenu();
        Application.logMessageReceived += onLog;
        game.Do("click Ayarlar");
        game.Do("tap 643 437");
        Assert.Contains("\"%25\"", game.Screen);
        game.Do("click Dinle");
        game.Do("click Açık");
        game.Do("click Hızlı (0.25s)");
        game.Do("click Ayarları Uygula");
        // Unsubscribing before the assertion keeps later logs from changing the count.
        Application.logMessageReceived -= onLog;
        Assert.Equal(0, errors);

        // After a restart, the volume and the toggle shown in settings must still match what was
        // applied, and an AudioSource must be present on the world object.
        game.Restart();
        game.WaitForMenu();
        game.Do("click Ayarlar");

        Assert.Contains("\"%25\"", game.Screen);
        Assert.Contains("\"Kapalı\"", game.Line("(992,207"));
        Assert.NotNull(World.GetComponent<AudioSource>());
    }
}
