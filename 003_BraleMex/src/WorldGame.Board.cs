/*
 * Runs the IMGUI side of the game. It builds the GUI styles lazily and handles Unity lifecycle
 * hooks that save the match and free runtime textures. It applies per-phase rules when a region is
 * picked, draws the board, and turns pointer input on the board into selection. OnGUI fits a
 * 1600x900 reference layout into the screen's safe area and hands off by screen state; the
 * gameplay screen ends up in DrawBoard. DrawBoard draws owner-tinted regions, outlines, routes and
 * attack effects, then handles scroll, drag and tap; a tap goes through RegionAt and then
 * SelectRegion. These methods share selected, target, amount, zoom, pan, lastFeedback and the
 * message fields, and Action couples each successful model change to a Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Builds the style set once; a non-null label means the set has been built, so this can be
        /// called on every OnGUI event at almost no cost.
        /// </summary>
        void Styles()
        {
            if (label != null)
            {
                return;
            }

            // Font fallback chain: the atlas body font, then a font from Resources, then Unity's
            // built-in legacy runtime font.
            Font body = AtlasGraphics.BodyFont ?? Resources.Load<Font>("World/Manrope") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label = new GUIStyle(GUI.skin.label) { font = body, fontSize = 20, wordWrap = true, clipping = TextClipping.Overflow };
            label.normal.textColor = new Color32(238, 229, 208, 255);
            // small, heading and title are built from label, so they inherit its font, wrapping
            // and text colour; title also keeps heading's bold style.
            small = new GUIStyle(label) { fontSize = 16, clipping = TextClipping.Overflow };
            heading = new GUIStyle(label) { fontSize = 28, fontStyle = FontStyle.Bold };
            title = new GUIStyle(heading) { fontSize = 30 };
            button = new GUIStyle(GUI.skin.button) { font = body, fontSize = 19, wordWrap = true, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(12, 12, 6, 6), border = new RectOffset() };
            button.normal.textColor = Color.white;
            // These 1x1 textures are kept in fields so OnDestroy can destroy them; the focused
            // state reuses the normal background.
            buttonNormal = Solid(new Color32(37, 78, 92, 255));
            buttonHover = Solid(new Color32(56, 101, 111, 255));
            buttonActive = Solid(new Color32(68, 125, 119, 255));
            button.normal.background = buttonNormal;
            button.hover.background = buttonHover;
            button.active.background = buttonActive;
            button.focused.background = buttonNormal;
            // counter starts from label but swaps the light text colour for a dark one and centres
            // the text.
            counter = new GUIStyle(label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, clipping = TextClipping.Overflow };
            counter.normal.textColor = new Color32(9, 38, 50, 255);
        }

        /// <summary>
        /// Makes a one-pixel texture of a single colour for use as a stretched background; whoever
        /// keeps it is responsible for calling Destroy.
        /// </summary>
        Texture2D Solid(Color color)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, color);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Releases what this component created or subscribed to: the dice stage, the
        /// update-notification handler, the save session and the three button textures. Unity's
        /// implicit bool check skips textures that were never made.
        /// </summary>
        void OnDestroy()
        {
            if (atlasDiceStage != null) { atlasDiceStage.Dispose(); atlasDiceStage = null; }
            if (UpdateNotificationService.Instance != null)
            {
                UpdateNotificationService.Instance.OnValidUpdateMessageReceived -= OnNotificationServiceUpdateReceived;
            }
            
            if (saveSession != null) { saveSession.Dispose(); }
            if (circle) Destroy(circle);
            if (buttonNormal) Destroy(buttonNormal);
            if (buttonHover) Destroy(buttonHover);
            if (buttonActive) Destroy(buttonActive);
        }

        /// <summary>
        /// All payload fields are ignored; any valid update message only starts the silent update
        /// check.
        /// </summary>
        private void OnNotificationServiceUpdateReceived(string title, string body, string releaseId, int buildCode)
        {
            StartSilentAutoUpdateCheck();
        }

        void OnApplicationPause(bool paused)
        {
            // Saves when the app is paused as well as on quit, so progress is written even if the
            // OS ends a paused app without a quit callback.
            if (paused && model != null) { Save(); }
            HandleOnlineApplicationPause(paused);
        }

        public void OnApplicationFocus(bool focused)
        {
            appFocused = focused;
            // On losing focus, any drag and touch gesture is cancelled and board mouse input is
            // held off for 0.2 seconds through ignoreBoardMouseUntil. Regaining focus is forwarded
            // to the update service.
            if (!focused) { dragging = false; mapTouch.Cancel(); ignoreBoardMouseUntil = Time.unscaledTime + 0.2f; }
            else { UpdateNotificationService.Instance?.OnApplicationFocus(true); }
            HandleOnlineApplicationFocus(focused);
        }

        void OnApplicationQuit()
        {
            if (model != null) { Save(); }
        }

        /// <summary>
        /// Nothing is written while Preview, unresolvedSave or saveBusy is set. In an online match
        /// only the host writes, to online-match.json in the same folder as savePath, and any error
        /// there is swallowed. An online match never writes savePath itself.
        /// </summary>
        void Save()
        {
            if (Preview || unresolvedSave || saveBusy) { return; }
            if (isOnlineMatch)
            {
                // Yerel dosyaya host kopyası kaydı
                if (BraleMex.Online.OnlineManager.Instance != null && BraleMex.Online.OnlineManager.Instance.IsHost)
                {
                    try { WorldSave.Write(Path.Combine(Path.GetDirectoryName(savePath), "online-match.json"), map, model.State); } catch { }
                }
                return;
            }

            // A successful local write clears an earlier warning. A failure keeps the match in
            // memory, logs the exception type and message, and shows a warning through Notify.
            try { WorldSave.Write(savePath, map, model.State); saveWarning = ""; }
            catch (Exception e)
            {
                saveWarning = "Son değişiklikler kaydedilemedi. Ayarlar'dan yeniden deneyebilirsin.";
                Debug.LogWarning("WORLD_SAVE_FAILURE " + e.GetType().Name + ": " + e.Message);
                Notify(saveWarning);
            }
        }

        /// <summary>
        /// Shows a toast for 3.5 seconds. Repeats of the same text are dropped while more than one
        /// second of it remains. Example: shown at t=10 it lasts until 13.5; the same text at t=12
        /// is ignored (12 &lt; 12.5), while at t=12.6 it is shown again and lasts until 16.1.
        /// </summary>
        void Notify(string text)
        {
            if (string.IsNullOrEmpty(text)) { return; }
            // Tekrarlayan hatalar ekranı titretmesin; farklı uyarı veya zaman doldu ise göster.
            if (message == text && Time.realtimeSinceStartup < messageUntil - 1f) { return; }
            message = text;
            messageUntil = Time.realtimeSinceStartup + 3.5f;
        }

        /// <summary>
        /// Runs a model change and saves only if it did not throw; any exception's message is shown
        /// to the player and false is returned, so callers can tell whether the move happened.
        /// </summary>
        bool Action(Action action)
        {
            try { action(); Save(); return true; }
            catch (Exception exception) { Notify(exception.Message); return false; }
        }

        /// <summary>
        /// Team mode uses the model's names. Otherwise id 0 is the red side, which gets a colour
        /// suffix against the computer or a fallback label when player1Name is empty; every other
        /// id is the computer or the blue side, named by player2Name or its fallback.
        /// </summary>
        string Player(int id)
        {
            if (model.IsTeamMode) { return model.PlayerName(id); }
            return id == 0 ? (model.State.computerOpponent ? (string.IsNullOrEmpty(model.State.player1Name) ? "Sen (kırmızı)" : model.State.player1Name + " (kırmızı)") : (string.IsNullOrEmpty(model.State.player1Name) ? "Kırmızı" : model.State.player1Name)) : (model.State.computerOpponent ? "Bilgisayar" : (string.IsNullOrEmpty(model.State.player2Name) ? "Mavi" : model.State.player2Name));
        }
        /// <summary>
        /// Indexes the label array by the phase's enum value, so the Phase order must match this
        /// array: 0 draft, 1 attack, 2 fortify, 3 match over.
        /// </summary>
        string PhaseText() { return new[] { "Yerleştirme", "Saldırı", "Takviye", "Maç bitti" }[(int)model.State.phase]; }
        /// <summary>
        /// Draws the shared pixel texture tinted with c, then restores the previous GUI.color so
        /// later draws are not affected.
        /// </summary>
        void Fill(Rect r, Color c) { Color old = GUI.color; GUI.color = c; GUI.DrawTexture(r, pixel); GUI.color = old; }
        /// <summary>
        /// The enabled flag is combined with the surrounding GUI.enabled, which is then restored. A
        /// press is swallowed while ignoreUiClickUntil is in the future, a window DrawBoard opens
        /// after a map drag.
        /// </summary>
        bool Button(Rect r, string text, bool enabled = true)
        {
            bool ignoreClick = Time.unscaledTime < ignoreUiClickUntil;
            bool old = GUI.enabled; GUI.enabled = enabled && old; bool pressed = AtlasGraphics.Button(r, text, v1BtnDark != null ? v1BtnDark : button); GUI.enabled = old; return pressed && !ignoreClick;
        }

        /// <summary>
        /// Routes a board pick by phase and updates selected, target and amount. Every rejected
        /// pick explains itself through Notify. Region ids are 1-based, so selected and target use
        /// -1 for "none".
        /// </summary>
        public void SelectRegion(int id)
        {
            MatchState state = model.State;
            // Off-turn online players get a message; during the computer's turn picks are ignored
            // silently.
            if (isOnlineMatch && !IsOnlineMyTurn()) { Notify("Şu anda sıra sende değil. " + model.PlayerName(state.player) + " oyuncusunun turu bekleniyor."); return; }
            if (ComputerTurn) { return; }
            touchInspectedRegion = -1;
            PlayCue(GameCue.Select);
            if (state.phase == Phase.Draft)
            {
                // In draft a region may be reinforced if it is owned, or in team mode if it
                // belongs to a living teammate; help to allies is limited by the per-turn aid
                // budget, and regions already at the army cap are refused.
                bool own = state.owners[id] == state.player;
                bool ally = !own && model.IsTeamMode && model.Team(state.owners[id]) == model.Team(state.player) && !model.IsEliminated(state.owners[id]);
                if (!own && !ally) { Notify("Burası rakip (" + model.PlayerName(state.owners[id]) + ") bölgesi. Yalnızca kendi veya yaşayan müttefikinin bölgelerine takviye yapabilirsin."); return; }
                if (ally && model.RemainingDraftAidBudget <= 0) { Notify("Bu tur müttefik yardım bütçeni (" + model.DraftAidBudget + " asker) doldurdun."); return; }
                if (state.troops[id] >= model.EffectiveArmyCap) { Notify("Bu bölge azami asker kapasitesine (" + model.EffectiveArmyCap + ") ulaştı. Başka bir bölge seç."); return; }
                selected = id; target = -1;
                // Placement limit for own regions is min(reserve, cap - troops); for ally regions
                // the remaining aid budget is also applied. Example: reserve 5, cap 10, troops 8
                // gives max 2, so an amount of 4 becomes 2. Max(1, max) keeps the clamp range
                // valid when the limit is 0, which leaves amount at 1.
                int max = own ? Math.Min(state.reserve, model.EffectiveArmyCap - state.troops[id]) : Math.Min(state.reserve, Math.Min(model.RemainingDraftAidBudget, model.EffectiveArmyCap - state.troops[id]));
                amount = Mathf.Clamp(amount, 1, Math.Max(1, max));
            }
            else if (state.phase == Phase.Attack)
            {
                // Clicking any owned region (re)selects it as the attack source and clears the
                // target, even with fewer than 2 troops; in that case it only warns. Clicking a
                // foreign region with no source selected asks for a source first.
                if (selected < 0 || state.owners[id] == state.player)
                {
                    if (state.owners[id] == state.player)
                    {
                        if (state.troops[id] < 2) { Notify("Saldırı için kaynak bölgede en az 2 asker olmalıdır (1 asker bölgeyi korumak için kalır)."); }
                        selected = id; target = -1; return;
                    }
                    Notify("Önce saldırmak için en az 2 askeri olan kendi bölgenden birini seç."); return;
                }
                // In team mode a teammate's region is never a valid target.
                if (model.IsTeamMode && model.Team(state.owners[id]) == model.Team(state.player)) { Notify("Takım arkadaşının (" + model.PlayerName(state.owners[id]) + ") bölgesine saldıramazsın."); target = -1; return; }
                // Only adjacency is checked here, against the source's neighbour list; a
                // non-neighbour clears the target instead of setting it.
                if (selected > 0 && !model.Region(selected).neighbors.Contains(id)) { Notify(model.Region(id).name + ", " + model.Region(selected).name + " bölgesine komşu değil. Yalnızca komşu rakip bölgelere saldırabilirsin."); target = -1; }
                else target = id;
            }
            else if (state.phase == Phase.Fortify)
            {
                // Fortify can be used once per turn; after that every pick is refused.
                if (state.fortified) { Notify("Bu tur takviye hakkını zaten kullandın. 'Turu bitir'e basabilirsin."); return; }
                // With no source selected, or a source no longer owned by the current player, the
                // pick must choose an owned source; an ally's region gets its own refusal because
                // troops cannot be pulled from allies.
                if (selected < 0 || state.owners[selected] != state.player)
                {
                    if (state.owners[id] != state.player)
                    {
                        if (model.IsTeamMode && model.Team(state.owners[id]) == model.Team(state.player) && !model.IsEliminated(state.owners[id])) { Notify("Takviye kaynağı kendi bölgen olmalıdır. Müttefikinden asker çekemezsin."); return; }
                        Notify("Takviye için önce asker aktarmak istediğin kendi bölgeni seç."); return;
                    }
                    if (state.troops[id] < 2) { Notify("Asker aktarmak için bölgede en az 2 asker olmalıdır."); }
                    selected = id; target = -1; return;
                }
                // Clicking the source again keeps it and only clears the target.
                if (selected == id) { selected = id; target = -1; return; }
                bool ownTarget = state.owners[id] == state.player;
                bool allyTarget = !ownTarget && model.IsTeamMode && model.Team(state.owners[id]) == model.Team(state.player) && !model.IsEliminated(state.owners[id]);
                if (ownTarget || allyTarget)
                {
                    // The model decides whether the move is legal; when it is, amount is clamped
                    // to the model's maximum for this source and target, with 1 as the floor.
                    string fortifyError = model.FortifyError(selected, id);
                    if (fortifyError != null) { Notify(fortifyError); target = -1; }
                    else
                    {
                        target = id;
                        int maxAmount = model.MaxFortifyAmount(selected, target);
                        amount = Mathf.Clamp(amount, 1, Math.Max(1, maxAmount));
                    }
                }
                else { Notify("Takviye hedefi kendi bölgen veya yaşayan bir müttefikinin bölgesi olmalıdır."); target = -1; }
            }
        }

        /// <summary>
        /// OnGUI runs for every GUI event, so the style setup is repeated each time but only builds
        /// once. A degenerate safe area skips the frame entirely.
        /// </summary>
        void OnGUI()
        {
            if (model == null) { return; }
            Styles();
            InitV1Styles();
            ApplyAtlasStyles();
            Rect safe = Screen.safeArea;
            if (safe.width < 1f || safe.height < 1f) { return; }
            const float referenceWidth = 1600f, referenceHeight = 900f;
            // Uniform scale that fits the reference size inside the safe area. Example: a
            // 2400x1080 safe area gives min(1.5, 1.2) = 1.2, so layout code works in a 2000x900
            // virtual space.
            float screenScale = Mathf.Min(safe.width / referenceWidth, safe.height / referenceHeight);
            float w = safe.width / screenScale;
            float h = safe.height / screenScale;
            GameplayLayout.CurrentScale = screenScale;
            // The y offset uses Screen.height - safe.yMax because Screen.safeArea is measured from
            // the bottom while GUI coordinates start at the top.
            GUI.matrix = Matrix4x4.TRS(new Vector3(safe.x, Screen.height - safe.yMax, 0f), Quaternion.identity, new Vector3(screenScale, screenScale, 1f));
            if (screenState == ScreenState.MainMenu) { DrawV1MainMenu(w, h); return; }
            if (screenState == ScreenState.Setup) { DrawV1Setup(w, h); return; }
            if (screenState == ScreenState.OnlineLobby) { DrawV1OnlineLobby(w, h); return; }
            DrawV1Gameplay(w, h);
        }

        Rect MapRect(Rect area)
        {
            return MapNavigation.View(area, zoom, pan);
        }

        /// <summary>
        /// Draws the map inside area and, when interactive, handles scroll zoom, drag panning and
        /// tap selection. scale maps map pixels to view pixels; hover is suppressed while the
        /// conquest banner is open under the pointer.
        /// </summary>
        void DrawBoard(Rect area, bool interactive)
        {
            Rect view = MapRect(area);
            float scale = view.width / MapTopology.Width;
            bool conquestBannerOpen = Time.unscaledTime < conquestBannerUntil && BattleLayout.GetConquestBannerRect(area).Contains(Event.current.mousePosition);
            hovered = interactive && !SuppressBoardMouse && !conquestBannerOpen ? RegionAt(area, view, Event.current.mousePosition) : -1;
            int inspected = EffectiveInspectedRegion;
            GUI.BeginGroup(area);
            // Sea links are drawn first so region textures sit on top of them.
            if (seaLinks != null) { GUI.color = Color.white; DrawMapTexture(view, seaLinks); }
            foreach (Region region in map.regions)
            {
                // Each region is tinted with its owner's colour; during a visible conquest
                // feedback the captured region fades from the previous owner's colour to the new
                // one.
                Color color = PlayerColor(model.State.owners[region.id]);
                if (MovementVisible && lastFeedback.target == region.id && lastFeedback.kind == FeedbackKind.Conquest)
                    color = Color.Lerp(PlayerColor(lastFeedback.previousOwner), PlayerColor(lastFeedback.owner), lastFeedback.Progress(Time.unscaledTime));
                GUI.color = color;
                DrawMapTexture(new Rect(view.x + region.x * scale, view.y + region.y * scale, region.w * scale, region.h * scale), textures[region.id]);
            }
            GUI.color = Color.white;
            // With the guide on and a source selected, every region the model accepts as a target
            // is outlined. This asks the model once per region.
            if (model.State.guideEnabled && selected > 0)
            {
                if (model.State.phase == Phase.Attack) { foreach (Region region in map.regions) if (region.id != selected && model.AttackError(selected, region.id) == null) Outline(region.id, view, scale, new Color(1f, 0.35f, 0.25f, 0.85f)); }
                else if (model.State.phase == Phase.Fortify) { foreach (Region region in map.regions) if (region.id != selected && model.FortifyError(selected, region.id) == null) Outline(region.id, view, scale, new Color(0.42f, 0.95f, 0.82f, 0.85f)); }
            }
            // Outlines are drawn in priority order, so later ones sit on top: last changed region,
            // inspected region, then selected and target. Regions already shown as selected or
            // target are skipped earlier to avoid double outlines.
            if (lastChangedRegion > 0 && lastChangedRegion != selected && lastChangedRegion != target) Outline(lastChangedRegion, view, scale, new Color(0.96f, 0.76f, 0.28f, 0.8f));
            if (inspected > 0 && inspected != selected && inspected != target) Outline(inspected, view, scale, new Color(1f, 1f, 1f, 0.65f));
            if (selected > 0) Outline(selected, view, scale, new Color(1f, 0.88f, 0.2f, 1f));
            if (target > 0) Outline(target, view, scale, new Color(1f, 0.55f, 0.1f, 1f));
            if (selected > 0 && target > 0)
            {
                // Fortify draws the owned path returned by the model; attack draws a direct
                // source-to-target line. Only the intermediate regions of the route are outlined,
                // because i stops before the last element.
                int[] route = model.State.phase == Phase.Fortify ? model.OwnedPath(selected, target) : new[] { selected, target };
                DrawRoute(route, view, scale, model.State.phase == Phase.Fortify ? Color.cyan : new Color(1f, 0.65f, 0.2f), 3.5f);
                for (int i = 1; i < route.Length; i++) if (i < route.Length - 1) Outline(route[i], view, scale, new Color(0.42f, 0.95f, 0.82f, 0.8f));
            }
            // The attack effect falls back to the battle being prepared, then the running battle,
            // so it keeps playing after selection has been cleared.
            int animSource = selected > 0 ? selected : (activePrepareBattle != null ? activePrepareBattle.source : (battle != null ? battle.source : -1));
            int animTarget = target > 0 ? target : (activePrepareBattle != null ? activePrepareBattle.target : (battle != null ? battle.target : -1));
            if (animSource > 0 && animTarget > 0 && (model.State.phase == Phase.Attack || activePrepareBattle != null || battle != null)) { DrawAttackMapAnimation(animSource, animTarget, view, scale); }

            int player = ActivePerspectivePlayer;
            int myTeam = model.IsTeamMode ? model.Team(player) : 0;
            // Badges are drawn after all region fills so troop counters stay above the map.
            foreach (Region r in map.regions) DrawAtlasRegionBadge(r, view, scale, area);
            DrawFeedback(view, scale, area);
            Color32 frameColor = new Color32(12, 24, 34, 255);
            // A 16-pixel frame is drawn on every edge; RegionAt ignores the same band, so the
            // frame cannot be tapped.
            Fill(new Rect(0, 0, area.width, 16), frameColor); Fill(new Rect(0, area.height - 16, area.width, 16), frameColor); Fill(new Rect(0, 0, 16, area.height), frameColor); Fill(new Rect(area.width - 16, 0, 16, area.height), frameColor);
            if (inspected > 0)
            {
                Region r = model.Region(inspected);
                Rect card = GameplayLayout.GetInspectionCardRect(area.width, area.height);
                Fill(card, V1Theme.InsetDark);
                DrawRectOutline(card, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
                int owner = model.State.owners[inspected];
                string teamTag = "";
                if (model.IsTeamMode)
                {
                    if (owner == player) teamTag = " [SEN]";
                    else if (model.Team(owner) == myTeam) teamTag = " [TAKIM ARKADAŞI]";
                    else teamTag = " [DÜŞMAN]";
                }
                string text = "P" + (owner + 1) + " · " + model.PlayerName(owner);
                if (model.IsTeamMode) text += " (" + model.TeamName(model.Team(owner)) + ")";
                text += " · " + model.State.troops[inspected] + " asker";
                AtlasGraphics.Label(new Rect(card.x + 12, card.y + 6, 276f, 52), r.name + teamTag + "\n" + text, v1Small != null ? v1Small : small);
                // The close button is shown only for inspections opened by a tap, not for hover
                // inspection.
                if (touchInspectedRegion > 0)
                {
                    Rect close = GameplayLayout.GetInspectionCardCloseRect(area.width, area.height);
                    if (Button(close, "✕", true))
                        touchInspectedRegion = -1;
                }
            }
            GUI.EndGroup();

            if (interactive && !SuppressBoardMouse)
            {
                // After EndGroup positions are in outer coordinates again, which is why
                // inspection-card checks subtract area.position.
                Event e = Event.current; Vector2 p = e.mousePosition;
                // Each wheel notch zooms by a factor of 1.15, in or out, anchored at the pointer's
                // position in the board.
                if (e.type == EventType.ScrollWheel && area.Contains(p)) { MapNavigation.ZoomAt(area, p - area.position, zoom * (e.delta.y < 0f ? 1.15f : 1f / 1.15f), ref zoom, ref pan); e.Use(); }
                bool overInspectionCard = touchInspectedRegion > 0 && GameplayLayout.GetInspectionCardRect(area.width, area.height).Contains(p - area.position);
                bool overConquestBanner = Time.unscaledTime < conquestBannerUntil && BattleLayout.GetConquestBannerRect(area).Contains(p);
                // A left press inside the board starts a possible drag unless it lands on the
                // inspection card or the conquest banner.
                if (e.type == EventType.MouseDown && e.button == 0 && area.Contains(p) && !overInspectionCard && !overConquestBanner) { dragging = true; moved = false; pointerStart = p; dragStart = p; panStart = pan; e.Use(); }
                if (e.type == EventType.MouseDrag && dragging)
                {
                    // Movement over 7 pixels turns a press into a pan. While panning, UI clicks
                    // are blocked for 0.15 seconds so releasing over a button does not press it.
                    if (Vector2.Distance(pointerStart, p) > 7f) moved = true;
                    if (moved) { pan = panStart + p - dragStart; ClampPan(area); ignoreUiClickUntil = Time.unscaledTime + .15f; }
                    e.Use();
                }
                // A release without panning is a tap. On mobile, picking uses the touch tolerance.
                // During the computer's turn or another player's online turn a tap only opens the
                // inspection card; otherwise it selects. A miss closes the card.
                if (e.type == EventType.MouseUp && dragging) { dragging = false; if (!moved && !overConquestBanner) { int id = RegionAt(area, view, p, Application.isMobilePlatform); if (id > 0) { if (ComputerTurn || (isOnlineMatch && !IsOnlineMyTurn())) touchInspectedRegion = id; else { touchInspectedRegion = -1; SelectRegion(id); } } else touchInspectedRegion = -1; } e.Use(); }
            }
        }

        /// <summary>
        /// Resolves a pointer to a region id, or -1. It checks atlas counters first, then map
        /// counters, then the hit texture's red channel, and finally, for touch, a more tolerant
        /// counter search.
        /// </summary>
        int RegionAt(Rect area, Rect view, Vector2 pointer, bool touch = false)
        {
            if (!new Rect(area.x + 16, area.y + 16, area.width - 32, area.height - 32).Contains(pointer)) return -1;
            var localPointer = pointer - area.position;
            int atlasCounter = AtlasCounterAt(view, area.size, localPointer);
            if (atlasCounter > 0) return atlasCounter;

            int counterId = MapPicking.Counter(map, view, area.size, zoom, localPointer);
            if (counterId > 0) return counterId;

            Vector2 local = MapCoordinates.Pixel(area, view, pointer); int x = Mathf.FloorToInt(local.x), y = Mathf.FloorToInt(local.y);
            if (x < 0 || x >= MapTopology.Width || y < 0 || y >= MapTopology.Height) return -1;
            int id = hit != null ? PixelAccess.GetRedByteSafe(hit, x, 1109 - y) : 0;
            // Only red values 1 to 42 count as region ids; any other value is a miss.
            if (id >= 1 && id <= 42) return id;
            return touch ? MapPicking.Counter(map, view, area.size, zoom, localPointer, true) : -1;
        }

        /// <summary>
        /// Outline textures are drawn with a 4-map-pixel margin on each side of the region's
        /// bounds.
        /// </summary>
        void Outline(int id, Rect view, float scale, Color color)
        {
            // OnGUI layout pass'inde texture asset'ları CPU'ya okutulmaz.
            if (Event.current.type != EventType.Repaint) return;
            Region r = model.Region(id); GUI.color = color;
            DrawMapTexture(new Rect(view.x + (r.x - 4f) * scale, view.y + (r.y - 4f) * scale, (r.w + 8f) * scale, (r.h + 8f) * scale), outlines[id]); GUI.color = Color.white;
        }

        /// <summary>
        /// Clips the destination rect to the board and crops the UV rect to match, so partly
        /// off-board textures are not drawn outside. Example: x = -50 and width 200 give a visible
        /// left edge of 0 and a u offset of 50/200 = 0.25 with a u width of 0.75. The v offset is
        /// measured from the bottom because texture coordinates start there.
        /// </summary>
        void DrawMapTexture(Rect rect, Texture2D texture)
        {
            float left = Mathf.Max(0f, rect.x), top = Mathf.Max(0f, rect.y);
            float right = Mathf.Min(board.width, rect.xMax), bottom = Mathf.Min(board.height, rect.yMax);
            if (right <= left || bottom <= top) return;
            Rect visible = new Rect(left, top, right - left, bottom - top);
            Rect uv = new Rect((left - rect.x) / rect.width, 1f - (bottom - rect.y) / rect.height, visible.width / rect.width, visible.height / rect.height);
            GUI.DrawTextureWithTexCoords(visible, texture, uv, true);
        }

        /// <summary>
        /// Records the latest map change. Transfers store the owned path as their route. A deferred
        /// feedback leaves started unset and plays no cue; ReplayFeedback starts it later.
        /// </summary>
        void ShowFeedback(int from, int to, int count, int owner, int previous, FeedbackKind kind, bool deferred = false)
        {
            lastChangedRegion = to > 0 ? to : from;
            lastFeedback = new MapFeedback(
                from, to, count, owner, previous, kind,
                kind == FeedbackKind.Transfer ? model.OwnedPath(from, to) : null);
            if (!deferred) { lastFeedback.started = Time.unscaledTime; PlayMovementCue(kind); }
        }

        /// <summary>
        /// Moves the camera to the feedback route and restarts its animation; a route that crosses
        /// the map seam resets to the full, unzoomed view.
        /// </summary>
        void ReplayFeedback(Rect area)
        {
            if (lastFeedback == null) { return; }
            Vector2[] points = lastFeedback.Route.Select(id => { Region r = model.Region(id); return new Vector2(r.cx, r.cy); }).ToArray();
            if (MapTopology.CrossesSeam(points)) { zoom = 1f; pan = Vector2.zero; }
            else MapNavigation.Focus(area, points, ref zoom, ref pan);
            lastFeedback.started = Time.unscaledTime;
        }

        Vector2[] RoutePoints(IReadOnlyList<int> route)
        {
            return route.Select(id => { Region r = model.Region(id); return new Vector2(r.cx, r.cy); }).ToArray();
        }

        /// <summary>
        /// MapTopology.Segments turns the route's region centres into line segments, which are
        /// scaled into view space.
        /// </summary>
        void DrawRoute(IReadOnlyList<int> route, Rect view, float scale, Color color, float width)
        {
            if (Event.current.type != EventType.Repaint) return;
            foreach (MapSegment segment in MapTopology.Segments(RoutePoints(route)))
                DrawLine(view.position + segment.from * scale, view.position + segment.to * scale, color, width);
        }

        /// <summary>
        /// Attack marker between source and target, drawn only in the repaint pass; the atlas
        /// effect replaces it when atlas graphics are available.
        /// </summary>
        void DrawAttackMapAnimation(int srcId, int tgtId, Rect view, float scale)
        {
            // Harita animasyonu yalnızca çizim geçişinde ekleniyor; layout/hit testlerine girmiyor.
            if (Event.current.type != EventType.Repaint) { return; }
            if (AtlasGraphics.Available) { DrawAtlasAttackEffect(srcId, tgtId, view, scale); return; }

            Region src = model.Region(srcId);
            Region tgt = model.Region(tgtId);
            if (src == null || tgt == null) { return; }

            // Unwrap adjusts the two centres for the map seam before the line is drawn.
            Vector2[] pts = MapTopology.Unwrap(new[] { new Vector2(src.cx, src.cy), new Vector2(tgt.cx, tgt.cy) });
            Vector2 start = new Vector2(view.x + pts[0].x * scale, view.y + pts[0].y * scale);
            Vector2 end = new Vector2(view.x + pts[1].x * scale, view.y + pts[1].y * scale);

            // Reduced motion lowers the travel speed from 1.8 to 0.8 cycles per second.
            float speed = preferences != null && preferences.reducedMotion ? 0.8f : 1.8f;
            float t = Time.unscaledTime * speed;
            int stepCount = 6;
            for (int i = 0; i < stepCount; i++)
            {
                // Six dots are spaced 1/6 of a cycle apart and loop from 0 to 1 along the line.
                // Size and alpha peak in the middle: at u = 0.5 a dot is 12 pixels and fully
                // opaque, and it shrinks back to 7 pixels at the ends.
                float u = (t + i / (float)stepCount) % 1f;
                Vector2 p = Vector2.Lerp(start, end, u);
                float size = 7f + 5f * Mathf.Sin(u * Mathf.PI);
                float alpha = Mathf.Sin(u * Mathf.PI);
                GUI.color = new Color(1f, 0.42f, 0.15f, alpha * 0.95f);
                DrawMapTexture(new Rect(p.x - size * 0.5f, p.y - size * 0.5f, size, size), circle);
            }

            Vector2 mid = Vector2.Lerp(start, end, 0.5f);
            // The midpoint marker pulses between 13 and 19 pixels and between 0.65 and 1 alpha.
            float midPulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f);
            float midSize = 13f + midPulse * 6f;
            GUI.color = new Color(1f, 0.88f, 0.25f, 0.65f + midPulse * 0.35f);
            DrawMapTexture(new Rect(mid.x - midSize * 0.5f, mid.y - midSize * 0.5f, midSize, midSize), circle);

            Vector2 targetCenter = new Vector2(view.x + tgt.cx * scale, view.y + tgt.cy * scale);
            // The target ring follows the counter size, 15 * sqrt(zoom) clamped to 13..26. At zoom
            // 1 the ring's diameter swings between 40 and 56 pixels while it fades.
            float counterDiameter = Mathf.Clamp(15f * Mathf.Sqrt(zoom), 13f, 26f);
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f);
            float pulseSize = counterDiameter + 5f + pulse * 8f;
            GUI.color = new Color(1f, 0.22f, 0.12f, 0.6f * (1f - pulse * 0.5f));
            DrawMapTexture(new Rect(targetCenter.x - pulseSize, targetCenter.y - pulseSize, pulseSize * 2f, pulseSize * 2f), circle);
            // Resets the tint so later GUI draws are not coloured.
            GUI.color = Color.white;
        }
    }
}
