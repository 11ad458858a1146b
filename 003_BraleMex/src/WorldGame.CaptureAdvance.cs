/*
 * Draws the panel where the current player picks how many extra troops to move from the attacking
 * region into the region just captured, and then applies that choice either locally or as an
 * online move. DrawCaptureAdvance reads the advance source and target from the match state and
 * keeps advanceAmount between 0 and AdvanceMaximum through steppers, a slider and the Enter key;
 * its confirm paths all call CompleteCaptureAdvance. CloseModal chooses what shows after a
 * dismissal and reopens the advance while it still owns the action. The remaining members restyle
 * fields for atlas graphics, hit-test and draw map badges, draw the top bar and run an amount
 * stepper, all sharing modal, previousModal, selected, target and the model state.
 */
using System;
using System.Linq;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Immediate-mode GUI, so this runs on every GUI event; when atlas graphics are available
        /// the atlas variant draws instead and nothing below runs.
        /// </summary>
        void DrawCaptureAdvance()
        {
            if (AtlasGraphics.Available) { DrawAtlasCaptureAdvance(); return; }
            // v1 shell — ek takviye aktarımı (fetih sonrası).
            MatchState state = model?.State;
            // An advanceSource of 0 is read as "no advance pending", so only a message is drawn;
            // CompleteCaptureAdvance applies the same kind of check with <= 0.
            if (state == null || state.advanceSource == 0)
            {
                AtlasGraphics.Label(new Rect(28, 110, 744, 200), "Son fetih için ek asker aktarımı kalmadı.",
                    v1Body ?? label);
                return;
            }
            int src = state.advanceSource, tgt = state.advanceTarget;
            int max = model.AdvanceMaximum;
            // Re-clamped each frame because max can shrink between frames: an amount of 7 with max
            // 4 becomes 4 before any control or preview reads it.
            advanceAmount = UnityEngine.Mathf.Clamp(advanceAmount, 0, max);
            // pending only ever matters online; it swaps the confirm label and the footnote to the
            // waiting text.
            bool pending = isOnlineMatch && HasPendingOnlineMove;

            // Route title
            GUIStyle routeStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = GameplayLayout.EnsureMinPhysicalFontSize(20, GameplayLayout.CurrentScale, 16),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            routeStyle.normal.textColor = new Color32(245, 238, 219, 255);
            AtlasGraphics.Label(BattleLayout.GetAdvanceRouteRect(),
                model.Region(src).name + " → " + model.Region(tgt).name, routeStyle);

            // Source card
            Rect sourceCard = BattleLayout.GetAdvanceSourceCardRect();
            Fill(sourceCard, BattleLayout.AttackerCardBg);
            DrawRectOutline(sourceCard, BattleLayout.BannerBorder, 1.2f);
            GUIStyle cardLabelStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = GameplayLayout.EnsureMinPhysicalFontSize(12, GameplayLayout.CurrentScale, 13),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            cardLabelStyle.normal.textColor = BattleLayout.BannerBorder;
            AtlasGraphics.Label(BattleLayout.GetAdvanceSourceLabelRect(),
                "KAYNAK · " + model.Region(src).name.ToUpper(), cardLabelStyle);
            GUIStyle troopStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            troopStyle.normal.textColor = new Color32(245, 238, 219, 255);
            AtlasGraphics.Label(BattleLayout.GetAdvanceSourceTroopsRect(), state.troops[src] + " asker", troopStyle);

            // Target card
            Rect targetCard = BattleLayout.GetAdvanceTargetCardRect();
            Fill(targetCard, BattleLayout.AttackerCardBg);
            DrawRectOutline(targetCard, BattleLayout.BannerBorder, 1.2f);
            AtlasGraphics.Label(BattleLayout.GetAdvanceTargetLabelRect(),
                "FETHEDİLEN BÖLGE · " + model.Region(tgt).name.ToUpper(), cardLabelStyle);
            AtlasGraphics.Label(BattleLayout.GetAdvanceTargetTroopsRect(), state.troops[tgt] + " asker", troopStyle);

            // Info text
            GUIStyle infoStyle = new GUIStyle(v1Body ?? label)
            {
                fontSize = GameplayLayout.EnsureMinPhysicalFontSize(17, GameplayLayout.CurrentScale, 14),
                alignment = TextAnchor.MiddleLeft
            };
            infoStyle.normal.textColor = new Color32(182, 203, 208, 255);
            // When the current battle record is for this target, the moved count is taken from it;
            // otherwise the target's current troop count is shown instead.
            int movedSoFar = battle != null && battle.target == tgt ? battle.moved : state.troops[tgt];
            AtlasGraphics.Label(BattleLayout.GetAdvanceInfoRect(),
                "Bölgeye " + movedSoFar + " asker geçti. Kaç ek asker göndermek istersin?", infoStyle);

            // active gates every control below: when false all buttons draw with the disabled
            // style and the slider only displays the value.
            bool active = CanSubmitCaptureAdvance;

            // Stepper row:  −  [  Ek: +0  ]  +  [Tümünü geçir] [Sıfırla]
            bool canDec = active && advanceAmount > 0;
            bool canInc = active && advanceAmount < max;
            GUIStyle stepEnab = v1BtnDark ?? button;
            GUIStyle stepDis  = v1BtnDisabled ?? button;
            // The decrement never goes below 0 and is disabled at 0.
            if (V1Button(BattleLayout.GetAdvanceMinusRect(), "−", canDec ? stepEnab : stepDis, canDec))
            { advanceAmount = Math.Max(0, advanceAmount - 1); }
            Rect amtBox = BattleLayout.GetAdvanceAmountBoxRect();
            Fill(amtBox, new Color32(23, 58, 64, 255));
            DrawRectOutline(amtBox, BattleLayout.BannerBorder, 1.2f);
            GUIStyle amtStyle = new GUIStyle(v1Heading ?? heading)
            {
                alignment = TextAnchor.MiddleCenter, fontSize = 24, fontStyle = FontStyle.Bold
            };
            amtStyle.normal.textColor = new Color32(245, 238, 219, 255);
            AtlasGraphics.Label(amtBox, "Ek: +" + advanceAmount, amtStyle);
            // The increment is capped at max; with max 3 and an amount of 3, canInc is false and
            // the button draws disabled.
            if (V1Button(BattleLayout.GetAdvancePlusRect(), "+", canInc ? stepEnab : stepDis, canInc))
            { advanceAmount = Math.Min(max, advanceAmount + 1); }
            // Same condition as canInc: jumping to max is only offered while below it.
            bool canAll = active && advanceAmount < max;
            if (V1Button(BattleLayout.GetAdvanceAllRect(), "Tümünü geçir", canAll ? stepEnab : stepDis, canAll))
            { advanceAmount = max; }
            bool canReset = active && advanceAmount > 0;
            if (V1Button(BattleLayout.GetAdvanceResetRect(), "Sıfırla", canReset ? stepEnab : stepDis, canReset))
            { advanceAmount = 0; }

            // Slider — max value must be > 0 to avoid Unity error
            Rect sliderRect = BattleLayout.GetAdvanceSliderRect();
            // GUI.HorizontalSlider returns a float, so the value is rounded to the nearest int and
            // clamped again; a drag can then never leave a fraction or an out-of-range amount.
            if (max > 0 && active)
            {
                advanceAmount = UnityEngine.Mathf.RoundToInt(GUI.HorizontalSlider(sliderRect, advanceAmount, 0, max));
                advanceAmount = UnityEngine.Mathf.Clamp(advanceAmount, 0, max);
            }
            else
            {
                // The result is discarded here, so dragging this slider changes nothing; Max(1,
                // max) keeps the range non-empty when max is 0.
                GUI.HorizontalSlider(sliderRect, advanceAmount, 0, UnityEngine.Mathf.Max(1, max));
            }

            // Preview box
            Rect previewBox = BattleLayout.GetAdvancePreviewBoxRect();
            Fill(previewBox, BattleLayout.TroopBoxBg);
            DrawRectOutline(previewBox, BattleLayout.TroopBoxBorder, 1.2f);
            GUIStyle previewHeaderStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale, 13),
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            previewHeaderStyle.normal.textColor = BattleLayout.BannerBorder;
            AtlasGraphics.Label(BattleLayout.GetAdvancePreviewHeaderRect(), "Aktarım sonrası", previewHeaderStyle);
            GUIStyle previewLineStyle = new GUIStyle(v1Heading ?? heading)
            {
                fontSize = 21, alignment = TextAnchor.MiddleLeft
            };
            previewLineStyle.normal.textColor = new Color32(245, 238, 219, 255);
            // Preview built from the current state and the chosen amount: a source with 8 troops
            // and an amount of 3 shows "8 → 5", and a target with 2 shows "2 → 5".
            string previewSource = model.Region(src).name + ": " + state.troops[src] + " → " + (state.troops[src] - advanceAmount);
            string previewTarget = model.Region(tgt).name + ": " + state.troops[tgt] + " → " + (state.troops[tgt] + advanceAmount);
            AtlasGraphics.Label(BattleLayout.GetAdvancePreviewSourceRect(), previewSource, previewLineStyle);
            AtlasGraphics.Label(BattleLayout.GetAdvancePreviewTargetRect(), previewTarget, previewLineStyle);

            // Primary action
            bool canConfirm = active;
            // The waiting text takes precedence; otherwise the label depends on whether any extra
            // troops are chosen.
            string confirmLabel = pending ? "Onay bekleniyor…" : (advanceAmount > 0 ? advanceAmount + " EK ASKER AKTAR" : "BU DAĞILIMLA DEVAM ET");
            Rect confirmRect = BattleLayout.GetAdvancePrimaryButtonRect();
            // canConfirm equals active, so confirming is allowed even at an amount of 0, which
            // continues with no extra transfer.
            GUIStyle confirmStyle = canConfirm ? (v1BtnCoral ?? button) : stepDis;
            if (V1Button(confirmRect, confirmLabel, confirmStyle, canConfirm))
            {
                // CompleteCaptureAdvance clamps the amount and checks the conditions again itself,
                // so the value passed here is not trusted as-is.
                CompleteCaptureAdvance(advanceAmount);
            }
            // Secondary "Ek asker taşımadan devam et" — only shown when the
            // player has chosen extra troops. Sits below the primary
            // button in a row that the BattleLayout reserves explicitly.
            if (advanceAmount > 0 && active)
            {
                int secondaryFontSize = GameplayLayout.EnsureMinPhysicalFontSize(16, GameplayLayout.CurrentScale, 14);
                GUIStyle secondaryStyle = new GUIStyle(v1Heading ?? heading)
                {
                    fontSize = secondaryFontSize, alignment = TextAnchor.MiddleCenter
                };
                secondaryStyle.normal.textColor = BattleLayout.BannerBorder;
                if (AtlasGraphics.Button(BattleLayout.GetAdvanceSecondaryButtonRect(),
                        "EK ASKER TAŞIMADAN DEVAM ET", secondaryStyle))
                {
                    // Passes 0 without resetting advanceAmount, so the stepper value itself is
                    // left unchanged.
                    CompleteCaptureAdvance(0);
                }
            }

            // Footnote
            int noteSize = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale, 13);
            GUIStyle noteStyle = new GUIStyle(v1Small ?? small)
            {
                fontSize = noteSize, alignment = TextAnchor.MiddleLeft
            };
            noteStyle.normal.textColor = new Color32(182, 203, 208, 255);
            string note = pending
                ? "Hamle sunucuda onaylanıyor… Lütfen bekleyin."
                : "Kaynakta en az 1 asker kalır. Tur sonu takviye hakkın korunur.";
            AtlasGraphics.Label(BattleLayout.GetAdvanceFooterNoteRect(), note, noteStyle);

            // Enter is handled after everything is drawn; Use() consumes the key event so no other
            // control also reacts to it.
            if (active && Event.current.type == EventType.KeyDown)
            {
                // Enter confirms
                if (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                {
                    Event.current.Use();
                    CompleteCaptureAdvance(advanceAmount);
                }
            }
        }

        /// <summary>
        /// Public entry point for finishing the advance, reached from the buttons and the Enter
        /// key. It rechecks the state and CanSubmitCaptureAdvance, then clamps extra to
        /// 0..AdvanceMaximum: 9 with a maximum of 5 becomes 5, and -2 becomes 0. Online, it sends a
        /// command and keeps the advance modal up. Offline, it applies the transfer through the
        /// model, updates the battle summary, raises the conquest banner and feedback, and restores
        /// or clears the modal.
        /// </summary>
        public void CompleteCaptureAdvance(int extra)
        {
            MatchState state = model?.State;
            if (state == null || state.advanceSource <= 0) return;
            if (!CanSubmitCaptureAdvance) return;
            int src = state.advanceSource;
            int tgt = state.advanceTarget;
            int maximum = model.AdvanceMaximum;
            extra = UnityEngine.Mathf.Clamp(extra, 0, maximum);
            if (isOnlineMatch)
            {
                // Online requests are silently dropped while a move is pending, while disconnected
                // or reconnecting, without a manager, or when it is not this player's turn.
                if (HasPendingOnlineMove || isOnlineDisconnected || isReconnecting || OnlineManager.Instance == null) return;
                if (OnlineManager.Instance.MyPlayerIndex != state.player) return;
                // Keeps the advance modal up with no modal to return to while the sent command
                // awaits the server.
                modal = "advance";
                previousModal = "";
                SendOnlineMove(CommandType.CaptureAdvance, -1, -1, extra);
            }
            else
            {
                // If Action reports failure, nothing below runs and the modal stays as it is.
                if (!Action(() => model.FinishCaptureAdvance(extra))) return;
                // The battle summary is updated only when it describes this same source and
                // target; moved accumulates the extra, and both after-counts are reread from the
                // updated state.
                if (battle != null && battle.source == src && battle.target == tgt)
                {
                    battle.moved += extra;
                    battle.sourceAfter = model.State.troops[src];
                    battle.targetAfter = model.State.troops[tgt];
                }
                // Conquest banner now that the extra transfer has resolved and
                // ownership is final, then unblock any deferred banner / card
                // that was held behind the advance modal.
                TriggerConquestBanner(tgt, model.State.player, model.State.troops[tgt]);
                // With no battle record, the current player is passed as the defender argument.
                ShowFeedback(src, tgt, model.State.troops[tgt], model.State.player,
                    battle != null ? battle.defender : model.State.player, FeedbackKind.Conquest, false);
                // A previous modal of battle or advance is not restored, since either would reopen
                // a step that just finished.
                if (!string.IsNullOrEmpty(previousModal) && previousModal != "battle" && previousModal != "advance")
                {
                    modal = previousModal; previousModal = "";
                }
                else modal = "";
                // Clears the target selection once the advance is done.
                target = -1;
                // A banner deferred behind the modal gets 4 seconds measured from now in unscaled
                // time, so a changed timeScale does not shorten it.
                if (pendingConquestBanner)
                {
                    float durationAfter = 4f;
                    conquestBannerUntil = UnityEngine.Time.unscaledTime + durationAfter;
                    pendingConquestBanner = false;
                }
            }
        }
        /// <summary>
        /// Decides what follows a modal dismissal, and the branch order matters: the save, setup
        /// and update modals are handled first; then a finished match forces victory; then an
        /// advance that still owns the action reopens; then previousModal is restored. Only when
        /// none of these apply is the modal cleared and deferred feedback started.
        /// </summary>
        public void CloseModal()
        {
            // Dismissing the saveBusy modal quits the application.
            if (modal == "saveBusy")
            {
                Application.Quit();
            }
            else if (modal == "saveError")
            {
                // Dismissing a failed autosave continues with a fresh match.
                OpenNewMatch();
            }
            else if (modal == "localSetup")
            {
                // Dismissing local setup also starts a fresh match.
                OpenNewMatch();
            }
            else if (!IsMandatoryUpdateCleared() && (modal == "startupUpdateDialog" || modal == "updateCheck"))
            {
                // A forced release and every network/error failure remain fail-closed.
                // Cancel/dismiss must not reveal the menu or permit a game action.
            }
            else
            {
                // Released before the victory check, so a deferred conquest banner still gets its
                // 4 seconds when victory takes over.
                if (pendingConquestBanner)
                {
                    float durationAfter = 4f;
                    conquestBannerUntil = UnityEngine.Time.unscaledTime + durationAfter;
                    pendingConquestBanner = false;
                }
                // Victory must supersede whatever modal was open before play
                // started. Otherwise a pending full-screen menu (notably the
                // mandatory-update dialog) remains opaque over a finished match.
                if (model != null && model.State != null && model.State.winner >= 0)
                {
                    // Returning here skips StartDeferredFeedback.
                    modal = "victory"; previousModal = ""; return;
                }
                // While the capture advance still owns the action, closing the
                // advance modal or a captured battle modal reopens the advance.
                if (OwnsCaptureAdvance && (modal == "advance" || (modal == "battle" && battle != null && battle.captured)))
                {
                    // Reopening returns early, so previousModal is left untouched.
                    OpenCaptureAdvance();
                    return;
                }
                // Drop a stale previousModal that pointed at the advance
                // modal once the advance pipeline closes.
                if (previousModal == "advance" && !OwnsCaptureAdvance) previousModal = "";
                // Deferred feedback starts only when no previous modal is restored.
                if (!string.IsNullOrEmpty(previousModal)) { modal = previousModal; previousModal = ""; }
                else
                {
                    modal = "";
                    StartDeferredFeedback();
                }
            }
        }

        /// <summary>
        /// Base size times the square root of zoom, then clamped. On desktop, zoom 4 gives 32 × 2 =
        /// 64, clamped to 54, and zoom 1 gives 32; on mobile, zoom 0.25 gives 42 × 0.5 = 21, raised
        /// to 38.
        /// </summary>
        float AtlasBadgeDiameter => UnityEngine.Mathf.Clamp((IsMobilePlatform ? 42f : 32f) * UnityEngine.Mathf.Sqrt(zoom), IsMobilePlatform ? 38f : 28f, IsMobilePlatform ? 68f : 54f);
        /// <summary>
        /// Restyles each GUIStyle field by keywords in its lowercased name. Does nothing until
        /// atlas graphics and v1 styles are both ready. atlasStyled records styled instances, so a
        /// style is restyled once even when several fields share it or the method runs again.
        /// </summary>
        void ApplyAtlasStyles()
        {
            if (!AtlasGraphics.Available || !v1StylesReady) return;
            // Skips fields that are not GUIStyle, fields that hold null, and instances already in
            // atlasStyled.
            foreach (System.Reflection.FieldInfo field in atlasStyleFields)
                if (field.FieldType != typeof(GUIStyle) || !(field.GetValue(this) is GUIStyle style) || !atlasStyled.Add(style)) continue; else
                {
                    string id = field.Name.ToLowerInvariant();
                    bool numeric = id.Contains("counter");
                    // Font choice: "counter" picks the number font, then title, heading, btn or an
                    // exact "button" pick the heading font, and anything else gets the body font.
                    // The color rules below run in order, so the muted "disabled" color applied
                    // last wins over the others.
                    bool heading = id.Contains("title") || id.Contains("heading") || id.Contains("btn") || id == "button";
                    style.font = numeric ? AtlasGraphics.NumberFont : heading ? AtlasGraphics.HeadingFont : AtlasGraphics.BodyFont;
                    style.fontStyle = FontStyle.Normal; style.normal.textColor = V1Theme.TextPrimary; style.hover.textColor = V1Theme.TextPrimary;
                    if (id.Contains("small") || id.Contains("subtitle") || id.Contains("slogan")) style.normal.textColor = V1Theme.TextSecondary;
                    // These exact field names get dark inset text in the normal, hover and active
                    // states.
                    if (id == "button" || id == "v1btncoral" || id == "v1btngold" || id == "v1menubtnoyna" || id == "odabtnactioncoral" || id == "odatabactive")
                    {
                        style.normal.textColor = V1Theme.InsetDark; style.hover.textColor = V1Theme.InsetDark; style.active.textColor = V1Theme.InsetDark;
                    }
                    // Only the field named exactly "button" gets the coral textures and 20-pixel
                    // borders.
                    if (id == "button")
                    {
                        style.normal.background = V1Theme.BtnCoralNormal;
                        style.hover.background = V1Theme.BtnCoralHover;
                        style.active.background = V1Theme.BtnCoralActive;
                        style.border = new RectOffset(20, 20, 20, 20);
                    }
                    if (id.Contains("disabled")) style.normal.textColor = V1Theme.TextMuted;
                }
            // Set after the loop on every call, overriding whatever the loop gave these two
            // styles.
            v1MenuMainTitle.fontSize = 54;
            v1Counter.font = AtlasGraphics.NumberFont;
        }
        /// <summary>
        /// Returns the id of the region whose badge contains the point, or -1. It uses the same
        /// badge geometry as DrawAtlasRegionBadge, widening the badge 1.36× at 100 or more troops.
        /// Overlapping hits go to the nearest center, and near-equal distances go to the higher id.
        /// </summary>
        int AtlasCounterAt(Rect view, Vector2 areaSize, Vector2 point)
        {
            if (!AtlasGraphics.Available) return -1;
            int best = -1; float bestD = float.MaxValue;
            float badgeDiameter = AtlasBadgeDiameter;
            // Centers within 16 pixels of the area edge are excluded, so their badges cannot be
            // hit even when partly on screen.
            Rect visible = new Rect(16, 16, areaSize.x - 32, areaSize.y - 32);
            foreach (Region r in map.regions)
            {
                // Region coordinates are in map units, scaled by view.width / MapTopology.Width
                // into screen pixels.
                Vector2 center = view.position + new Vector2(r.cx, r.cy) * (view.width / MapTopology.Width);
                if (!visible.Contains(center)) continue;
                float d = badgeDiameter * (model.State.troops[r.id] >= 100 ? 1.36f : 1f);
                // Only the width widens for large counts; the height stays one diameter.
                Rect badge = new Rect(center.x - d * 0.5f, center.y - badgeDiameter * 0.5f, d, badgeDiameter);
                float distance = (point - center).sqrMagnitude;
                // Nearest badge center wins; ties use the larger draw id so the
                // visually front badge wins.
                if (badge.Contains(point) && (distance < bestD || Mathf.Approximately(distance, bestD) && r.id > best)) { bestD = distance; best = r.id; }
            }
            return best;
        }
        /// <summary>
        /// Draws one region's badge, skipping it when its center lies more than 50 pixels outside
        /// the area. The shell comes from owner color, team and troop count, and an overlay marks
        /// the selected or target region.
        /// </summary>
        void DrawAtlasRegionBadge(Region r, Rect mapView, float scale, Rect area)
        {
            float x = mapView.x + r.cx * scale, y = mapView.y + r.cy * scale;
            if (x < -50 || x > area.width + 50 || y < -50 || y > area.height + 50) return;
            int owner = model.State.owners[r.id], troops = model.State.troops[r.id];
            // team is the owner's team in team mode, otherwise the owner index itself.
            int team = model.IsTeamMode ? model.Team(owner) : owner;
            float d = AtlasBadgeDiameter, width = d * (troops >= 100 ? 1.36f : 1f);
            Rect badge = new Rect(x - width * 0.5f, y - d * 0.5f, width, d);
            Texture2D shell = AtlasGraphics.BadgeShell(PlayerColorIndex(owner), team, troops); GUI.color = Color.white;
            if (shell != null) DrawMapTexture(badge, shell);
            GUIStyle number = new GUIStyle(v1Counter ?? counter)
            { font = AtlasGraphics.NumberFont, fontStyle = FontStyle.Normal, fontSize = Mathf.RoundToInt(d * 0.55f), alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            number.normal.textColor = V1Theme.TextPrimary;
            AtlasGraphics.Label(badge, troops.ToString(), number);
            // The overlay is drawn 1.2× the badge size; a region that is both selected and the
            // target gets the target overlay.
            if (r.id == selected || r.id == target)
            {
                Texture2D overlay = AtlasGraphics.Texture(r.id == target ? "VFX/overlay_selected" : "VFX/overlay_source");
                if (overlay != null) DrawMapTexture(new Rect(x - width * 0.6f, y - d * 0.6f, width * 1.2f, d * 1.2f), overlay);
            }
        }
        /// <summary>
        /// Draws one side of a compact battle card: an identity icon, then name with attacker or
        /// defender role, region with troops, and status in the secondary color.
        /// </summary>
        void DrawAtlasCompactBattleParty(Rect rect, bool attacking, int player, string playerName, string region, int troops, string status)
        {
            Fill(rect, V1Theme.CardBg); DrawRectOutline(rect, V1Theme.BrassEdge, 1.2f);
            Texture2D identity = AtlasGraphics.Identity(PlayerColorIndex(player));
            if (identity != null) GUI.DrawTexture(new Rect(rect.x + 12, rect.y + 5, 27, 27), identity, ScaleMode.ScaleToFit, true);
            int fontSize = GameplayLayout.EnsureMinPhysicalFontSize(18, GameplayLayout.CurrentScale, 12);
            GUIStyle style = new GUIStyle(v1Body) { font = AtlasGraphics.BodyFont, fontSize = fontSize, fontStyle = FontStyle.Normal,
                alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0) };
            style.normal.textColor = V1Theme.TextPrimary;
            AtlasGraphics.Label(new Rect(rect.x + 46, rect.y + 2, rect.width - 60, 30), playerName + (attacking ? " · Saldıran" : " · Savunan"), style);
            AtlasGraphics.Label(new Rect(rect.x + 14, rect.y + 33, rect.width - 28, 30), region + " · " + troops + " asker", style);
            style.normal.textColor = V1Theme.TextSecondary; AtlasGraphics.Label(new Rect(rect.x + 14, rect.y + 64, rect.width - 28, 30), status, style);
        }
        /// <summary>
        /// Draws the 104-pixel top bar: a header, three phase chips, and two sides of player tiles.
        /// </summary>
        void DrawAtlasTopBar(float w)
        {
            Fill(new Rect(0, 0, w, 104), V1Theme.PanelMain);
            MatchState v1State = model.State;
            GUIStyle title = new GUIStyle(v1Heading) { font = AtlasGraphics.HeadingFont, fontSize = 22, fontStyle = FontStyle.Normal, wordWrap = false };
            string header = v1State.winner >= 0 ? "Maç tamamlandı" : "Tur " + v1State.turn + " · " + model.PlayerName(v1State.player);
            AtlasGraphics.Label(new Rect(24, 10, 440, 38), header, title);
            // Highlighting compares (int)phase with the index, so it relies on the Phase values 0,
            // 1 and 2 following this array's order.
            string[] phases = { "Yerleştir", "Saldır", "Takviye" };
            for (int index = 0; index < 3; index++)
            {
                Rect rect = new Rect(w * 0.5f - 195 + index * 132, 10, 124, 36); bool active = v1State.winner < 0 && (int)v1State.phase == index;
                GUI.Box(rect, GUIContent.none, new GUIStyle(v1Panel) { normal = { background = active ? V1Theme.BtnCoralNormal : V1Theme.BtnDarkNormal } });
                GUIStyle phase = new GUIStyle(v1Body) { font = AtlasGraphics.HeadingFont, fontSize = 19, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                phase.normal.textColor = active ? V1Theme.InsetDark : V1Theme.TextSecondary; AtlasGraphics.Label(rect, phases[index], phase);
            }
            // Each side is (w − 180) / 2 wide. With w = 1280 that gives 550, leaving 410 for
            // tiles, which is 205 per slot for two players. Outside team mode the side index is
            // used as the player id, so only players 0 and 1 appear.
            float teamWidth = (w - 180) * 0.5f;
            for (int side = 0; side < 2; side++)
            {
                float x = 24 + side * (teamWidth + 24); int capturedTeam = side;
                int[] ids = model.IsTeamMode ? Enumerable.Range(0, model.PlayerCount).Where(p => model.Team(p) == capturedTeam).ToArray() : new[] { side };
                string teamName = model.IsTeamMode ? model.TeamName(side) : (side == 0 ? "Senin tarafın" : "Rakip");
                GUIStyle teamStyle = new GUIStyle(v1Small) { font = AtlasGraphics.HeadingFont, fontSize = 16, wordWrap = true }; AtlasGraphics.Label(new Rect(x, 55, 132, 44), teamName, teamStyle);
                // Max(1, …) avoids dividing by zero for a side with no players.
                float slot = (teamWidth - 140) / Mathf.Max(1, ids.Length);
                for (int index = 0; index < ids.Length; index++)
                {
                    // Ids outside the player range are skipped, such as side 1 when there is only
                    // one player.
                    int player = ids[index]; if (player < 0 || player >= model.PlayerCount) continue;
                    Rect rect = new Rect(x + 140 + index * slot, 55, slot - 8, 42); bool active = v1State.winner < 0 && v1State.player == player;
                    Fill(rect, active ? V1Theme.CardBg : V1Theme.PanelMain);
                    Texture2D badge = AtlasGraphics.Identity(PlayerColorIndex(player)); if (badge != null) GUI.DrawTexture(new Rect(rect.x + 3, rect.y + 5, 30, 30), badge, ScaleMode.ScaleToFit, true);
                    string playerText = model.PlayerName(player) + (model.IsEliminated(player) ? " · Elendi" : " · " + PlayerTotalTroops(player));
                    GUIStyle playerStyle = new GUIStyle(v1Body) { fontSize = 18, fontStyle = FontStyle.Normal, wordWrap = false, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
                    playerStyle.normal.textColor = active ? V1Theme.TextPrimary : V1Theme.TextSecondary; AtlasGraphics.Label(new Rect(rect.x + 40, rect.y, rect.width - 43, 42), playerText, playerStyle);
                    // Clicking a tile posts a summary notification and consumes the mouse event.
                    if (Event.current.type == EventType.MouseDown && rect.Contains(Event.current.mousePosition)) { Notify(model.PlayerName(player) + " · " + model.Owned(player) + " bölge · " + PlayerTotalTroops(player) + " asker"); Event.current.Use(); }
                }
            }
            // Clearing previousModal means closing the pause menu won't return to an earlier
            // modal.
            if (V1Button(GameplayLayout.GetMenuButtonRect(w), "Menü", v1BtnDark)) { PlayCue(GameCue.Select); previousModal = ""; modal = "pause"; }
        }
        /// <summary>
        /// Stepper for amount with a floor of 1 and a cap of Max(1, maximum); when maximum is 0,
        /// "+" and "Tümü" both leave amount at 1.
        /// </summary>
        void DrawAmountControls(MatchState state, int maximum)
        {
            // Inline asker adjustment — read-only numeric display flanked by
            // stepper buttons.
            AtlasGraphics.Label(new Rect(10, 220, 185, 32), "Asker miktarı", small);
            // The route button appears only in Fortify and is enabled only when FortifyError
            // reports no error for selected → target.
            bool routeReady = state.phase == Phase.Fortify && model.FortifyError(selected, target) == null;
            if (state.phase == Phase.Fortify && Button(new Rect(210, 216, 100, 37), "Rota", routeReady)) OpenTransferRoute();
            if (Button(new Rect(10, 258, 55, 50), "−", true)) amount = Math.Max(1, amount - 1);
            AtlasGraphics.Label(new Rect(80, 260, 70, 50), amount.ToString(), heading);
            if (Button(new Rect(155, 258, 55, 50), "+", true)) amount = Math.Min(Math.Max(1, maximum), amount + 1);
            if (Button(new Rect(220, 258, 90, 50), "Tümü", true)) amount = Math.Max(1, maximum);
        }
    }
}
