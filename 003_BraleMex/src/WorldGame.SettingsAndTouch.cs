/*
 * Draws the settings panel, opens and restores the match save, routes the back action, and turns
 * touch input into map pan, zoom and region taps. Settings edits go into pendingPreferences and
 * pendingGuide, and reach preferences, the preferences file, the match state and the notification
 * service only when the apply button succeeds. OpenSaveSession takes the lock file, loads the
 * save, and hands any loaded state to RestoreGameSession, which picks the modal to resume on.
 * UpdateMapTouch turns Unity touches into canvas-space contacts for StepMapTouch. Map gestures set
 * ignoreUiClickUntil, which every V1Button overload checks, so a gesture that ends over a button
 * does not also press it.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using Unity.Collections;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Runs on each GUI pass while settings are open. Every control edits only the pending
        /// copies, so closing without applying leaves preferences untouched.
        /// </summary>
        void DrawSettings()
        {
            // Refreshes the permission status on each draw, so the update-notification toggle
            // below checks the current system state.
            if (UpdateNotificationService.Instance != null)
            {
                UpdateNotificationService.Instance.UpdatePermissionStatusFromSystem();
            }
            // A null pending copy is the signal to take a fresh snapshot. Defaults are created
            // first if no preferences were ever loaded, so Copy has a source.
            if (pendingPreferences == null)
            {
                if (preferences == null) { preferences = new GamePreferences(); }
                pendingPreferences = preferences.Copy();
                pendingGuide = preferences.guideEnabled;
            }
            // Falls back to the base styles when the themed styles are missing.
            GUIStyle body = v1Body != null ? v1Body : label;
            GUIStyle sm = v1Small != null ? v1Small : small;

            Rect guideCard = new Rect(28f, 74f, 744f, 56f);
            Fill(guideCard, V1Theme.InsetDark);
            DrawRectOutline(guideCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
            AtlasGraphics.Label(new Rect(guideCard.x + 16f, guideCard.y + 6f, 480f, 24f), "Yönlendirmeler", body);
            AtlasGraphics.Label(new Rect(guideCard.x + 16f, guideCard.y + 30f, 480f, 20f), "Uygun bölgeleri, hedef seçeneklerini ve hamle adımlarını gösterir.", sm);
            Rect guideButton = new Rect(guideCard.xMax - 180f, guideCard.y + 8f, 164f, 40f);
            string guideText = pendingGuide ? "Açık" : "Kapalı";
            // A gold style marks the option that is on and a dark style marks the one that is off.
            // The same pattern is used for every toggle and pace chip below.
            GUIStyle guideStyle = pendingGuide ? (v1BtnGold ?? button) : (v1BtnDark ?? button);
            if (V1Button(guideButton, guideText, guideStyle)) { PlayCue(GameCue.Select); pendingGuide = !pendingGuide; }

            Rect motionCard = new Rect(28f, 134f, 744f, 56f);
            Fill(motionCard, V1Theme.InsetDark);
            DrawRectOutline(motionCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
            AtlasGraphics.Label(new Rect(motionCard.x + 16f, motionCard.y + 6f, 480f, 24f), "Hareketi Azalt", body);
            AtlasGraphics.Label(new Rect(motionCard.x + 16f, motionCard.y + 30f, 480f, 20f), "Zar beklemesini, geçiş gecikmelerini ve kamera efektlerini atlar.", sm);
            Rect motionButton = new Rect(motionCard.xMax - 180f, motionCard.y + 8f, 164f, 40f);
            string motionText = pendingPreferences.reducedMotion ? "Açık" : "Kapalı";
            GUIStyle motionStyle = pendingPreferences.reducedMotion ? (v1BtnGold ?? button) : (v1BtnDark ?? button);
            if (V1Button(motionButton, motionText, motionStyle)) { PlayCue(GameCue.Select); pendingPreferences.reducedMotion = !pendingPreferences.reducedMotion; }

            Rect paceCard = new Rect(28f, 194f, 744f, 66f);
            Fill(paceCard, V1Theme.InsetDark);
            DrawRectOutline(paceCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
            AtlasGraphics.Label(new Rect(paceCard.x + 16f, paceCard.y + 6f, 712f, 22f), "Bilgisayarın Hamle Hızı", body);
            string[] paceLabels = new string[] { "Hızlı (0.25s)", "Normal (0.65s)", "Sakin (1.30s)" };
            // The inner width of the card is 744 - 32 = 712. Three chips with two 10-unit gaps
            // fill it: 3 × 230.667 + 20 = 712.
            float paceChipW = 230.66666666666666f;
            for (int p = 0; p < 3; p++)
            {
                // aiPace is the index of the chip, from 0 to 2, matching paceLabels. A value
                // outside that range lights no chip.
                bool active = pendingPreferences.aiPace == p;
                Rect r = new Rect(paceCard.x + 16f + p * (paceChipW + 10f), paceCard.y + 28f, paceChipW, 32f);
                if (V1Button(r, paceLabels[p], active ? (v1BtnGold ?? button) : (v1BtnDark ?? button))) { PlayCue(GameCue.Select); pendingPreferences.aiPace = p; }
            }

            Rect soundCard = new Rect(28f, 264f, 744f, 66f);
            Fill(soundCard, V1Theme.InsetDark);
            DrawRectOutline(soundCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
            AtlasGraphics.Label(new Rect(soundCard.x + 16f, soundCard.y + 8f, 200f, 22f), "Ses Düzeyi", body);
            // Shows the slider value as a rounded percentage. For example, 0.456 becomes 46, and
            // the label reads "%46".
            int volumePercent = Mathf.RoundToInt(pendingPreferences.soundVolume * 100f);
            AtlasGraphics.Label(new Rect(soundCard.x + 16f, soundCard.y + 32f, 80f, 24f), "%" + volumePercent, sm);
            pendingPreferences.soundVolume = GUI.HorizontalSlider(new Rect(soundCard.x + 100f, soundCard.y + 36f, 460f, 24f), pendingPreferences.soundVolume, 0, 1);
            Rect listenButton = new Rect(soundCard.xMax - 160f, soundCard.y + 14f, 144f, 38f);
            // Plays a preview at the pending volume without applying it. If there is no audio
            // component, the click does nothing.
            if (V1Button(listenButton, "Dinle", v1BtnDark ?? button) && gameAudio != null) { gameAudio.Play(GameCue.Place, pendingPreferences.soundVolume); }

            Rect updateCard = new Rect(28f, 334f, 744f, 56f);
            Fill(updateCard, V1Theme.InsetDark);
            DrawRectOutline(updateCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
            AtlasGraphics.Label(new Rect(updateCard.x + 16f, updateCard.y + 6f, 480f, 24f), "Güncelleme Bildirimleri", body);
            AtlasGraphics.Label(new Rect(updateCard.x + 16f, updateCard.y + 30f, 480f, 20f), "Yeni bir sürüm yayınlandığında bildirim al.", sm);
            Rect updateButton = new Rect(updateCard.xMax - 180f, updateCard.y + 8f, 164f, 40f);
            string updateText = pendingPreferences.updateNotificationsEnabled ? "Açık" : "Kapalı";
            GUIStyle updateStyle = pendingPreferences.updateNotificationsEnabled ? (v1BtnGold ?? button) : (v1BtnDark ?? button);
            if (V1Button(updateButton, updateText, updateStyle))
            {
                PlayCue(GameCue.Select);
                // Turning notifications on can detour through a modal. If permission was denied, a
                // help modal opens. If permission has not been asked yet, an info modal opens. In
                // both cases the pending flag stays off. It is set directly only when there is no
                // service or permission is in some other state. Turning notifications off always
                // takes effect at once.
                if (!pendingPreferences.updateNotificationsEnabled)
                {
                    var svc = UpdateNotificationService.Instance;
                    if (svc != null && svc.PermissionStatus == UpdateNotificationService.PermissionState.Denied)
                    {
                        modal = "notificationDeniedHelp";
                    }
                    else if (svc != null && svc.PermissionStatus == UpdateNotificationService.PermissionState.NotDetermined)
                    {
                        modal = "notificationPermissionInfo";
                    }
                    else
                    {
                        pendingPreferences.updateNotificationsEnabled = true;
                    }
                }
                else
                {
                    pendingPreferences.updateNotificationsEnabled = false;
                }
            }

            Rect versionCard = GetSettingsVersionCardRect();
            Fill(versionCard, V1Theme.InsetDark);
            DrawRectOutline(versionCard, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
            // AppVersionConfig supplies the version shown and the protocol number. The platform
            // text is only Android or Windows, chosen by IsMobilePlatform.
            AtlasGraphics.Label(new Rect(versionCard.x + 16f, versionCard.y + 6f, 480f, 24f), "Dunya Klasik " + AppVersionConfig.FullVersionString, body);
            AtlasGraphics.Label(new Rect(versionCard.x + 16f, versionCard.y + 30f, 480f, 20f), "Protokol: v" + AppVersionConfig.ProtocolVersion + "  ·  Platform: " + (IsMobilePlatform ? "Android" : "Windows"), sm);
            if (V1Button(GetSettingsVersionButtonRect(versionCard), "Sürümü Denetle", v1MenuBtnSmall ?? v1BtnDark ?? button)) { PlayCue(GameCue.Select); TriggerVersionCheck(null); }

            // The status line shows the first that applies: the settings error, then the save
            // warning, then the recovered-backup notice, then the default hint. The first two are
            // drawn in the red team colour.
            string settingsStatusText = !string.IsNullOrEmpty(settingsError) ? settingsError : (!string.IsNullOrEmpty(saveWarning) ? saveWarning : (saveRecovered ? "Maç sağlam yedekten kurtarıldı; okunamayan dosyanın kopyası saklandı." : "Seçtiğin ayarlar sonraki oyun açılışlarında korunur."));
            GUIStyle statusStyle = new GUIStyle(sm) { alignment = TextAnchor.MiddleLeft };
            statusStyle.normal.textColor = (!string.IsNullOrEmpty(settingsError) || !string.IsNullOrEmpty(saveWarning)) ? V1Theme.RedTeam : V1Theme.TextSecondary;
            // When a save warning exists, the label narrows to 480 units so it ends before the
            // retry button, which starts at x = 530.
            AtlasGraphics.Label(new Rect(28f, 456f, string.IsNullOrEmpty(saveWarning) ? 744f : 480f, 20f), settingsStatusText, statusStyle);
            if (!string.IsNullOrEmpty(saveWarning))
            {
                if (V1Button(new Rect(530f, 450f, 242f, 32f), "Kaydetmeyi yeniden dene", v1BtnDark ?? button)) { Save(); }
            }

            // Applying runs in a fixed order: validate, write the file, then copy into
            // preferences. If Validate or the write throws, the catch runs before preferences is
            // replaced, so the earlier settings remain in use. Only settingsError is set, and the
            // panel stays open.
            if (V1Button(new Rect(28f, 480f, 362f, 52f), "Ayarları Uygula", v1BtnCoral ?? button))
            {
                try
                {
                    // pendingGuide is kept apart from pendingPreferences while editing, so it is
                    // merged back here before validation.
                    pendingPreferences.guideEnabled = pendingGuide; pendingPreferences.Validate();
                    // In Preview mode nothing is written to disk, but the settings still apply for
                    // the session.
                    if (!Preview) { PreferencesFile.Write(preferencesPath, pendingPreferences); }
                    // The guide flag is also pushed into the live match state, if there is one, so
                    // it takes effect without a reload.
                    preferences = pendingPreferences.Copy(); if (model != null && model.State != null) { model.State.guideEnabled = pendingGuide; }
                    if (UpdateNotificationService.Instance != null)
                    {
                        // The service receives the applied preferences, not the pending copy, so
                        // it never sees values that were not validated.
                        UpdateNotificationService.Instance.SyncPreferences(preferences);
                        UpdateNotificationService.Instance.SetNotificationsEnabled(preferences.updateNotificationsEnabled);
                    }
                    Save(); CloseModal(); Notify("Oyun ayarları uygulandı.");
                }
                catch (Exception) { settingsError = "Ayarlar kaydedilemedi. Önceki tercihler korundu; yeniden deneyebilirsin."; }
            }
            if (V1Button(new Rect(410f, 474f, 362f, 52f), "Oyunu Kapat", v1BtnDark ?? button)) { RequestExit(); }
        }

        /// <summary>
        /// Returns false only when the lock cannot be taken. In that case it opens the saveBusy
        /// modal and skips loading, so this window never touches the save files.
        /// </summary>
        bool OpenSaveSession()
        {
            try
            {
                // The lock is created only once, and later calls reuse it. A retry after a failure
                // reaches this line again because saveSession is still null.
                if (saveSession == null) { saveSession = new SaveSession(savePath + ".lock"); }
            }
            catch (Exception exception)
            {
                saveBusy = true; modal = "saveBusy"; Debug.LogWarning("WORLD_SESSION_UNAVAILABLE " + exception.GetType().Name); return false;
            }
            // There are three load outcomes. A state, possibly from the backup, is restored. Files
            // that exist but cannot be read mark the save as unresolved and show an error. No
            // files at all lead to the welcome modal.
            saveBusy = false; SaveLoadResult loaded = WorldSave.Load(savePath, map);
            if (loaded.state != null) { RestoreGameSession(loaded.state, loaded.recovered); }
            else if (loaded.filesExist) { unresolvedSave = true; modal = "saveError"; }
            else { unresolvedSave = false; modal = "welcome"; }
            RefreshSaveCache(); return true;
        }

        /// <summary>
        /// Resets the inspection and hover indices, then picks the modal from the restored state. A
        /// winner shows victory. A pending capture advance reopens the advance step with its source
        /// and target. A computer match or turn 1 or earlier resumes with no modal. Any other case
        /// shows the handoff screen.
        /// </summary>
        void RestoreGameSession(MatchState state, bool recovered = false)
        {
            model.Restore(state); unresolvedSave = false; saveRecovered = recovered; touchInspectedRegion = -1; hovered = -1;
            if (model.State.winner >= 0) { modal = "victory"; }
            else if (model.State.advanceSource > 0) { selected = model.State.advanceSource; target = model.State.advanceTarget; OpenCaptureAdvance(); }
            else if (model.State.computerOpponent || model.State.turn <= 1) { modal = ""; }
            else { modal = "handoff"; }
            Notify(recovered ? "Ana kayıt okunamadı; sağlam yedekten maça dönüldü." : "Kayıtlı maçına devam ediyorsun.");
        }

        void DrawSaveBusy()
        {
            AtlasGraphics.Label(new Rect(28f, 112f, 744f, 200f), "Maç kaydı şu an kullanılamıyor.\n\nBaşka bir oyun penceresi açıksa önce onu kapat. Bu pencere mevcut maç dosyasına yazmadı.", v1Body ?? label);
            // A retry takes the lock and loads through OpenSaveSession. Only on success does it
            // prepare the saved random state and write the save again.
            if (Button(new Rect(28f, 342f, 744f, 56f), "Yeniden dene", true) && OpenSaveSession()) { model.PrepareSavedRandom(); Save(); }
        }

        /// <summary>
        /// Checks run in priority order, and the first match returns. Save problems come first,
        /// then each screen's own rules. Screens not listed here just close the modal.
        /// </summary>
        public void HandleBack()
        {
            if (modal == "saveBusy") { Application.Quit(); return; }
            // With an unreadable save, the first back press brings back the save-error modal. A
            // second press while it is showing quits.
            if (unresolvedSave) { if (modal == "saveError") { Application.Quit(); } else { modal = "saveError"; } return; }

            if (screenState == ScreenState.OnlineLobby)
            {
                HandleOnlineBack();
                return;
            }

            if (screenState == ScreenState.Setup) { showPlayOptions = false; screenState = ScreenState.MainMenu; return; }
            if (screenState == ScreenState.MainMenu)
            {
                if (modal != "")
                {
                    // While a mandatory update is still pending, backing out of the update dialogs
                    // exits the game instead of dismissing them.
                    if (!IsMandatoryUpdateCleared())
                    {
                        if (modal == "startupUpdateDialog" || modal == "updateCheck")
                        {
                            RequestExit();
                            return;
                        }
                    }
                    CloseModal();
                    return;
                }
                if (showPlayOptions) { showPlayOptions = false; return; }
                RequestExit(); return;
            }
            if (screenState == ScreenState.Gameplay)
            {
                if (modal == "pause") { CloseModal(); return; }
                // During the battle reveal delay, back skips the delay by zeroing the reveal time,
                // and the battle modal stays open.
                if (modal == "battle" && Time.unscaledTime < battleRevealAt) { battleRevealAt = 0f; return; }
                // When a bot owns the attacking region and the defender is about to roll, back
                // starts the roll instead of closing the modal.
                if (modal == "battle" && battleFlow == BattleFlowState.DefenderPreRoll && battle == null && model != null && battleSource > 0 && model.IsBot(model.State.owners[battleSource])) { timingMeterStopped = false; ExecuteBattleRoll(); return; }
                // With no modal open, back opens the pause menu and clears previousModal.
                if (modal == "") { previousModal = ""; modal = "pause"; return; }
                CloseModal(); return;
            }
            CloseModal();
        }

        /// <summary>
        /// A negative started value marks feedback that has not played yet. Stamping the time first
        /// means the movement cue plays only once.
        /// </summary>
        void StartDeferredFeedback() { if (lastFeedback != null && lastFeedback.started < 0f) { lastFeedback.started = Time.unscaledTime; PlayMovementCue(lastFeedback.kind); } }
        /// <summary>
        /// Mouse board input is ignored while any finger is down and until the grace time set in
        /// UpdateMapTouch has passed.
        /// </summary>
        bool SuppressBoardMouse { get { return Input.touchCount > 0 || Time.unscaledTime < ignoreBoardMouseUntil; } }
        public bool SuppressBoardMouseForTest { get { return SuppressBoardMouse; } }
        public void SetIgnoreBoardMouseUntilForTest(float time) { ignoreBoardMouseUntil = time; }
        /// <summary>
        /// Maps a screen point to the 1600×900 canvas inside the safe area and flips y, because
        /// screen y grows upward and GUI y grows downward. For example, with a 3200×1800 safe area
        /// at the origin, the scale is 2, and the point (800, 1800) becomes (400, 0). The 0.0001
        /// floor avoids dividing by zero.
        /// </summary>
        Vector2 CanvasPoint(Vector2 screenPoint) { Rect safe = Screen.safeArea; float scale = Mathf.Max(0.0001f, Mathf.Min(safe.width / 1600f, safe.height / 900f)); return new Vector2((screenPoint.x - safe.x) / scale, (safe.yMax - screenPoint.y) / scale); }

        /// <summary>
        /// A touch can start a gesture only on the board. On mobile with the atlas available,
        /// touches on the map controls or the fortify status are excluded. Touches on the conquest
        /// banner are excluded while it shows.
        /// </summary>
        bool CanStartMapTouch(Vector2 point)
        {
            if (!board.Contains(point)) return false;
            if (AtlasGraphics.Available && IsMobilePlatform && AtlasMobileLayout.MapControlContains(board.xMax + 16f, point)) return false;
            if (AtlasGraphics.Available && IsMobilePlatform && AtlasFortifyStatusContains(point)) return false;
            if (Time.unscaledTime < conquestBannerUntil && BattleLayout.GetConquestBannerRect(board).Contains(point)) return false;
            return true;
        }
        public bool CanStartMapTouchForTest(Vector2 point) { return CanStartMapTouch(point); }

        void UpdateMapTouch()
        {
            int touchCount = Input.touchCount;
            if (touchCount > 0)
            {
                // Each frame with touches pushes the mouse grace window 0.2 s ahead and ends any
                // mouse drag, so touch and mouse board handling do not overlap.
                ignoreBoardMouseUntil = Time.unscaledTime + 0.200f;
                dragging = false;
            }
            if (modal != "" || board.width <= 0f)
            {
                mapTouch.Cancel();
                return;
            }

            // With no touches the array is empty, but it is still passed on, so the gesture
            // tracker sees that the fingers have lifted.
            MapContact[] contacts = new MapContact[touchCount];
            for (int index = 0; index < touchCount; index++)
            {
                Touch touch = Input.GetTouch(index);
                contacts[index] = new MapContact
                {
                    id = touch.fingerId,
                    position = CanvasPoint(touch.position),
                    began = touch.phase == TouchPhase.Began,
                    ended = touch.phase == TouchPhase.Ended,
                    cancelled = touch.phase == TouchPhase.Canceled,
                };
            }
            StepMapTouch(contacts);
        }

        public void StepMapTouch(MapContact[] contacts)
        {
            // Repeats the guard from UpdateMapTouch for direct callers. An open modal or a board
            // that is not laid out cancels any gesture in progress.
            if (modal != "" || board.width <= 0f) { mapTouch.Cancel(); return; }
            MapGestureChange change = mapTouch.Step(contacts, CanStartMapTouch, 7f);
            if (!change.consumed) return;
            // A factor of 1 means no pinch. Approximately filters float noise. The anchor is
            // passed relative to the board origin.
            if (!Mathf.Approximately(change.zoomFactor, 1f))
            {
                MapNavigation.ZoomAt(board, change.zoomAnchor - board.position, zoom * change.zoomFactor, ref zoom, ref pan);
                // Zooming and panning each open a 0.15 s window in which V1Button clicks are
                // ignored.
                ignoreUiClickUntil = Time.unscaledTime + 0.15f;
            }
            if (change.panDelta != Vector2.zero)
            {
                pan += change.panDelta;
                ClampPan(board);
                ignoreUiClickUntil = Time.unscaledTime + 0.15f;
            }
            if (change.tap)
            {
                // Results above 0 are regions. Anything else clears both the inspection and the
                // hover.
                int region = RegionAt(board, MapRect(board), change.tapPosition, true);
                if (region > 0)
                {
                    // When it is not the local player's turn, a tap only inspects and highlights
                    // the region. On the player's turn, the tap selects it.
                    if (ComputerTurn || (isOnlineMatch && !IsOnlineMyTurn()))
                    {
                        touchInspectedRegion = region;
                        hovered = region;
                    }
                    else
                    {
                        touchInspectedRegion = -1;
                        SelectRegion(region);
                    }
                }
                else
                {
                    touchInspectedRegion = -1;
                    hovered = -1;
                }
            }
        }

        /// <summary>
        /// Shrinks the size one point at a time until the text fits on a single line or reaches
        /// minSize. For example, text 240 units wide at size 18 in a 200-unit box steps down until
        /// it fits or hits 9. Empty text or a null style returns startSize.
        /// </summary>
        int GetAdaptiveFontSize(string text, GUIStyle baseStyle, float maxWidth, int startSize = 18, int minSize = 9)
        {
            if (string.IsNullOrEmpty(text) || baseStyle == null) return startSize;
            GUIStyle testStyle = new GUIStyle(baseStyle)
            {
                fontSize = startSize,
                wordWrap = false
            };
            while (testStyle.fontSize > minSize && testStyle.CalcSize(new GUIContent(text)).x > maxWidth)
            {
                testStyle.fontSize--;
            }
            return testStyle.fontSize;
        }

        bool V1Button(Rect r, string text, GUIStyle style)
        {
            // The button is always drawn before the ignore window is checked, so it stays visible
            // during a gesture. Only its click result is dropped.
            bool raw = AtlasGraphics.Button(r, text, style);
            if (Time.unscaledTime < ignoreUiClickUntil) return false;
            return raw;
        }

        bool V1Button(Rect r, string text, GUIStyle style, bool enabled)
        {
            // Disables the button when enabled is false, then restores the earlier GUI.enabled
            // state so later controls are not affected.
            bool oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && enabled;
            bool raw = V1Button(r, text, style); GUI.enabled = oldEnabled;
            return enabled && raw;
        }

        bool V1Button(Rect r, GUIContent content, GUIStyle style)
        {
            bool raw = AtlasGraphics.Button(r, content, style);
            if (Time.unscaledTime < ignoreUiClickUntil) return false;
            return raw;
        }
    }
}
