/*
 * Draws the immediate-mode GUI screens of the atlas presentation: the card-trading modal, the
 * teams modal, the mobile main menu, the mobile in-game HUD and the animated attack path on the
 * map, plus two helpers for automated QA runs. Every screen reads the shared `model` and writes
 * shared UI fields such as `modal`, `cardSelection`, `cardInspectIndex`, `selected`, `target`,
 * `amount`, `zoom`, `pan` and `board`. The full-screen methods save `GUI.enabled`, turn it off
 * while a modal is open, and restore it before drawing the modal last, so only the modal stays
 * interactive. Game actions go through `Try…`/`CanTrigger…` helpers or, in online matches, through
 * `SendOnlineMove`.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BraleMex.Online;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame
    {
        /// <summary>
        /// Lays out the hand inside a panel of `atlasModalSize`, using panel-local coordinates. The
        /// body shows one of three views: a single inspected card, an empty-hand message, or a
        /// scrollable grid. A fixed footer holds the selection status, the suggestion button and
        /// the back and trade buttons.
        /// </summary>
        private void DrawAtlasCards()
        {
            float panelW = atlasModalSize.x, panelH = atlasModalSize.y;
            // The font grows with the physical-size scale, but only within 22 to 32 points, so the
            // fixed row heights below still fit the text.
            int textSize = Mathf.Clamp(GameplayLayout.EnsureMinPhysicalFontSize(22, GameplayLayout.CurrentScale), 22, 32);
            var hand = model.Hand(cardViewer);
            // Trading needs the viewer to be the current player, the Draft phase and no winner yet
            // (`winner < 0`). In an online match it also needs our turn, no move awaiting
            // confirmation and a live, non-reconnecting connection. Offline, `!isOnlineMatch`
            // makes the whole online clause true.
            bool canTrade = model.State.player == cardViewer && model.State.phase == Phase.Draft &&
                model.State.winner < 0 && (!isOnlineMatch || (IsOnlineMyTurn() && !HasPendingOnlineMove &&
                    !isOnlineDisconnected && !isReconnecting));
            AtlasGraphics.Label(new Rect(28, 14, panelW - 56, 60), "Kartların · " + hand.Count + " kart",
                AtlasText(textSize + 14, true));
            AtlasGraphics.Label(new Rect(28, 78, panelW - 56, 48), "3 aynı tür veya her türden 1 kart = +" +
                model.NextCardBonus + " asker", AtlasText(textSize));
            string[] names = { "Piyade", "Süvari", "Topçu" };
            // The body starts below the two header labels and is `panelH - 410` tall, so it ends
            // above the footer controls, which begin at `panelH - 248`.
            var body = new Rect(28, 146, panelW - 56, panelH - 410);
            // A stale inspect index (past the end of the hand) does not block anything; the branch
            // is skipped and the grid is drawn instead.
            if (cardInspectIndex >= 0 && cardInspectIndex < hand.Count)
            {
                int card = hand[cardInspectIndex];
                if (card >= 0 && card < 3)
                {
                    GUI.DrawTexture(new Rect(body.x, body.y, body.width * 0.40f, body.height), cardImages[card],
                        ScaleMode.ScaleToFit);
                    AtlasGraphics.Label(new Rect(body.x + body.width * 0.45f, body.y + 24, body.width * 0.52f, 64),
                        names[card], AtlasText(textSize + 14, true));
                    var wrapStyle = AtlasText(textSize); wrapStyle.wordWrap = true;
                    AtlasGraphics.Label(new Rect(body.x + body.width * 0.45f, body.y + 110, body.width * 0.48f, 180),
                        "Her fetih turunun sonunda bir kart kazanırsın. Aynı türden üç kartı veya üç farklı türü birlikte takas ederek asker alabilirsin.",
                        wrapStyle);
                    // Setting the index back to -1 brings the grid back on the next GUI pass.
                    if (AtlasAction(new Rect(body.x + body.width * 0.45f, body.yMax - 100, body.width * 0.48f, 90),
                        "Kartlara dön", false, true, textSize)) cardInspectIndex = -1;
                }
            }
            else if (hand.Count == 0)
            {
                AtlasGraphics.Label(body, "Henüz kartın yok. Bölge fethederek kart kazan.",
                    AtlasText(textSize + 2, false, TextAnchor.MiddleCenter));
            }
            else
            {
                // Column count is at least 2 and at most the number of 320-pixel slots, capped at
                // 5. Example: width 1000 gives floor(3.125) = 3 slots; 5 cards give 3 columns, and
                // 1 card still gives 2.
                int columns = Mathf.Clamp(hand.Count, 2, Mathf.Clamp(Mathf.FloorToInt(body.width / 320f), 2, 5));
                // 28 pixels are kept for the vertical scrollbar. Example: width 1000 with 3
                // columns gives (1000 - 28 - 40) / 3 ≈ 310.7 px per card.
                float gap = 20, cardW = (body.width - 28 - gap * (columns - 1)) / columns;
                // Rows never shrink below 330 px, so a short panel scrolls rather than squeezing
                // the card art.
                float rowH = Mathf.Max(330, body.height - 16);
                // Example: 5 cards in 3 columns need ceil(5/3) = 2 rows, and the scroll content is
                // 2 × (rowH + 20) tall.
                int rows = Mathf.CeilToInt((float)hand.Count / columns);
                cardScrollPos = GUI.BeginScrollView(body, cardScrollPos, new Rect(0, 0, body.width - 28, rows * (rowH + gap)), false, false);
                for (int i = 0; i < hand.Count; i++)
                {
                    // Cards fill row by row: the column is `i % columns` and the row is `i /
                    // columns`.
                    int card = hand[i]; var rect = new Rect((i % columns) * (cardW + gap), (i / columns) * (rowH + gap), cardW, rowH);
                    // `cardSelection` stores positions in the hand, not card types, so two cards
                    // of the same type stay distinct.
                    bool selectedCard = cardSelection.Contains(i);
                    Fill(rect, selectedCard ? V1Theme.BrassEdge : V1Theme.CardBg);
                    AtlasGraphics.Label(new Rect(rect.x + 16, rect.y + 8, rect.width - 32, 48), card >= 0 && card < 3 ? names[card] : "Kart",
                        AtlasText(textSize + 6, true, TextAnchor.MiddleCenter));
                    var art = new Rect(rect.x + 24, rect.y + 66, rect.width - 48, rect.height - 180);
                    if (card >= 0 && card < 3 && cardImages != null) GUI.DrawTexture(art, cardImages[card], ScaleMode.ScaleToFit);
                    // An invisible button over the art switches to the inspect view for this hand
                    // position.
                    if (AtlasGraphics.Button(art, GUIContent.none, GUIStyle.none)) cardInspectIndex = i;
                    // Because `&&` short-circuits, `Remove` runs only on a click. If the index was
                    // already selected it is removed, which toggles it off. Otherwise the body
                    // below tries to add it.
                    if (AtlasAction(new Rect(rect.x + 14, rect.yMax - 104, rect.width - 28, 92),
                        selectedCard ? "Seçildi · kaldır" : "Seç", selectedCard, true, textSize + 2) &&
                        !cardSelection.Remove(i))
                    {
                        // The selection is capped at three; a fourth pick only shows a notice.
                        if (cardSelection.Count < 3) cardSelection.Add(i);
                        else Notify("Takas için tam 3 kart seç.");
                    }
                }
                GUI.EndScrollView();
            }
            // Validity is recomputed each pass from the selected hand positions, so it follows
            // every toggle at once.
            bool canCommit = model.ValidCardSet(cardSelection.ToArray(), cardViewer);
            // A null suggestion means no valid set exists, and the suggestion button is then
            // disabled.
            var suggestion = model.FindCardSet(cardViewer);
            float bw = (panelW - 76) / 2;
            // The valid/invalid suffix appears only when exactly three cards are chosen.
            AtlasGraphics.Label(new Rect(28, panelH - 246, bw, 64), cardSelection.Count + " / 3 seçildi" +
                (cardSelection.Count == 3 ? (canCommit ? " · Geçerli üçlü" : " · Üçlü uygun değil") : ""),
                AtlasText(textSize, true));
            if (AtlasAction(new Rect(48 + bw, panelH - 248, bw, 92), "Uygun üçlüyü seç", false, suggestion != null, textSize))
            {
                // The suggestion replaces the current picks rather than merging with them, which
                // keeps the selection at three at most.
                cardSelection.Clear();
                cardSelection.UnionWith(suggestion);
            }
            // Returning right after closing stops the rest of the closed modal from being drawn or
            // clicked in this pass.
            if (AtlasAction(new Rect(28, panelH - 156, bw, 108), "Haritaya dön", false, true, textSize + 4)) { CloseModal(); return; }
            // While an online move awaits confirmation the label changes to a waiting text. The
            // button is enabled only when both the turn rules and the chosen set allow a trade.
            if (AtlasAction(new Rect(48 + bw, panelH - 156, bw, 108), HasPendingOnlineMove ? "Onay bekleniyor" :
                "Takas et · +" + model.NextCardBonus + " asker", true, canTrade && canCommit, textSize + 4))
            {
                // Online, the selected hand positions are sent as a TradeCards command and the
                // selection is left as is. Only a successful offline trade clears it and closes
                // the modal.
                if (isOnlineMatch)
                {
                    SendOnlineMove(CommandType.TradeCards, -1, -1, 0, cardSelection.ToArray());
                    Notify("Takas isteği gönderildi.");
                }
                else if (Action(() => model.TradeCards(cardSelection.ToArray())))
                {
                    // The modal is closed by clearing `modal` directly. The notice prompts placing
                    // the bonus troops, since a trade happens in the Draft phase.
                    cardSelection.Clear(); modal = ""; PlayCue(GameCue.Trade); Notify("Ek asker hakkını kendi bölgelerine yerleştir.");
                }
            }
            // The hint text follows `canTrade`, and its size never drops below 18.
            AtlasGraphics.Label(new Rect(28, panelH - 43, panelW - 56, 34),
                canTrade ? "İllüstrasyona dokunarak kartı inceleyebilirsin." : "Takas, kendi sıranın yerleştirme aşamasında yapılır.",
                AtlasText(Math.Max(18, textSize - 3)));
        }

        /// <summary>
        /// Hit test for the fortify status strip. The rect must match the one drawn in
        /// `DrawAtlasMobileGameplay`, because this test keeps taps on the strip from reaching the
        /// map. It depends on `board` from the latest gameplay layout pass.
        /// </summary>
        private bool AtlasFortifyStatusContains(Vector2 point)
        {
            return model?.State != null && model.State.phase == Phase.Fortify &&
                new Rect(150, board.yMax - 82, board.width - 32, 72).Contains(point);
        }

        /// <summary>
        /// Draws the path from the attacking region to the target in screen space, with a line per
        /// segment, a moving sprite and a pulsing marker on the target. Region centres are map
        /// coordinates mapped through `view.position + point * scale`.
        /// </summary>
        private void DrawAtlasAttackEffect(int source, int destination, Rect view, float scale)
        {
            bool reducedMotion = preferences != null && preferences.reducedMotion;
            var centers = new[]
            {
                new Vector2(model.Region(source).cx, model.Region(source).cy),
                new Vector2(model.Region(destination).cx, model.Region(destination).cy)
            };
            // Twelve animation frames at 16 frames per second from unscaled time. With reduced
            // motion the first frame is always used.
            int frame = reducedMotion ? 0 : Mathf.FloorToInt(Time.unscaledTime * 16) % 12;
            // The frame number is zero-padded to two digits, for example frame 7 loads
            // `VFX/attack_flow_07`.
            var sprite = AtlasGraphics.Texture("VFX/attack_flow_" + frame.ToString("00"));
            // The line and mover are drawn once for each segment that `MapTopology.Segments`
            // returns for the two centres.
            foreach (var segment in MapTopology.Segments(centers))
            {
                Vector2 a = view.position + segment.from * scale, b = view.position + segment.to * scale;
                DrawLine(a, b, V1Theme.TextPrimary, 2);
                if (!reducedMotion)
                {
                    // The mover's position repeats every 1 / 0.7 ≈ 1.43 seconds along each
                    // segment.
                    Vector2 mover = Vector2.Lerp(a, b, Mathf.Repeat(Time.unscaledTime * 0.7f, 1));
                    DrawMapTexture(new Rect(mover.x - 20, mover.y - 20, 40, 40), sprite);
                }
            }
            var destinationRegion = model.Region(destination);
            Vector2 center = view.position + new Vector2(destinationRegion.cx, destinationRegion.cy) * scale;
            var target = AtlasGraphics.Texture("VFX/overlay_selected");
            // The marker pulses between 48 and 56 px; with reduced motion it stays at 52.
            float diameter = reducedMotion ? 52 : 52 + Mathf.Sin(Time.unscaledTime * 4) * 4;
            DrawMapTexture(new Rect(center.x - diameter / 2, center.y - diameter / 2, diameter, diameter), target);
        }

        /// <summary>
        /// Draws the portrait main menu as a left column of fixed-size buttons over a cropped
        /// background. The buttons switch between the top-level choices and the play-mode submenu.
        /// </summary>
        private void DrawAtlasMobileMenu(float w, float h)
        {
            GUI.DrawTexture(new Rect(0, 0, w, h), V1Theme.MenuBackground, ScaleMode.ScaleAndCrop, false);
            // A translucent dark band behind the 790-pixel-wide column keeps the text readable
            // over the background art.
            Fill(new Rect(0, 0, 790, h), new Color(0.040f, 0.060f, 0.080f, 0.86f));
            bool oldEnabled = GUI.enabled;
            bool modalOpen = modal != "";
            // Menu buttons are disabled while a modal is open or until the mandatory-update check
            // clears. The previous state is restored further down.
            GUI.enabled = oldEnabled && !modalOpen && IsMandatoryUpdateCleared();
            AtlasGraphics.Label(new Rect(88, 52, 680, 90), "Dünya Klasik", AtlasText(76, true));
            AtlasGraphics.Label(new Rect(92, 150, 640, 50), "Takımını kur. Dünyaya hükmet.",
                AtlasText(32));
            if (showPlayOptions)
            {
                AtlasGraphics.Label(new Rect(88, 226, 640, 64), "Nasıl oynamak istersin?", AtlasText(38, true));
                if (AtlasAction(new Rect(88, 320, 640, 116), "Arkadaşlarınla çevrimiçi", true, true, 36)) TriggerMenuOptionOnline();
                if (AtlasAction(new Rect(88, 458, 640, 116), "Aynı cihazda · 1v1 / 2v2 / 3v3", false, true, 32)) TriggerMenuOptionSameDevice();
                if (AtlasAction(new Rect(88, 596, 640, 100), "Ana menüye dön", false, true, 32)) TriggerMenuBackToMain();
            }
            else
            {
                if (AtlasAction(new Rect(88, 250, 640, 116), "Oyna", true, true, 44)) TriggerMenuOynaChoice();
                // The pending online session is read once for drawing; its room code is kept for
                // the check when the button is clicked.
                bool pendingOnline = OnlineSessionStorage.HasPendingSession(out var pendingOnlineSave, out _);
                if (AtlasAction(new Rect(88, 386, 640, 104), pendingOnline ? "Çevrimiçi maçına dön" :
                    cachedSaveExists ? "Kayıtlı maçına devam et" : "Henüz kayıtlı maç yok", false, pendingOnline || cachedSaveExists, 32))
                {
                    // On click the session is read again and resumed only if it is still present
                    // with the same room code. Otherwise a cached local save, if any, is loaded
                    // instead.
                    if (pendingOnline && OnlineSessionStorage.HasPendingSession(out var validatedOnlineSave, out _) &&
                        validatedOnlineSave.roomCode == pendingOnlineSave.roomCode)
                        ResumeSavedOnlineSession(validatedOnlineSave);
                    else if (cachedSaveExists) LoadLocalSaveFromMenu();
                }
                // When an online session and a local save both exist, the main button resumes
                // online, so this extra button gives access to the local save.
                if (pendingOnline && cachedSaveExists && AtlasAction(new Rect(88, 506, 640, 86), "Aynı cihazdaki kaydı aç", false, true, 28))
                    LoadLocalSaveFromMenu();
                // The lower buttons move down 90 px when that extra button is shown.
                float lower = pendingOnline && cachedSaveExists ? 610 : 520;
                if (AtlasAction(new Rect(88, lower, 310, 98), "Nasıl oynanır", false, true, 30)) OpenHelp();
                if (AtlasAction(new Rect(418, lower, 310, 98), "Ayarlar", false, true, 32)) OpenSettings();
                if (AtlasAction(new Rect(88, lower + 118, 640, 98), "Sürümü denetle", false, true, 32))
                    TriggerVersionCheck();
            }
            AtlasGraphics.Label(new Rect(88, h - 68, w - 180, 44), AppVersionConfig.FullVersionString,
                AtlasText(26));
            GUI.enabled = oldEnabled;
            // The modal is drawn after `GUI.enabled` is restored, so its own controls accept
            // input; it is centred at 800 × 650.
            if (modalOpen) DrawModal(new Rect((w - 800) / 2, (h - 650) / 2, 800, 650), w, h);
        }

        /// <summary>
        /// Draws the in-match HUD: top bar, map with zoom controls, player column, selection and
        /// amount controls, the main action and next-phase buttons, and status messages. It also
        /// decides per phase what the main button does.
        /// </summary>
        private void DrawAtlasMobileGameplay(float w, float h)
        {
            Fill(new Rect(0, 0, w, h), V1Theme.DeepBg);
            var state = model.State; bool modalOpen = modal != ""; bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && !modalOpen;
            Fill(new Rect(0, 0, w, 96), V1Theme.PanelMain);
            AtlasGraphics.Label(new Rect(24, 10, w - 400, 70), "Tur " + state.turn + " · " + model.PlayerName(state.player),
                AtlasText(36, true));
            // Any phase other than Draft or Attack is labelled as the fortify step.
            string phase = state.phase == Phase.Draft ? "Yerleştir" : state.phase == Phase.Attack ? "Saldır" : "Takviye";
            AtlasGraphics.Label(new Rect(w * 0.5f - 160, 12, 400, 64), phase, AtlasText(34, true, TextAnchor.MiddleCenter));
            if (AtlasAction(new Rect(w - 180, 4, 164, 92), "Menü", false, true, 32)) { previousModal = ""; modal = "pause"; }
            // `board` is recomputed every pass and kept in a field, because
            // `AtlasFortifyStatusContains` and the status strip read it.
            board = AtlasMobileLayout.Board(w, h);
            Fill(board, V1Theme.OceanMain);
            GUI.DrawTexture(board, V1Theme.OceanMapTex, ScaleMode.StretchToFill);
            // Map input is off while a modal is open or the pointer is over the map controls or
            // the fortify strip, so taps on those do not also select regions.
            DrawBoard(board, !modalOpen && !AtlasMobileLayout.MapControlContains(w, Event.current.mousePosition) &&
                !AtlasFortifyStatusContains(Event.current.mousePosition));
            DrawConquestBanner(board);
            if (AtlasAction(AtlasMobileLayout.Fit(w), "Tam harita", false, true, 27)) { zoom = 1; pan = Vector2.zero; }
            // Zoom steps by a factor of 1.3 around the board centre; the two buttons undo each
            // other.
            if (AtlasAction(AtlasMobileLayout.ZoomOut(w), "−", false, true, 38))
                MapNavigation.ZoomAt(board, board.size / 2, zoom / 1.3f, ref zoom, ref pan);
            if (AtlasAction(AtlasMobileLayout.ZoomIn(w), "+", false, true, 38))
                MapNavigation.ZoomAt(board, board.size / 2, zoom * 1.3f, ref zoom, ref pan);
            // One 94-pixel-high tile per player; the current player's tile uses the card
            // background, and a tap opens the teams modal.
            for (int p = 0; p < model.PlayerCount; p++)
            {
                var rect = new Rect(14, 112 + p * 94, 102, 92);
                Fill(rect, p == state.player ? V1Theme.CardBg : V1Theme.PanelMain);
                if (AtlasGraphics.Button(rect, GUIContent.none, GUIStyle.none)) { modal = "atlasTeams"; previousModal = ""; }
                GUI.DrawTexture(new Rect(rect.x + 29, rect.y + 4, 44, 44), AtlasGraphics.Identity(PlayerColorIndex(p)), ScaleMode.ScaleToFit);
                AtlasGraphics.Label(new Rect(rect.x + 2, rect.y + 47, 98, 36), GameplayLayout.FormatTroopCount(PlayerTotalTroops(p)),
                    AtlasText(30, true, TextAnchor.MiddleCenter));
            }
            if (AtlasAction(new Rect(14, h - 194, 102, 92), "Kartlar", false, true, 24)) OpenCards();
            if (AtlasAction(new Rect(14, h - 98, 102, 92), "Geçmiş", false, true, 24)) OpenHistory();
            Fill(new Rect(132, h - 184, w - 148, 168), V1Theme.PanelMain);
            // Only region ids above 0 count as a selection here; cleared selections are -1.
            string sourceText = selected > 0 ? model.Region(selected).name : "Bir bölge seç";
            string targetText = target > 0 ? " → " + model.Region(target).name : "";
            // In Draft the remaining reserve is shown in place of the target name.
            string phaseText = state.phase == Phase.Draft ? " · Kalan asker: " + state.reserve : targetText;
            AtlasGraphics.Label(new Rect(152, h - 180, w - 680, 48), sourceText + phaseText, AtlasText(30, true));
            if (AtlasAction(new Rect(w - 504, h - 180, 484, 48), "Başka kaynak / seçimi temizle", false, !HasPendingOnlineMove, 25))
                ClearTroopSelection();
            // Upper bound for the amount stepper. Draft: the reserve, limited by the room left
            // under the army cap, and by the aid budget when the region belongs to someone else.
            // Example: reserve 5, cap 20, troops 18 gives 2, and an aid budget of 1 gives 1.
            // Fortify uses the model's limit only when the move has no error.
            int maximum = 1;
            if (selected > 0 && state.phase == Phase.Draft)
            {
                maximum = Math.Min(state.reserve, model.EffectiveArmyCap - state.troops[selected]);
                if (state.owners[selected] != state.player) maximum = Math.Min(maximum, model.RemainingDraftAidBudget);
            }
            if (selected > 0 && target > 0 && state.phase == Phase.Fortify && model.FortifyError(selected, target) == null)
                maximum = model.MaxFortifyAmount(selected, target);
            // The bound is never below 1, so a reserve of 0 still leaves the stepper at 1 instead
            // of 0.
            maximum = Math.Max(1, maximum); amount = Mathf.Clamp(amount, 1, maximum);
            // Attack has no amount stepper; that space holds a clear-selection button instead.
            if (state.phase != Phase.Attack)
            {
                if (AtlasAction(AtlasMobileLayout.Minus(h), "−", false, amount > 1, 38)) amount--;
                AtlasGraphics.Label(AtlasMobileLayout.Amount(h), amount.ToString(), AtlasText(38, true, TextAnchor.MiddleCenter));
                if (AtlasAction(AtlasMobileLayout.Plus(h), "+", false, amount < maximum, 38)) amount++;
                if (AtlasAction(AtlasMobileLayout.All(h), "Tümü", false, true, 30)) amount = maximum;
            }
            else if (AtlasAction(new Rect(152, h - 112, 460, 92), "Seçimi temizle", false, true, 30)) target = selected = -1;
            // Placing on a region owned by another player counts as aid, which has its own trigger
            // and its own budget.
            bool canAidAction = state.phase == Phase.Draft && selected > 0 && state.owners[selected] != state.player;
            bool captureOwned = OwnsCaptureAdvance;
            // A pending capture advance overrides every phase: the main button then opens that
            // dialog and is disabled only while an online move awaits confirmation.
            bool enabled = captureOwned ? !HasPendingOnlineMove : state.phase == Phase.Draft ? (canAidAction ? CanTriggerDraftAid() : CanTriggerPlace()) :
                state.phase == Phase.Attack ? CanTriggerAttack() : CanTriggerFortify();
            string actionText = captureOwned ? "Fetih askerlerini düzenle" : state.phase == Phase.Draft ?
                (canAidAction ? "Müttefike yardım" : "Asker yerleştir") : state.phase == Phase.Attack ?
                "Saldır" : HasPendingOnlineMove ? "Onay bekleniyor…" : "Asker aktar";
            if (AtlasAction(AtlasMobileLayout.Action(w, h), actionText, true, enabled, 32))
            {
                if (captureOwned) OpenCaptureAdvance();
                else if (state.phase == Phase.Draft)
                {
                    if (canAidAction) TryTriggerDraftAid();
                    else TryTriggerPlace();
                }
                else if (state.phase == Phase.Attack) TryTriggerAttack();
                else TryTriggerFortify();
            }
            string nextText = state.phase == Phase.Draft ? "Saldırıya geç" : state.phase == Phase.Attack ?
                "Takviyeye geç" : "Turu bitir";
            // When extra reserve may be dropped, the next button does that instead of advancing.
            // The button is off while a capture advance is pending.
            bool discardOptional = CanTriggerDiscardReserve();
            if (AtlasAction(AtlasMobileLayout.Next(w, h), discardOptional ? "Fazla askeri bırak" : nextText, false,
                !captureOwned && (discardOptional || CanTriggerAdvancePhase()), 28))
            {
                if (discardOptional) TryTriggerDiscardReserve();
                else TryTriggerAdvancePhase();
            }
            if (state.phase == Phase.Fortify)
            {
                // A null block reason means the move can go ahead. A distant move shows its cap,
                // and a normal move shows the chosen amount.
                string status = FortifyBlockReason();
                if (status == null)
                    status = model.IsDistantFortify(selected, target) ?
                        "Uzak nakil · en fazla " + model.MaxFortifyAmount(selected, target) + " asker" :
                        "Hazır · " + amount + " asker aktarılacak. Kaynakta en az 1 asker kalır.";
                // Same rect as in `AtlasFortifyStatusContains`; changing one without the other
                // lets taps through to the map.
                var statusRect = new Rect(150, board.yMax - 82, board.width - 32, 72);
                Fill(statusRect, V1Theme.InsetDark);
                AtlasGraphics.Label(new Rect(statusRect.x + 14, statusRect.y + 6, statusRect.width - 28, 60), status,
                    new GUIStyle(AtlasText(27)) { wordWrap = true });
            }
            // Transient notices stay visible until `messageUntil`, measured in real time since
            // startup.
            if (messageUntil > Time.realtimeSinceStartup && !string.IsNullOrEmpty(message))
            {
                var statusRect = new Rect(150, 118, w - 650, 72); Fill(statusRect, V1Theme.InsetDark);
                AtlasGraphics.Label(new Rect(statusRect.x + 12, statusRect.y + 8, statusRect.width - 24, 56), message, AtlasText(27));
            }
            GUI.enabled = oldEnabled;
            if (modalOpen) DrawModal(new Rect((w - 800) / 2, (h - 650) / 2, 800, 650), w, h);
            // The disconnect modal is drawn last, above any other modal.
            if (isOnlineDisconnected) DrawOnlineDisconnectModal(w, h);
        }

        /// <summary>
        /// Lists every player with colour identity, name, elimination mark, team, owned regions and
        /// total troops, in rows with a fixed 92-pixel pitch and no scrolling.
        /// </summary>
        private void DrawAtlasTeams()
        {
            float panelW = atlasModalSize.x, panelH = atlasModalSize.y;
            int textSize = Mathf.Clamp(GameplayLayout.EnsureMinPhysicalFontSize(24, GameplayLayout.CurrentScale), 24, 32);
            AtlasGraphics.Label(new Rect(28, 14, panelW - 56, 60), "Takımlar ve oyuncular", AtlasText(textSize + 14, true));
            for (int p = 0; p < model.PlayerCount; p++)
            {
                var card = new Rect(28, 90 + p * 92, panelW - 56, 82); Fill(card, V1Theme.CardBg);
                GUI.DrawTexture(new Rect(card.x + 14, card.y + 10, 60, 60), AtlasGraphics.Identity(PlayerColorIndex(p)), ScaleMode.ScaleToFit);
                AtlasGraphics.Label(new Rect(card.x + 96, card.y + 4, card.width * 0.45f, 36), model.PlayerName(p) +
                    (model.IsEliminated(p) ? " · Elendi" : ""), AtlasText(textSize, true));
                AtlasGraphics.Label(new Rect(card.x + 96, card.y + 40, card.width * 0.45f, 36), model.TeamName(model.Team(p)), AtlasText(textSize));
                AtlasGraphics.Label(new Rect(card.x + card.width * 0.55f, card.y + 12, card.width * 0.40f, 56), model.Owned(p) +
                    " bölge · " + PlayerTotalTroops(p) + " asker", AtlasText(textSize, false, TextAnchor.MiddleRight));
            }
            if (AtlasAction(new Rect(28, panelH - 110, panelW - 56, 84), "Haritaya dön", true, true, textSize + 2)) CloseModal();
        }

        /// <summary>
        /// QA assertion: a false value throws with a fixed prefix that stops the run, and a true
        /// one logs a matching pass line.
        /// </summary>
        private void AtlasQaRequire(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("ATLAS_PLAYER_QA_FAILED: " + message);
            Debug.Log("ATLAS_PLAYER_QA_PASS " + message);
        }

        /// <summary>
        /// QA coroutine that saves a screenshot and checks that it exists. With screenshots turned
        /// off it only yields one frame, so callers keep the same step order.
        /// </summary>
        private IEnumerator AtlasQaShot(string directory, string name)
        {
            if (atlasQaNoScreens) yield return null;
            else
            {
                // Waiting for end of frame makes the capture include the fully drawn GUI.
                yield return new WaitForEndOfFrame();
                var path = Path.Combine(directory, name + ".png");
                ScreenCapture.CaptureScreenshot(path);
                // The screenshot file is written after the call returns, so the check waits 0.35 s
                // of real time before asserting that the file exists.
                yield return new WaitForSecondsRealtime(0.35f);
                AtlasQaRequire(File.Exists(path), "screenshot " + name);
            }
        }
    }
}
