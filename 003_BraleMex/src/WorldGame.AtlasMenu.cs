/*
 * Runs a scripted check of the atlas presentation, draws the atlas-style main menu and match
 * report, and decides how a finished battle leaves the battle modal and whether a fortify move may
 * go ahead. The QA coroutine builds a fixed team match and drives it through placement, attack, 3D
 * dice rendering, phone layout, cards and a 1v1 human defense using the same Try* triggers and
 * battle handlers the interface uses. It saves screenshots and a RESULT.json along the way, then
 * quits. The drawing methods are immediate-mode GUI code: they read shared fields such as modal,
 * showPlayOptions, model and isOnlineMatch, and change screen state only when a button reports a
 * click. UpdateBattlePresentation is gated on unscaled time, so it only acts once the reveal and
 * result deadlines have passed. FortifyBlockReason returns the first blocking message, or null
 * when the move is allowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
public partial class WorldGame : MonoBehaviour
{
    /// <summary>
    /// Only the "-qaAtlasNoScreens" flag is read from args. The run ends with Application.Quit(0),
    /// so this coroutine is only suitable for an automated session and never returns to normal
    /// play.
    /// </summary>
    private IEnumerator RunAtlasPresentationQA(string[] args)
    {
        atlasQaNoScreens = Array.IndexOf(args, "-qaAtlasNoScreens") >= 0;
        // Directory.CreateDirectory does nothing if the Evidence folder already exists, so
        // repeated runs write into the same folder.
        string output = Path.Combine(ActiveDataDirectory, "Evidence");
        Directory.CreateDirectory(output);
        var cfg = MatchConfig.CreateDefault("2v2", "Ayşe");
        cfg.allowSkillDice = true;
        cfg.teamAName = "Çanakkale Muhafızları";
        cfg.teamBName = "Doğu Ekspresi";
        // Each call seeds a fresh System.Random with 732 + n and returns Next(n), a value in [0,
        // n). The same n always gives the same result, which keeps the match setup repeatable
        // across runs.
        model = new WorldModel(map, n => new System.Random(732 + n).Next(n));
        model.NewTeamMatch(cfg);
        model.State.player = 0;
        // First throws if every player shares player 0's team, so the 2v2 config must produce at
        // least one opposing player.
        int enemy = Enumerable.Range(0, model.PlayerCount).First(p => model.Team(p) != model.Team(0));
        // Regions 27 and 22 are set by hand so the placement and the attack from 27 into 22 below
        // always start from the same board.
        model.State.owners[27] = 0; model.State.owners[22] = enemy;
        model.State.troops[27] = 12; model.State.troops[22] = 8;
        model.State.phase = Phase.Draft; model.State.reserve = 3;
        // Puts the screen into gameplay with region 27 selected, no target and no modal, so the
        // triggers below act as if the player had picked that region.
        screenState = ScreenState.Gameplay; modal = ""; selected = 27; target = -1; amount = 1; skipFreshCheckForTest = true;
        mandatoryUpdateState = MandatoryUpdateState.UpToDate;
        yield return new WaitForSecondsRealtime(0.3f);
        int beforePlaced = model.State.troops[27];
        // Worked numbers: the reserve starts at 3 and amount is 1, so one placement must leave
        // region 27 at 13 troops and the reserve at 2. The next placement of 2 then has to empty
        // it.
        AtlasQaRequire(TryTriggerPlace() && model.State.troops[27] == beforePlaced + 1 && model.State.reserve == 2, "placement through production trigger");
        amount = 2; AtlasQaRequire(TryTriggerPlace() && model.State.reserve == 0, "remaining placement");
        AtlasQaRequire(TryTriggerAdvancePhase() && model.State.phase == Phase.Attack, "phase transition");
        selected = 27; target = 22; AtlasQaRequire(TryTriggerAttack() && modal == "battle" && battleFlow == BattleFlowState.PreRoll, "human attack opens timing stage");
        yield return new WaitForSecondsRealtime(0.25f);
        yield return AtlasQaShot(output, "01-desktop-preparation");
        // Forcing the meter to a stopped state at 0.5 stands in for the player's timing input, so
        // ExecuteBattleRoll resolves the battle without real input.
        timingMeterStopped = true; timingMeterValue = 0.5f; ExecuteBattleRoll();
        AtlasQaRequire(battle != null, "attack resolves through existing rules");
        // The state is serialized right after resolution so the check further down can prove that
        // rendering the dice changed nothing.
        string afterAttack = JsonUtility.ToJson(model.State);
        yield return new WaitForSecondsRealtime(0.2f);
        yield return AtlasQaShot(output, "02-desktop-rolling");
        yield return new WaitForSecondsRealtime(0.8f);
        yield return AtlasQaShot(output, "03-desktop-result");
        // The first Request and the Tick give the stage a chance to produce output. Only the
        // texture returned by the second Request is inspected.
        if (atlasDiceStage == null) atlasDiceStage = new AtlasDiceStage();
        atlasDiceStage.Request(0, true, 4, false, true, Time.unscaledTime);
        atlasDiceStage.Tick(Time.unscaledTime);
        var renderTexture = (RenderTexture)atlasDiceStage.Request(0, true, 4, false, true, Time.unscaledTime);
        AtlasQaRequire(!atlasDiceFailed && renderTexture != null, "actual 3D renderer active");
        var previous = RenderTexture.active;
        var pixelsOnGpu = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.RGBA32, false);
        // ReadPixels copies from whatever RenderTexture is active, so the dice texture is made
        // active for the copy. The previous target is then restored so other rendering is
        // unaffected.
        RenderTexture.active = renderTexture; pixelsOnGpu.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0); pixelsOnGpu.Apply(); RenderTexture.active = previous;
        // A pixel counts as model coverage when its alpha is above 200. More than 100 such pixels
        // is taken as proof that a die was actually drawn rather than an empty clear.
        int visibleModelPixels = pixelsOnGpu.GetPixels32().Count(pixel => pixel.a > 200);
        AtlasQaRequire(visibleModelPixels > 100, "3D render target contains opaque model pixels");
        Destroy(pixelsOnGpu);
        AtlasQaRequire(JsonUtility.ToJson(model.State) == afterAttack, "dice presentation does not mutate resolved game state");
        foreach (var die in battle.attackDice.Concat(battle.defenseDice)) AtlasQaRequire(die >= 1 && die <= 6, "authoritative die in range");
        // The four-second wait lets the battle presentation pass its reveal and result deadlines,
        // so the modal has moved on by the checks below.
        yield return new WaitForSecondsRealtime(4.0f);
        // A human conquest opens the advance modal. Completing it with 0 extra troops is what lets
        // the modal return to "" for the next check.
        if (modal == "advance") { AtlasQaRequire(OwnsCaptureAdvance, "conquest advance opens for human conqueror"); CompleteCaptureAdvance(0); }
        AtlasQaRequire(modal == "", "battle result returns to board after advance resolution");
        // The Android layout is forced on the desktop build, which is why RESULT.json reports the
        // mobile layout as simulated and physical Android as untested.
        s_ForceAndroidLayoutForTest = true; yield return new WaitForSecondsRealtime(0.2f);
        yield return AtlasQaShot(output, "04-phone-board");
        // The hand is replaced with cards 0, 1 and 2 so the cards screen always has content to
        // capture.
        model.State.phase = Phase.Draft; model.Hand(0).Clear(); model.Hand(0).AddRange(new[] { 0, 1, 2 });
        OpenCards(); yield return AtlasQaShot(output, "05-phone-cards");
        CloseModal();
        // Restart as 1v1 and open a real human defense decision for UI screenshot proof.
        model.NewMatch(true, false, 0, 0, null, null); model.State.allowSkillDice = true;
        // Player 1 becomes the attacker against human-owned region 22, so the bot attack has to
        // stop and wait for the human defender.
        model.State.player = 1; model.State.phase = Phase.Attack;
        model.State.owners[27] = 1; model.State.owners[22] = 0;
        model.State.troops[27] = 12; model.State.troops[22] = 8;
        selected = 27; target = 22; StartBotAttackAgainstHuman(27, 22);
        // battle must still be null here, because the defense is only resolved once the human
        // commits the roll on the next step.
        AtlasQaRequire(modal == "battle" && battleFlow == BattleFlowState.DefenderPreRoll && battle == null, "1v1 human defense remains interactive");
        yield return AtlasQaShot(output, "06-phone-human-defense");
        timingMeterStopped = true; timingMeterValue = 0.5f; ExecuteBattleRoll();
        AtlasQaRequire(battle != null, "human defense commits through production handler");
        // The JSON is built by string concatenation, and the build code is written without quotes,
        // unlike the version string.
        File.WriteAllText(Path.Combine(output, "RESULT.json"), "{\"passed\":true,\"version\":\"" + AppVersionConfig.Version + "\",\"build\":" + AppVersionConfig.BuildCode + ",\"renderer3D\":true,\"mobileLayoutSimulatedOnWindows\":true,\"physicalAndroidTest\":false,\"osMouseTouchInput\":false}");
        Debug.Log("ATLAS_PLAYER_QA_OK " + output);
        Application.Quit(0);
    }

    /// <summary>
    /// Looks up "Icons/ic_" + name and draws nothing if the texture is missing. GUI.color is
    /// swapped only for this draw so the tint does not leak into later controls.
    /// </summary>
    private void AtlasIcon(Rect rect, string name, Color tint) { var icon = AtlasGraphics.Texture("Icons/ic_" + name); if (icon == null) return; var previous = GUI.color; GUI.color = tint; GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit, true); GUI.color = previous; }
    /// <summary>
    /// An invisible V1Button over the whole card handles the click first, then the visuals are
    /// drawn on top of it. Primary cards invert colors to a light background with dark text. Hover
    /// needs both GUI.enabled and the card's own enabled flag. The title is 150 px narrower than
    /// the card and the detail 126 px narrower, which leaves room for the arrow icon.
    /// </summary>
    private bool AtlasMenuCard(Rect rect, string titleText, string detail, string icon, bool primary = false, bool enabled = true)
    {
        bool clicked = V1Button(rect, "", GUIStyle.none, enabled);
        bool hover = GUI.enabled && enabled && rect.Contains(Event.current.mousePosition);
        Color bg = primary ? V1Theme.TextPrimary : hover ? new Color32(38, 47, 62, 255) : V1Theme.CardBg;
        Color text = primary ? V1Theme.InsetDark : V1Theme.TextPrimary;
        Fill(new Rect(rect.x + 3f, rect.y + 6f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.25f));
        Fill(rect, bg);
        Fill(new Rect(rect.x, rect.y, 5f, rect.height), enabled ? (primary ? AtlasAccent : new Color32(91, 111, 194, 255)) : V1Theme.BrassEdge);
        DrawRectOutline(rect, hover ? AtlasAccent : V1Theme.BrassEdge, hover ? 2 : 1);
        AtlasIcon(new Rect(rect.x + 22f, rect.center.y - 24f, 48f, 48f), icon, enabled ? text : V1Theme.TextMuted);
        var title = AtlasText(IsMobilePlatform ? 34 : 32, true, TextAnchor.MiddleLeft); title.normal.textColor = enabled ? text : V1Theme.TextMuted;
        AtlasGraphics.Label(new Rect(rect.x + 94f, rect.y + 10f, rect.width - 150f, 48f), titleText, title);
        var body = AtlasText(IsMobilePlatform ? 25 : 23, false, TextAnchor.MiddleLeft); body.normal.textColor = primary ? new Color32(65, 73, 86, 255) : V1Theme.TextSecondary;
        AtlasGraphics.Label(new Rect(rect.x + 94f, rect.y + 60f, rect.width - 126f, rect.height - 64f), detail, body);
        AtlasIcon(new Rect(rect.xMax - 44f, rect.center.y - 15f, 26f, 30f), "arrow_right", primary ? V1Theme.InsetDark : V1Theme.TextMuted);
        return clicked;
    }
    /// <summary>
    /// The left panel has a fixed width of 740 px at x = 36, while the right-side blocks are placed
    /// from w and h. For example, the promise panel runs from x = 824 to 56 px short of the right
    /// edge, so w = 1920 gives it a width of 1040.
    /// </summary>
    private void DrawAtlasMainMenu(float w, float h)
    {
        GUI.DrawTexture(new Rect(0, 0, w, h), V1Theme.MenuBackground, ScaleMode.ScaleAndCrop, false);
        Fill(new Rect(36f, 24f, 740f, h - 48f), new Color(0.045f, 0.060f, 0.085f, 0.94f));
        DrawRectOutline(new Rect(36f, 24f, 740f, h - 48f), V1Theme.BrassEdge, 1);
        Fill(new Rect(36f, 24f, 740f, 4f), AtlasAccent);
        AtlasIcon(new Rect(74f, 72f, 82f, 82f), "globe", V1Theme.TextPrimary);
        var eyebrow = AtlasText(23, true, TextAnchor.MiddleLeft); eyebrow.normal.textColor = AtlasAccent;
        AtlasGraphics.Label(new Rect(184f, 38f, 560f, 40f), "OPERASYON ATLASI", eyebrow);
        var titleShadow = AtlasText(80, true, TextAnchor.MiddleLeft); titleShadow.normal.textColor = new Color(0f, 0f, 0f, 0.6f);
        AtlasGraphics.Label(new Rect(184f, 80f, 560f, 104f), "Dünya Klasik", titleShadow);
        AtlasGraphics.Label(new Rect(182f, 76f, 560f, 104f), "Dünya Klasik", AtlasText(80, true, TextAnchor.MiddleLeft));
        AtlasGraphics.Label(new Rect(84f, 184f, 640f, 46f), "Takımını kur. Dünyaya hükmet.", AtlasText(30, false, TextAnchor.MiddleLeft));
        Fill(new Rect(84f, 244f, 644f, 1f), V1Theme.BrassEdge);
        // modalBefore is captured before any button runs. A modal opened by a click in this call
        // is therefore only dimmed and drawn on the next call. Buttons stay disabled while a modal
        // is open or a mandatory update has not been cleared.
        bool enabledBefore = GUI.enabled; bool modalBefore = modal != "";
        GUI.enabled = enabledBefore && !modalBefore && IsMandatoryUpdateCleared();
        if (showPlayOptions) {
            AtlasGraphics.Label(new Rect(84f, 264f, 644f, 50f), "Seferini seç", AtlasText(38, true, TextAnchor.MiddleLeft));
            if (AtlasMenuCard(new Rect(84f, 332f, 644f, 134f), "Arkadaşlarınla çevrimiçi", "PC ve Android · oda koduyla birlikte oyna", "wifi", true)) TriggerMenuOptionOnline();
            if (AtlasMenuCard(new Rect(84f, 488f, 644f, 134f), "Aynı cihazda oyna", "1v1 · 2v2 · 3v3 · bilgisayar veya arkadaşların", "users")) TriggerMenuOptionSameDevice();
            if (AtlasAction(new Rect(84f, 664f, 644f, 96f), "Ana menüye dön", false, true, 32)) TriggerMenuBackToMain();
        } else {
            if (AtlasMenuCard(new Rect(84f, 268f, 644f, 120f), "Oyna", "Yeni bir sefer başlat", "play", true)) TriggerMenuOynaChoice();
            // An online session takes priority over a local save for the card text. The card is
            // enabled only when at least one of the two exists.
            bool onlineSaved = OnlineSessionStorage.HasPendingSession(out var session, out int remaining);
            bool localSaved = cachedSaveExists;
            string saved = onlineSaved ? "Çevrimiçi maçına dön" : localSaved ? "Maçına devam et" : "Henüz kayıtlı maç yok";
            string savedDetail = onlineSaved ? "Oda " + session.roomCode + " · " + remaining + " sn" : localSaved ? cachedSaveCaption : "İlk maçını Oyna ile başlatabilirsin.";
            if (AtlasMenuCard(new Rect(84f, 408f, 644f, 120f), saved, savedDetail, "history", false, onlineSaved || localSaved)) {
                // The session is queried again at click time and resumed only if its room code
                // matches the one shown. Otherwise the click falls through to the local save, if
                // there is one.
                if (onlineSaved && OnlineSessionStorage.HasPendingSession(out var activeSession, out _) && activeSession.roomCode == session.roomCode) ResumeSavedOnlineSession(activeSession);
                else if (localSaved) LoadLocalSaveFromMenu();
            }
            // This button appears only when both saves exist, because the card above then resumes
            // the online match and the local save needs its own entry.
            if (onlineSaved && localSaved && AtlasAction(new Rect(84f, 542f, 644f, 54f), "Aynı cihazdaki kayıtlı maçı aç", false, true, 26)) LoadLocalSaveFromMenu();
            if (AtlasAction(new Rect(84f, 610f, 310f, 90f), "Nasıl oynanır", false, true, 30)) OpenHelp();
            if (AtlasAction(new Rect(414f, 610f, 314f, 90f), "Ayarlar", false, true, 32)) OpenSettings();
            // Mobile shows no exit button, so the version-check button takes the full 644 px width
            // there.
            float updateWidth = IsMobilePlatform ? 644f : 438f;
            if (AtlasAction(new Rect(84f, 722f, updateWidth, 86f), "Sürümü denetle", false, true, 30)) TriggerVersionCheck(null);
            if (!IsMobilePlatform && AtlasAction(new Rect(542f, 722f, 186f, 86f), "Çıkış", false, true, 28)) RequestExit();
        }
        GUI.enabled = enabledBefore;
        AtlasGraphics.Label(new Rect(84f, h - 68f, 644f, 40f), AppVersionConfig.FullVersionString, AtlasText(23, false, TextAnchor.MiddleLeft));
        var modeStrip = new Rect(w - 438f, 44f, 394f, 58f); Fill(modeStrip, new Color(0.045f, 0.060f, 0.085f, 0.88f)); AtlasGraphics.Label(modeStrip, "1v1   /   2v2   /   3v3", AtlasText(30, true, TextAnchor.MiddleCenter));
        var promise = new Rect(824f, h - 276f, w - 880f, 196f);
        Fill(promise, new Color(0.045f, 0.060f, 0.085f, 0.9f)); Fill(new Rect(promise.x, promise.y, 4f, promise.height), AtlasAccent);
        AtlasIcon(new Rect(promise.x + 24f, promise.y + 30f, 52f, 52f), "swords", V1Theme.TextPrimary);
        AtlasGraphics.Label(new Rect(promise.x + 96f, promise.y + 18f, promise.width - 118f, 58f), "Her bölge bir karar.", AtlasText(38, true, TextAnchor.MiddleLeft));
        AtlasGraphics.Label(new Rect(promise.x + 24f, promise.y + 92f, promise.width - 48f, 76f), "Cephe kur. Müttefikini destekle.\nDoğru anda hamleni yap.", new GUIStyle(AtlasText(28, false, TextAnchor.MiddleLeft)) { wordWrap = true });
        // The message box shows only while messageUntil lies in the future and no modal was open
        // at the start of the call.
        if (messageUntil > Time.realtimeSinceStartup && !string.IsNullOrEmpty(message) && !modalBefore) { var messageRect = new Rect(824f, h - 408f, w - 880f, 110f); Fill(messageRect, V1Theme.InsetDark); AtlasGraphics.Label(new Rect(messageRect.x + 18f, messageRect.y + 8f, messageRect.width - 36f, 94f), message, new GUIStyle(AtlasText(27, false, TextAnchor.MiddleLeft)) { wordWrap = true }); }
        // The modal is centered at a fixed 800×650, so (w - 800) / 2 and (h - 650) / 2 are its
        // top-left corner.
        if (modalBefore) DrawModal(new Rect((w - 800f) / 2, (h - 650f) / 2, 800, 650), w, h);
    }
    /// <summary>
    /// There are always two columns. In team mode a column holds the players whose Team equals its
    /// index; otherwise it holds only player 0 or player 1. colWidth leaves three 28 px gaps, so a
    /// width of 1200 gives columns of 558.
    /// </summary>
    private void DrawAtlasOverview(bool victory)
    {
        float width = atlasModalSize.x, height = atlasModalSize.y, pad = 28f; float colWidth = (width - 84f) / 2f; int baseFontSize = IsMobilePlatform ? 28 : 25;
        int winner = model.State.winner; string heading = victory ? (model.IsTeamMode ? model.TeamName(winner) : model.PlayerName(winner)) + " kazandı" : "Cephelerin durumu";
        AtlasIcon(new Rect(pad, 20, 100, 100), victory ? "trophy" : "globe", victory ? BattleLayout.SkillBonusGold : AtlasAccent);
        var eyebrow = AtlasText(baseFontSize - 2, true, TextAnchor.MiddleLeft); eyebrow.normal.textColor = AtlasAccent;
        AtlasGraphics.Label(new Rect(152, 14, width - 180, 40), victory ? "SEFER TAMAMLANDI" : "MAÇ RAPORU", eyebrow);
        AtlasGraphics.Label(new Rect(150, 54, width - 178, 74), heading, AtlasText(baseFontSize + 29, true, TextAnchor.MiddleLeft));
        AtlasGraphics.Label(new Rect(pad, 142, width - pad * 2, 56), "Tur " + model.State.turn + "  ·  " + model.PlayerCount + " oyuncu  ·  " + model.Map.regions.Length + " bölge", AtlasText(baseFontSize, false, TextAnchor.MiddleLeft));
        for (int team = 0; team < 2; team++)
        {
            var players = Enumerable.Range(0, model.PlayerCount).Where(p => model.IsTeamMode ? model.Team(p) == team : p == team).ToArray();
            int regions = players.Sum(p => model.Owned(p)); int troops = players.Sum(PlayerTotalTroops); int cards = players.Sum(p => model.Hand(p).Count);
            // The panel height is the modal height minus 356, which reserves room for the header
            // above and the action row below.
            Rect panel = new Rect(pad + team * (colWidth + pad), 218, colWidth, height - 356); bool winTeam = victory && winner == team;
            Fill(panel, V1Theme.CardBg); DrawRectOutline(panel, winTeam ? BattleLayout.SkillBonusGold : V1Theme.BrassEdge, winTeam ? 3 : 1);
            Fill(new Rect(panel.x, panel.y, colWidth, 5), winTeam ? BattleLayout.SkillBonusGold : AtlasAccent);
            string name = model.IsTeamMode ? model.TeamName(team) : model.PlayerName(team);
            AtlasGraphics.Label(new Rect(panel.x + 22, panel.y + 14, colWidth - 44, 56), name, AtlasText(baseFontSize + 9, true, TextAnchor.MiddleLeft));
            if (winTeam) AtlasIcon(new Rect(panel.xMax - 66, panel.y + 18, 42, 42), "crown", BattleLayout.SkillBonusGold);
            string[] values = { regions.ToString(), troops.ToString(), cards.ToString() };
            string[] labels = { "BÖLGE", "ASKER", "KART" };
            // The stat columns share the inner width equally. For example, colWidth 558 gives
            // three columns of (558 - 44) / 3 ≈ 171.3 px each.
            for (int i = 0; i < 3; i++) { float x = panel.x + 22 + i * (colWidth - 44) / 3f; AtlasGraphics.Label(new Rect(x, panel.y + 82, (colWidth - 44) / 3f, 62), values[i], AtlasText(baseFontSize + 25, true, TextAnchor.MiddleLeft)); AtlasGraphics.Label(new Rect(x, panel.y + 140, (colWidth - 44) / 3f, 36), labels[i], AtlasText(baseFontSize - 4, true, TextAnchor.MiddleLeft)); }
            Fill(new Rect(panel.x + 22, panel.y + 188, colWidth - 44, 1), V1Theme.BrassEdge);
            for (int index = 0; index < players.Length; index++)
            {
                // Player rows sit 82 px apart, starting 208 px below the panel top.
                int player = players[index]; float rowY = panel.y + 208 + index * 82;
                GUI.DrawTexture(new Rect(panel.x + 22, rowY + 10, 48, 48), AtlasGraphics.Identity(PlayerColorIndex(player)), ScaleMode.ScaleToFit, true);
                AtlasGraphics.Label(new Rect(panel.x + 86, rowY, colWidth - 110, 38), model.PlayerName(player) + (model.IsBot(player) ? " · Bot" : ""), AtlasText(baseFontSize, true, TextAnchor.MiddleLeft));
                string status = model.IsEliminated(player) ? "Elendi" : model.Owned(player) + " bölge · " + PlayerTotalTroops(player) + " asker";
                var sub = AtlasText(baseFontSize - 3, false, TextAnchor.MiddleLeft); sub.normal.textColor = V1Theme.TextSecondary; AtlasGraphics.Label(new Rect(panel.x + 86, rowY + 38, colWidth - 110, 36), status, sub);
            }
        }
        // Three equal buttons separated by pad gaps: actionWidth = (width - 4·pad) / 3, with an x
        // of pad, 2·pad + actionWidth and 3·pad + 2·actionWidth.
        float actionWidth = (width - pad * 4f) / 3f, actionY = height - 112; string primary = victory ? (isOnlineMatch ? "Odaya dön" : "Yeni maç") : "Kıtalar ve gelir";
        // Outside victory the primary button opens income. After victory it returns to the lobby
        // for online matches and opens a new match otherwise.
        if (AtlasAction(new Rect(pad, actionY, actionWidth, 88), primary, true, true, baseFontSize + 2)) { if (!victory) OpenIncome(); else if (isOnlineMatch) OnlineManager.Instance?.RequestReturnToLobby(); else OpenNewMatch(); }
        if (AtlasAction(new Rect(pad * 2 + actionWidth, actionY, actionWidth, 88), "Maç geçmişi", false, true, baseFontSize + 2)) OpenHistory();
        // Leaving after victory shuts down the network and clears the stored session, so the main
        // menu no longer offers to resume this room. RefreshSaveCache updates the saved-match card
        // before it is drawn.
        if (AtlasAction(new Rect(pad * 3 + actionWidth * 2, actionY, actionWidth, 88), victory ? "Ana menü" : "Haritaya dön", false, true, baseFontSize + 2)) { if (!victory) { CloseModal(); } else { if (isOnlineMatch) { OnlineManager.Instance?.ShutdownNetwork(); OnlineSessionStorage.ClearSession(); } isOnlineMatch = false; screenState = ScreenState.MainMenu; modal = ""; previousModal = ""; showPlayOptions = false; RefreshSaveCache(); } }
    }

    private void PlayCue(GameCue cue) { if (gameAudio != null) gameAudio.Play(cue, preferences.soundVolume); }
    /// <summary>
    /// Once a winner exists the victory cue replaces whichever movement cue the kind would select.
    /// </summary>
    private void PlayMovementCue(FeedbackKind kind) { PlayCue(model.State.winner >= 0 ? GameCue.Victory : kind == FeedbackKind.Conquest ? GameCue.Capture : kind == FeedbackKind.Transfer ? GameCue.Transfer : GameCue.Place); }
    /// <summary>
    /// A non-negative override takes precedence over the online manager's index. Without a manager
    /// the result is -1, which matches no player.
    /// </summary>
    private int LocalOnlinePlayer => OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride : OnlineManager.Instance != null ? OnlineManager.Instance.MyPlayerIndex : -1;
    /// <summary>
    /// advanceSource and advanceTarget must both be above 0, so region 0 never counts as a pending
    /// advance. Online, only the client whose local player is the current player owns the advance.
    /// </summary>
    public bool OwnsCaptureAdvance => model?.State != null && model.State.winner < 0 && model.State.phase == Phase.Attack && model.State.advanceSource > 0 && model.State.advanceTarget > 0 && !model.IsBot(model.State.player) && (!isOnlineMatch || LocalOnlinePlayer == model.State.player);
    /// <summary>
    /// Offline this equals OwnsCaptureAdvance. Online it also requires a live connection with no
    /// move still awaiting confirmation.
    /// </summary>
    public bool CanSubmitCaptureAdvance => OwnsCaptureAdvance && (!isOnlineMatch || !HasPendingOnlineMove && !isOnlineDisconnected && !isReconnecting && OnlineManager.Instance != null && OnlineManager.Instance.ConnectionStatus == OnlineConnectionStatus.Connected);

    /// <summary>
    /// Does nothing until the battle modal has a resolved battle. Rolling turns into Result at
    /// battleRevealAt, and nothing further happens before battleResultUntil. After that, a winner
    /// opens the victory modal, a human capture opens the advance modal, and other cases fall
    /// through below.
    /// </summary>
    public void UpdateBattlePresentation()
    {
        if (modal != "battle" || battle == null) return;
        if (battleFlow == BattleFlowState.Rolling && Time.unscaledTime >= battleRevealAt) battleFlow = BattleFlowState.Result;
        if (battleFlow != BattleFlowState.Result || Time.unscaledTime < battleResultUntil) return;
        if (model.State.winner >= 0) { PlayCue(GameCue.Victory); previousModal = ""; modal = "victory"; return; }
        if (OwnsCaptureAdvance) { OpenCaptureAdvance(); return; }
        // Only a local bot conqueror advances by itself. Any other case closes the battle modal,
        // except the classic modal while its "TEKRAR ZAR AT" can repeat the attack.
        if (!isOnlineMatch && battle.captured && model.State.advanceSource > 0 && model.IsBot(model.State.player))
        {
            // Worked numbers: if the source has 12 troops and its strongest enemy neighbor has 5,
            // requiredSource is 6. If the conquered target borders an enemy, extra is
            // min(AdvanceMaximum, 6); otherwise extra is 0. With no enemy next to the source,
            // DefaultIfEmpty gives requiredSource 1.
            bool bordersEnemy = model.Region(battle.target).neighbors.Any(n => model.IsEnemy(n));
            int requiredSource = Math.Max(1, model.Region(battle.source).neighbors.Where(n => model.IsEnemy(n)).Select(n => model.State.troops[n]).DefaultIfEmpty(0).Max() + 1);
            int extra = bordersEnemy ? Math.Min(model.AdvanceMaximum, Math.Max(0, model.State.troops[battle.source] - requiredSource)) : 0;
            // The modal is cleared and deferred feedback started only when Action reports that the
            // advance succeeded.
            if (Action(() => model.FinishCaptureAdvance(extra))) { modal = ""; previousModal = ""; StartDeferredFeedback(); }
        }
        else if (AtlasGraphics.Available || !CanTriggerRepeatAttack()) CloseModal();
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so connection problems are reported
    /// before turn, phase or selection issues. A null result means the fortify can be sent.
    /// </summary>
    public string FortifyBlockReason()
    {
        MatchState s = model?.State;
        if (s == null) return "Maç henüz hazır değil.";
        if (isOnlineMatch && (isOnlineDisconnected || isReconnecting || OnlineManager.Instance == null || OnlineManager.Instance.ConnectionStatus != OnlineConnectionStatus.Connected)) return "Bağlantı bekleniyor. Hamlen gönderilmedi.";
        if (isOnlineMatch && !IsOnlineMyTurn()) return model.PlayerName(s.player) + " oyuncusunun sırası.";
        if (HasPendingOnlineMove && isOnlineMatch) return "Aktarım onayı bekleniyor. Aynı hamleyi tekrar göndermene gerek yok.";
        if (ComputerTurn) return "Bilgisayarın hamlesi bekleniyor.";
        if (s.winner >= 0) return "Maç sona erdi.";
        if (s.phase != Phase.Fortify) return "Önce takviye aşamasına geç.";
        if (s.fortified) return "Bu tur aktarım yapıldı. Turu bitirebilirsin.";
        // Indices at or below 0 count as no selection, which matches the -1 that
        // ClearTroopSelection stores.
        if (selected <= 0) return "Önce en az 2 askeri olan kendi bölgeni kaynak seç.";
        if (target <= 0) return "Şimdi asker göndermek istediğin kendi veya müttefik bölgesini seç.";
        string error = model.FortifyError(selected, target);
        if (error != null) return error;
        int max = model.MaxFortifyAmount(selected, target);
        // Example: if MaxFortifyAmount returns 4, an amount of 0 or 5 is rejected with a message
        // naming 4.
        if (amount < 1 || amount > max) return "Bu hedefe en fazla " + max + " asker aktarabilirsin.";
        return null;
    }

    /// <summary>
    /// Resets source and target to -1, amount to its minimum of 1, and clears the touch-inspected
    /// region.
    /// </summary>
    public void ClearTroopSelection() { selected = target = -1; amount = 1; touchInspectedRegion = -1; }
}
}
