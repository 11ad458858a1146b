/*
 * Draws the right-hand action sidebar of the game screen with Unity's immediate-mode GUI, so it
 * runs on every GUI pass and rebuilds its styles and text from the current match state each time.
 * It picks one of three mutually exclusive views: a finished-match panel, a read-only spectator
 * panel while another player acts, or the controls for the current phase (Draft, Attack or
 * Fortify). The phase views read and write the shared selection fields `selected`, `target` and
 * `amount`, and send player actions through matching CanTrigger/TryTrigger pairs. Online
 * connection and pending-move state only change the hint text and a few enabled flags; the model's
 * rules decide everything else.
 */
using System;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex {
  public partial class WorldGame : MonoBehaviour {
    /// <summary>
    /// Called with the sidebar area and the screen width and height; every layout helper takes `w`
    /// and `h` so the sidebar stays anchored to the right edge at any resolution.
    /// </summary>
    void DrawV1ActionSidebar(Rect area, float w, float h) {
      GUI.Box(area, GUIContent.none, v1Panel);
      DrawRectOutline(area, new Color32(140, 121, 83, 255), 1.2f);
      MatchState state = model.State;
      // Always false in an offline match; online, a missing `OnlineManager` counts as a lost
      // connection just as an explicit disconnect or reconnect flag does. In the phase views it
      // only picks the hint text, and it also gates the offline series-attack button.
      bool disconnected = isOnlineMatch && (isOnlineDisconnected || isReconnecting || OnlineManager.Instance == null || !OnlineManager.Instance.IsConnected);
      // The finished-match view wins over every other view and returns early, so no phase controls
      // appear once a winner exists.
      if (IsMatchFinishedSidebarActive) {
        GUIStyle title = new GUIStyle(v1Heading) { alignment = TextAnchor.MiddleLeft, fontSize = 25, fontStyle = FontStyle.Bold };
        title.normal.textColor = GameplayLayout.MetalGold;
        AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), "MAÇ BİTTİ", title);
        GUIStyle winText = new GUIStyle(v1Body) { alignment = TextAnchor.MiddleLeft, fontSize = 15 };
        winText.normal.textColor = GameplayLayout.TextSecondary;
        // In team mode `state.winner` is read as a team index and shown by team name; otherwise it
        // is read as a player index.
        string winner = model.IsTeamMode ? model.TeamName(state.winner) + " kazandı!" : Player(state.winner) + " kazandı!";
        AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), winner, winText);
        Rect winCard = new Rect(w - 376, 220, 328, 80);
        Fill(winCard, new Color32(10, 38, 48, 255));
        DrawRectOutline(winCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1);
        GUIStyle stats = new GUIStyle(v1Body) { alignment = TextAnchor.MiddleCenter, fontSize = 16 };
        stats.normal.textColor = GameplayLayout.TextPrimary;
        // The turn count comes straight from the final state, so it shows the turn on which the
        // match ended.
        AtlasGraphics.Label(winCard, state.turn + " turda dünyayı fethetti.", stats);
        // Clearing `previousModal` keeps the summary modal from returning to a modal that was open
        // earlier; online matches open the "victory" modal and offline matches open "overview".
        if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), "MAÇ ÖZETİ", v1BtnGold)) {
          PlayCue(GameCue.Select);
          previousModal = "";
          modal = isOnlineMatch ? "victory" : "overview";
        }
        if (isOnlineMatch) {
          if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Odaya dön", v1BtnCoral)) {
            PlayCue(GameCue.Select);
            // The null-conditional call means the click does nothing if the online manager is
            // already gone.
            OnlineManager.Instance?.RequestReturnToLobby();
          }
          if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "ODADAN AYRIL", v1BtnDark)) {
            PlayCue(GameCue.Select);
            // The network is shut down first, and then the local state is reset so the next frame
            // draws the main menu with no modal and the play options collapsed.
            OnlineManager.Instance?.ShutdownNetwork();
            isOnlineMatch = false; showPlayOptions = false; screenState = ScreenState.MainMenu; modal = "";
          }
        } else {
          if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Yeni maç başlat", v1BtnCoral)) {
            // The setup work runs as a callback passed to `RequestGuardedEntry` together with
            // `true`, so nothing here changes the screen directly.
            RequestGuardedEntry(() => {
              PlayCue(GameCue.Select);
              // Pre-fills the setup screen with the finished match's player names; the
              // null-conditional chain falls back to a fixed default name when the model, the
              // state or the name is missing or empty.
              setupPlayer1Name = !string.IsNullOrEmpty(model?.State?.player1Name) ? model.State.player1Name : "Elif";
              setupPlayer2Name = !string.IsNullOrEmpty(model?.State?.player2Name) ? model.State.player2Name : "Kerem";
              screenState = ScreenState.Setup;
            }, true);
          }
          if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "ANA MENÜ", v1BtnDark)) { PlayCue(GameCue.Select); screenState = ScreenState.MainMenu; showPlayOptions = false; modal = ""; }
        }
        return;
      }
      // Shown while someone other than the local player acts; every control in this view is drawn
      // disabled and the method returns before any phase logic runs.
      if (IsSpectatorSidebarActive) {
        // `state.player` is the player whose turn it is, not the local viewer.
        int actor = state.player;
        string name = model.PlayerName(actor);
        bool isBot = model.IsBot(actor);
        GUIStyle spectateTitle = new GUIStyle(v1Heading) { alignment = TextAnchor.MiddleLeft, fontSize = 25, fontStyle = FontStyle.Bold };
        spectateTitle.normal.textColor = GameplayLayout.MetalGold;
        AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), name.ToUpper(), spectateTitle);
        GUIStyle spectateStep = new GUIStyle(v1Body) { alignment = TextAnchor.MiddleLeft, fontSize = 15 };
        spectateStep.normal.textColor = GameplayLayout.TextSecondary;
        AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), (isBot ? "BOT" : "OYUNCU") + " TURU", spectateStep);
        Rect card = new Rect(w - 376, 220, 328, 100);
        Fill(card, new Color32(10, 38, 48, 255));
        DrawRectOutline(card, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1);
        Fill(new Rect(card.x + 16, card.y + 16, 16, 16), PlayerColor(actor));
        GUIStyle spectateName = new GUIStyle(v1Heading) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        spectateName.normal.textColor = GameplayLayout.TextPrimary;
        AtlasGraphics.Label(new Rect(card.x + 42, card.y + 12, card.width - 54, 24), name, spectateName);
        GUIStyle spectateDetail = new GUIStyle(v1Small) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        // Team 0 is shown in the red team colour only in team mode; every other case, including
        // free-for-all players, uses the blue colour.
        spectateDetail.normal.textColor = model.IsTeamMode && model.Team(actor) == 0 ? V1Theme.RedTeam : V1Theme.BlueTeam;
        AtlasGraphics.Label(new Rect(card.x + 42, card.y + 38, card.width - 54, 20), (isBot ? "BOT · " : "İNSAN · ") + (model.IsTeamMode ? model.TeamName(model.Team(actor)) : "OYUNCU"), spectateDetail);
        // Unscaled time keeps the animation running even when `Time.timeScale` is zero. The count
        // steps 2.5 times per second and wraps modulo 4, giving 0 to 3 dots; for example, at 1.0 s
        // the value is (int)2.5 % 4 = 2 dots, and the cycle repeats every 1.6 s.
        int dots = (int)(Time.unscaledTime * 2.5f) % 4;
        string animatedDots = new string('.', dots);
        GUIStyle thinking = new GUIStyle(v1Body) { alignment = TextAnchor.MiddleLeft, fontSize = 14, fontStyle = FontStyle.Normal };
        thinking.normal.textColor = GameplayLayout.MetalGold;
        AtlasGraphics.Label(new Rect(card.x + 16, card.y + 66, card.width - 32, 22), isBot ? name + " oynuyor" + animatedDots : name + " düşünüyor" + animatedDots, thinking);

        GUIStyle hint = new GUIStyle(v1Body) { fontSize = 14, wordWrap = true, alignment = TextAnchor.MiddleLeft };
        hint.normal.textColor = GameplayLayout.TextSecondary;
        AtlasGraphics.Label(new Rect(w - 376, 336, 328, 48), "Hamlesini izleyebilirsin.\nAşama: " + PhaseText(), hint);
        // These `AtlasGraphics.Button` results are ignored, so the buttons only mirror the active
        // layout and do nothing when clicked.
        AtlasGraphics.Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), "BEKLENİYOR...", v1BtnDisabled);
        AtlasGraphics.Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Seçimi temizle", v1BtnDisabled);
        GUIStyle reason = new GUIStyle(v1Small) { alignment = TextAnchor.MiddleLeft, fontSize = 13, wordWrap = true };
        reason.normal.textColor = GameplayLayout.TextDisabled;
        AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), "Sıra sana geldiğinde kontroller açılacak.", reason);
        AtlasGraphics.Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), PhaseText().ToUpper(), v1BtnDisabled);
        return;
      }
      // These shared styles are built fresh on each call and used by all three phase views below;
      // the heading wraps and overflows so long phase titles are not cut off.
      GUIStyle heading = new GUIStyle(v1Heading) { alignment = TextAnchor.MiddleLeft, fontSize = 20, fontStyle = FontStyle.Bold, wordWrap = true, clipping = TextClipping.Overflow };
      heading.normal.textColor = GameplayLayout.MetalGold;
      GUIStyle body = new GUIStyle(v1Body) { alignment = TextAnchor.MiddleLeft, fontSize = 15 };
      body.normal.textColor = GameplayLayout.TextSecondary;
      GUIStyle numberStyle = new GUIStyle(v1Heading) { alignment = TextAnchor.MiddleCenter, fontSize = 25, fontStyle = FontStyle.Bold };
      numberStyle.normal.textColor = GameplayLayout.TextPrimary;
      GUIStyle small = new GUIStyle(v1Small) { alignment = TextAnchor.MiddleLeft, fontSize = 13, wordWrap = true };
      small.normal.textColor = GameplayLayout.TextSecondary;
      // Copied from the dark button style so the "All" buttons keep the button look but get a
      // larger font and tighter padding.
      GUIStyle smallBlock = new GUIStyle(v1BtnDark);
      smallBlock.fontSize = 17; smallBlock.padding = new RectOffset(6, 6, 6, 6); smallBlock.alignment = TextAnchor.MiddleCenter;
      // -------- Draft (placement) --------
      if (state.phase == Phase.Draft) {
        // Aid mode applies only when the selected region belongs to a teammate on the same team
        // during team play. Only indices above zero count as a selection throughout this method,
        // and clearing sets -1.
        bool remoteReinforce = selected > 0 && state.owners[selected] != state.player && model.IsTeamMode && model.Team(state.owners[selected]) == model.Team(state.player);
        string draftTitle = model.IsTeamMode ? (remoteReinforce ? "YERLEŞTİRME / MÜTTEFİKE TAKVİYE" : "YERLEŞTİRME / KENDİ BÖLGELERİM") : "YERLEŞTİRME";
        // Titles longer than 20 characters drop to a 17-point font; both team-mode titles are
        // longer than that, and the single-player title uses 22.
        GUIStyle draftStyle = new GUIStyle(heading) { fontSize = draftTitle.Length > 20 ? 17 : 22 };
        AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), draftTitle, draftStyle);
        GUIStyle stepStyle = new GUIStyle(body) { fontStyle = FontStyle.Bold };
        stepStyle.normal.textColor = new Color32(203, 229, 215, 255);
        // In team mode the step line also shows the remaining aid budget out of the full budget,
        // for example 3/5.
        string draftStep = !model.IsTeamMode ? "KALAN ASKER: " + state.reserve : "KALAN ASKER: " + state.reserve + " · YARDIM LİMİTİ: " + model.RemainingDraftAidBudget + "/" + model.DraftAidBudget;
        AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), draftStep, stepStyle);
        
        // Selection card or prompt
        if (selected > 0 && state.owners[selected] == state.player) {
          DrawSidebarRegionCard(GameplayLayout.GetSidebarSourceCardRect(w), "SEÇİLİ BÖLGE · SENİN", model.Region(selected).name, state.troops[selected] + " asker", GameplayLayout.MetalGold, GameplayLayout.MetalGold);
        } else if (remoteReinforce) {
          int owner = state.owners[selected];
          DrawSidebarRegionCard(GameplayLayout.GetSidebarSourceCardRect(w), "MÜTTEFİK BÖLGESİ · P" + (owner + 1), model.Region(selected).name + " (" + model.PlayerName(owner) + ")", state.troops[selected] + " asker", GameplayLayout.MetalGold, GameplayLayout.MetalGold);
        } else {
          string emptyText = model.IsTeamMode ? "Kendi veya müttefik bölgeni seç" : "Kendi bölgeni seç";
          DrawSidebarRegionCard(GameplayLayout.GetSidebarSourceCardRect(w), "SEÇİLİ BÖLGE", emptyText, "—", GameplayLayout.TextMuted, new Color32(65, 92, 97, 255));
        }

        // Amount Selector
        GUIStyle amountLabel = new GUIStyle(v1Small) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        amountLabel.normal.textColor = GameplayLayout.MetalGold;
        string amountHeading = remoteReinforce ? "MÜTTEFİKE GÖNDERİLECEK ASKER" : "YERLEŞTİRİLECEK MİKTAR";
        AtlasGraphics.Label(GameplayLayout.GetDraftAmountLabelRect(w), amountHeading, amountLabel);
        // The cap is the most that can legally go to the selection. For aid, it is the smallest of
        // reserve, remaining aid budget and room left under the army cap. For the player's own
        // region, it is the smaller of reserve and room. With no usable selection, it is the
        // reserve. Example: reserve 5, army cap 30, region holds 28 → cap 2; as aid with a
        // remaining budget of 1 → cap 1.
        int amountCap = remoteReinforce ? Math.Min(state.reserve, Math.Min(model.RemainingDraftAidBudget, model.EffectiveArmyCap - state.troops[selected])) : selected > 0 && state.owners[selected] == state.player ? Math.Min(state.reserve, model.EffectiveArmyCap - state.troops[selected]) : state.reserve;
        // `amount` persists across frames and phases, so it is clamped on every pass. The upper
        // bound is at least 1, so `amount` never drops below 1 even when the cap is zero or
        // negative; the plus and "All" buttons stay disabled in that case because `amount` is not
        // below the cap.
        amount = Mathf.Clamp(amount, 1, Math.Max(1, amountCap));
        if (V1Button(GameplayLayout.GetDraftAmountMinusRect(w), "−", v1BtnDark, amount > 1)) amount--;
        Rect valBox = GameplayLayout.GetDraftAmountValueRect(w);
        Fill(valBox, new Color32(24, 58, 65, 255));
        DrawRectOutline(valBox, GameplayLayout.MetalGold, 1.2f);
        AtlasGraphics.Label(valBox, amount.ToString(), numberStyle);
        if (V1Button(GameplayLayout.GetDraftAmountPlusRect(w), "+", v1BtnDark, amount < amountCap)) amount++;
        // Jumps straight to the cap, again never below 1.
        if (V1Button(GameplayLayout.GetDraftAmountAllRect(w), "Tümü", smallBlock, amount < amountCap)) amount = Math.Max(1, amountCap);

        // Target Preview
        GUIStyle prevText = new GUIStyle(body) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
        prevText.normal.textColor = GameplayLayout.TextSecondary;
        AtlasGraphics.Label(GameplayLayout.GetDraftPreviewHeaderRect(w), remoteReinforce ? "Yardım sonrası" : "Yerleştirme sonrası", prevText);
        GUIStyle highText = new GUIStyle(body) { fontSize = 18, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
        highText.normal.textColor = GameplayLayout.TextPrimary;
        // Preview only; the region's real troop count changes only when the trigger below
        // succeeds.
        string troopPreview = selected > 0 ? "Bölgedeki asker: " + state.troops[selected] + " → " + (state.troops[selected] + amount) : "Bölgedeki asker: —";
        AtlasGraphics.Label(GameplayLayout.GetDraftPreviewTroopsRect(w), troopPreview, highText);
        GUIStyle remainingText = new GUIStyle(body) { fontSize = 16, alignment = TextAnchor.MiddleLeft };
        remainingText.normal.textColor = GameplayLayout.TextSecondary;
        // The remaining-reserve preview is floored at zero so it never shows a negative number.
        string reservePreview = remoteReinforce ? "Bu askerler senin " + state.reserve + " kişilik takviyenden düşecek." : "Kalan yerleştirme: " + state.reserve + " → " + Math.Max(0, state.reserve - amount);
        AtlasGraphics.Label(GameplayLayout.GetDraftPreviewReserveRect(w), reservePreview, remainingText);

        // Action triggers
        bool draftEnabled = remoteReinforce ? CanTriggerDraftAid() : CanTriggerPlace();
        string draftAction = remoteReinforce ? amount + " ASKER BAĞIŞLA" : amount + " ASKER YERLEŞTİR";
        if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), draftAction, draftEnabled ? v1BtnCoral : v1BtnDisabled, draftEnabled)) {
          if (remoteReinforce) TryTriggerDraftAid(); else TryTriggerPlace();
        }
        // Clearing sets `selected` to -1; `amount` is kept and is re-clamped on the next pass.
        if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Seçimi temizle", v1BtnDark)) { selected = -1; PlayCue(GameCue.Select); }

        // Disabled Reason
        GUIStyle warning = new GUIStyle(small) { alignment = TextAnchor.MiddleLeft, fontSize = 13, wordWrap = true };
        warning.normal.textColor = GameplayLayout.TextSecondary;
        // The hint follows a fixed priority: connection loss, then a pending online move (with a
        // non-empty `pendingCommandId` meaning the result is still being verified), then a forced
        // card trade, then reserve that can no longer fit anywhere, then reserve still to place,
        // and finally the ready-to-attack message.
        string draftReason = disconnected ? "(Bağlantı bekleniyor)" : HasPendingOnlineMove ? (!string.IsNullOrEmpty(pendingCommandId) ? "(Hamle sonucu doğrulanıyor…)" : "(Hamle sunucuda onaylanıyor)") : model.MustTrade ? "5 kartın var! Saldırıya geçmeden önce takas yapmalısın." : (state.reserve > 0 && model.TotalRemainingDraftCapacity(state.player) == 0) ? "Tüm bölgelerin asker sınırında (" + model.EffectiveArmyCap + "). Yerleştirilemeyen " + state.reserve + " takviye bu tur kullanılamayacak." : state.reserve > 0 ? "Önce kalan askerlerini yerleştir." : "Tüm askerler yerleştirildi. Saldırıya geçebilirsin.";
        AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), draftReason, warning);

        // When reserve remains but every owned region is at the army cap, normal advancing would
        // be impossible, so the advance slot is replaced by a button that discards the unusable
        // reserve and moves on.
        if (state.reserve > 0 && model.TotalRemainingDraftCapacity(state.player) == 0) {
          bool discardEnabled = CanTriggerDiscardReserve();
          if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "KULLANILAMAYAN TAKVİYEYİ BIRAK VE DEVAM ET", discardEnabled ? v1BtnCoral : v1BtnDisabled, discardEnabled)) {
            TryTriggerDiscardReserve();
          }
        } else {
          bool advanceEnabled = CanTriggerAdvancePhase();
          if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "SALDIRIYA GEÇ", advanceEnabled ? v1BtnCoral : v1BtnDisabled, advanceEnabled)) {
            TryTriggerAdvancePhase();
          }
        }
        
      } 
      // -------- Attack --------
      else if (state.phase == Phase.Attack) {
        // A nonzero `advanceSource` means a conquest's troop split is still open; this view
        // replaces the normal attack controls and returns early until the split is finished.
        if (state.advanceSource > 0) {
          AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), "FETİH", heading);
          AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), "ASKER DAĞILIMINI TAMAMLA", body);
          Rect sourceCard = BattleLayout.GetAdvanceSidebarSourceCardRect(w);
          DrawSidebarRegionCard(sourceCard, "KAYNAK · SENİN BÖLGEN", model.Region(state.advanceSource).name, state.troops[state.advanceSource] + " asker", GameplayLayout.MetalGold, GameplayLayout.MetalGold);
          Rect targetCard = BattleLayout.GetAdvanceSidebarTargetCardRect(w);
          DrawSidebarRegionCard(targetCard, "YENİ BÖLGEN", model.Region(state.advanceTarget).name, state.troops[state.advanceTarget] + " asker", GameplayLayout.MetalGold, GameplayLayout.MetalGold);
          // Falls back to the basic `label` style when the themed body style has not been created
          // yet; the buttons below use the same fallback to `button`.
          GUIStyle reason = new GUIStyle((v1Body != null) ? v1Body : label) { fontSize = 15, alignment = TextAnchor.MiddleLeft, wordWrap = true };
          reason.normal.textColor = GameplayLayout.TextSecondary;
          // Uses the count from the live battle when it targets the same region; otherwise it
          // shows the target's current troop count.
          int moveAmount = battle != null && battle.target == state.advanceTarget ? battle.moved : state.troops[state.advanceTarget];
          string message = model.Region(state.advanceTarget).name + " bölgesine " + moveAmount + " asker geçti.\nİstersen ek asker gönderebilirsin.";
          AtlasGraphics.Label(new Rect(w - 376, 420, 328, 60), message, reason);
          if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), "ASKERLERİ DÜZENLE", ((v1BtnCoral != null) ? v1BtnCoral : button))) {
            OpenCaptureAdvance();
          }
          if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Bu dağılımla devam", ((v1BtnDark != null) ? v1BtnDark : button))) {
            // Passing 0 accepts the current split without sending extra troops.
            CompleteCaptureAdvance(0);
          }
          AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), "Kaynakta en az 1 asker kalır.", small);
          // The result is ignored; the button only shows that advancing is blocked until the split
          // is done.
          AtlasGraphics.Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "ÖNCE DAĞILIMI TAMAMLA", ((v1BtnDisabled != null) ? v1BtnDisabled : button));
          return;
        }
        // Drops a stale target, for example one the player now owns or one the model no longer
        // accepts from the current source.
        if (target > 0) {
          if (state.owners[target] == state.player || model.AttackError(selected, target) != null) target = -1;
        }
        // After the reset above, `target` is either -1 or a target the model accepts; this flag
        // drives the step text, the target card and the dice counts.
        bool hasValidTarget = target > 0 && state.owners[target] != state.player && model.AttackError(selected, target) == null;

        AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), "SALDIRI", heading);
        // The step shown follows the selection: no source is step 1, a source without a valid
        // target is step 2, and both together is step 3.
        string stepText = (selected > 0) ? (hasValidTarget ? "3. ADIM · SALDIRIYI BAŞLAT" : "2. ADIM · HEDEF BÖLGE SEÇ") : "1. ADIM · KAYNAK BÖLGE SEÇ";
        AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), stepText, body);

        if (selected > 0 && state.owners[selected] == state.player) {
          DrawSidebarRegionCard(GameplayLayout.GetSidebarSourceCardRect(w), "KAYNAK · SENİN BÖLGEN", model.Region(selected).name, state.troops[selected] + " asker", GameplayLayout.MetalGold, GameplayLayout.MetalGold);
        } else {
          DrawSidebarRegionCard(GameplayLayout.GetSidebarSourceCardRect(w), "KAYNAK · SENİN BÖLGEN", "En az 2 askerli bölgeni seç", "—", GameplayLayout.TextMuted, new Color32(65, 92, 97, 255));
        }

        if (hasValidTarget) {
          string targetOwner = "HEDEF · " + (model.IsBot(state.owners[target]) ? "BOT " : "") + model.PlayerName(state.owners[target]).ToUpper();
          DrawSidebarRegionCard(GameplayLayout.GetSidebarTargetCardRect(w), targetOwner, model.Region(target).name, state.troops[target] + " asker", GameplayLayout.TargetCoral, GameplayLayout.TargetCoral);
        } else {
          string emptyMsg = (selected > 0) ? "Komşu bir rakip bölge seç" : "Önce kaynak bölge seç";
          DrawSidebarRegionCard(GameplayLayout.GetSidebarTargetCardRect(w), "HEDEF BÖLGE", emptyMsg, "—", GameplayLayout.TextMuted, new Color32(65, 92, 97, 255));
        }

        // Dice and Forecast Boxes
        int attackerDice = (selected > 0 && hasValidTarget) ? Math.Min(3, state.troops[selected] - 1) : 0;
        int defenderDice = (selected > 0 && hasValidTarget) ? Math.Min(2, state.troops[target]) : 0;
        DrawAttackDiceBox(GameplayLayout.GetAttackDiceBoxRect(w), attackerDice, defenderDice);
        DrawAttackForecastBox(GameplayLayout.GetAttackForecastBoxRect(w), attackerDice, defenderDice);

        // Triggers
        bool canAttack = CanTriggerAttack();
        if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), "ZAR AT", canAttack ? v1BtnCoral : v1BtnDisabled, canAttack)) {
          TryTriggerAttack();
        }

        // Online matches get a single clear button; offline matches split the slot between series
        // attack and clear.
        if (isOnlineMatch) {
          if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Seçimi temizle", v1BtnDark)) { selected = target = -1; PlayCue(GameCue.Select); }
        } else {
          // A series attack needs the source to hold at least two more troops than the target: 7
          // against 5 qualifies, 6 against 5 does not.
          bool canSeries = selected > 0 && hasValidTarget && state.troops[selected] >= state.troops[target] + 2 && !disconnected;
          if (V1Button(GameplayLayout.GetSidebarSecondaryLeftRect(w, h), "Seri saldırı", canSeries ? v1BtnDark : v1BtnDisabled, canSeries)) {
            StartSeriesBattle(selected, target);
          }
          if (V1Button(GameplayLayout.GetSidebarSecondaryRightRect(w, h), "Temizle", v1BtnDark)) { selected = target = -1; PlayCue(GameCue.Select); }
        }

        // Disabled Reason
        string conquestText = model.MaxConquestsPerTurn > 0 ? " · Bu tur fetih: " + model.ConquestCountThisTurn + "/" + model.MaxConquestsPerTurn : "";
        // Same connection and pending-move priority as the draft hint; after those, reaching the
        // conquest limit takes precedence over the default note about dice and odds.
        string attackReason = disconnected ? "(Bağlantı bekleniyor)" : HasPendingOnlineMove ? (!string.IsNullOrEmpty(pendingCommandId) ? "(Hamle sonucu doğrulanıyor…)" : "(Hamle sunucuda onaylanıyor)") : (model.MaxConquestsPerTurn > 0 && model.ConquestCountThisTurn >= model.MaxConquestsPerTurn) ? "Bu tur fetih sınırına (" + model.MaxConquestsPerTurn + ") ulaşıldı." + conquestText : "Kaynakta en az 1 asker kalır.\nOlasılıklar yalnız tek atış içindir." + conquestText;
        AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), attackReason, small);

        bool advanceAttackEnabled = CanTriggerAdvancePhase();
        if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "TAKVİYEYE GEÇ", advanceAttackEnabled ? v1BtnCoral : v1BtnDisabled, advanceAttackEnabled)) {
          TryTriggerAdvancePhase();
        }
      } 
      // -------- Fortify --------
      else if (state.phase == Phase.Fortify) {
        // Distant transfers and normal connected transfers get different titles and a different
        // hint below.
        bool distantTransfer = selected > 0 && target > 0 && model.IsDistantFortify(selected, target);
        string fortifyTitle = (selected > 0 && target > 0) ? (distantTransfer ? "TAKVİYE / UZAK NAKİL" : "TAKVİYE / KARA AKTARIMI") : "TAKVİYE";
        // Titles longer than 16 characters use an 18-point font; both two-part titles are longer
        // than that.
        GUIStyle fortifyHeadingStyle = new GUIStyle(heading) { fontSize = fortifyTitle.Length > 16 ? 18 : 22 };
        AtlasGraphics.Label(GameplayLayout.GetSidebarTitleRect(w), fortifyTitle, fortifyHeadingStyle);
        // A completed fortify for the turn overrides the step counter regardless of the current
        // selection.
        string fortifyStep = state.fortified ? "AKTARIM TAMAMLANDI" : (selected > 0 && target > 0) ? "3. ADIM · ASKER MİKTARINI AKTAR" : (selected > 0) ? "2. ADIM · HEDEF DOST BÖLGEYİ SEÇ" : "1. ADIM · KAYNAK BÖLGE SEÇ";
        AtlasGraphics.Label(GameplayLayout.GetSidebarStepRect(w), fortifyStep, body);

        // Origin / source card
        if (selected > 0 && state.owners[selected] == state.player) {
          DrawSidebarRegionCard(GameplayLayout.GetSidebarSourceCardRect(w), "KAYNAK · SENİN BÖLGEN", model.Region(selected).name, state.troops[selected] + " asker", GameplayLayout.MetalGold, GameplayLayout.MetalGold);
        } else {
          DrawSidebarRegionCard(GameplayLayout.GetSidebarSourceCardRect(w), "KAYNAK · SENİN BÖLGEN", "En az 2 askerli bölgeni seç", "—", GameplayLayout.TextMuted, new Color32(65, 92, 97, 255));
        }

        // Destination card
        if (selected > 0 && target > 0 && model.FortifyError(selected, target) == null) {
          int targetOwner = state.owners[target];
          // A destination owned by another player is treated as support to an ally and gets the
          // gold accent instead of teal.
          bool aidTransfer = targetOwner != state.player;
          string destinationTitle = aidTransfer ? "MÜTTEFİKE DESTEK" : "HEDEF · SENİN BÖLGEN";
          string destinationOwner = aidTransfer ? "P" + (targetOwner + 1) + " " + model.PlayerName(targetOwner) + " · " + model.Region(target).name : model.Region(target).name;
          // Preview of the target after the move, using the clamped `amount`.
          string destinationText = state.troops[target] + " → " + (state.troops[target] + amount) + " asker";
          Color destinationAccent = aidTransfer ? GameplayLayout.MetalGold : GameplayLayout.FortifyTeal;
          DrawSidebarRegionCard(GameplayLayout.GetSidebarTargetCardRect(w), destinationTitle, destinationOwner, destinationText, destinationAccent, destinationAccent);
        } else {
          string emptyMsg = (selected > 0) ? (model.IsTeamMode ? "Bağlantılı dost bölge seç" : "Bağlantılı bir kendi bölgende seç") : "Önce kaynak bölge seç";
          DrawSidebarRegionCard(GameplayLayout.GetSidebarTargetCardRect(w), "HEDEF BÖLGE", emptyMsg, "—", GameplayLayout.TextMuted, new Color32(65, 92, 97, 255));
        }

        // Amount Selector
        int fortifyCap = (selected > 0 && target > 0) ? model.MaxFortifyAmount(selected, target) : ((selected > 0 && state.owners[selected] == state.player) ? Math.Max(0, state.troops[selected] - 1) : 0);
        amount = Mathf.Clamp(amount, 1, Math.Max(1, fortifyCap));
        if (V1Button(GameplayLayout.GetFortifyAmountMinusRect(w), "−", v1BtnDark, amount > 1)) amount--;
        Rect valBoxFortify = GameplayLayout.GetFortifyAmountValueRect(w);
        Fill(valBoxFortify, new Color32(24, 58, 65, 255));
        DrawRectOutline(valBoxFortify, GameplayLayout.MetalGold, 1.2f);
        AtlasGraphics.Label(valBoxFortify, amount.ToString(), numberStyle);
        if (V1Button(GameplayLayout.GetFortifyAmountPlusRect(w), "+", v1BtnDark, amount < fortifyCap)) amount++;
        if (V1Button(GameplayLayout.GetFortifyAmountAllRect(w), "Tümü", smallBlock, amount < fortifyCap)) amount = Math.Max(1, fortifyCap);

        // Action triggers
        bool canFortify = CanTriggerFortify();
        // Decides the button label only; whether the move is allowed comes from
        // `CanTriggerFortify`.
        bool targetIsHelp = selected > 0 && target > 0 && state.owners[target] != state.player;
        string fortifyAction = targetIsHelp ? "MÜTTEFİKE AKTAR" : "ASKER AKTAR";
        if (V1Button(GameplayLayout.GetSidebarPrimaryActionRect(w, h), fortifyAction, canFortify ? v1BtnCoral : v1BtnDisabled, canFortify)) {
          TryTriggerFortify();
        }
        if (isOnlineMatch) { if (V1Button(GameplayLayout.GetSidebarSecondarySingleRect(w, h), "Seçimi temizle", v1BtnDark)) { selected = target = -1; PlayCue(GameCue.Select); } }
        else {
          // The route view is offered only for a pair the model accepts.
          bool canRoute = selected > 0 && target > 0 && model.FortifyError(selected, target) == null;
          if (V1Button(GameplayLayout.GetSidebarSecondaryLeftRect(w, h), "Rota", canRoute ? v1BtnDark : v1BtnDisabled, canRoute)) OpenTransferRoute();
          if (V1Button(GameplayLayout.GetSidebarSecondaryRightRect(w, h), "Temizle", v1BtnDark)) { selected = target = -1; PlayCue(GameCue.Select); }
        }

        // Disabled Reason
        string fortifyReason = disconnected ? "(Bağlantı bekleniyor)" : HasPendingOnlineMove ? (!string.IsNullOrEmpty(pendingCommandId) ? "(Hamle sonucu doğrulanıyor…)" : "(Hamle sunucuda onaylanıyor)") : state.fortified ? "Bu tur takviye yapıldı." : (selected > 0 && target > 0 && model.FortifyError(selected, target) != null) ? "(" + model.FortifyError(selected, target) + ")" : distantTransfer ? "Uzak nakil: bu tur taşınabilecek en fazla " + fortifyCap + " asker" : targetIsHelp ? "Müttefike destek · Bu turdaki takviye hakkını kullanır." : "İki bağlı bölgen arasında 1 kez aktarım yapabilirsin.";
        AtlasGraphics.Label(GameplayLayout.GetSidebarReasonRect(w, h), fortifyReason, small);

        bool advanceFortifyEnabled = CanTriggerAdvancePhase();
        // In this phase the advance button ends the turn rather than moving to another phase view.
        if (V1Button(GameplayLayout.GetSidebarAdvancePhaseRect(w, h), "TURU BİTİR", advanceFortifyEnabled ? v1BtnCoral : v1BtnDisabled, advanceFortifyEnabled)) {
          TryTriggerAdvancePhase();
        }
      }
    }
  }
}
