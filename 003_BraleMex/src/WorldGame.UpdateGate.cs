/*
 * Draws the pause menu and the bottom strip of the gameplay screen, and runs a mandatory update
 * gate that holds back play and online entry until a version check reports the app up to date.
 * StartUpdateCheckInternal cancels any running check, bumps currentUpdateQuerySequence, marks the
 * state as Checking and starts a check coroutine. Its completion callback is dropped unless the
 * sequence it captured is still current. Manual results set mandatoryUpdateState directly;
 * automatic ones go through HandleMandatoryUpdateResult. RequestGuardedEntry parks an action in
 * pendingGuardedEntryAction, and it runs only when a result comes back UpToDate. Results that
 * arrive mid-match are stashed until TryShowPendingAutoUpdate runs on the main menu, and the Draw
 * methods render the modal named by the modal string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Core;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : UnityEngine.MonoBehaviour
    {
        // Pause modal: 6 v1-styled rows — coral "Maça dön" first (v1 pause frame),
        // then ghost-dark rows. Same 420×54 strip at x 190, starting y 100, pitch 62.
        private void DrawPauseMenu()
        {
            // Every pause row shares these sizes: 420 wide and 54 high.
            const float rw = 420f, rh = 54f;
            // Centres the rows on an 800-wide canvas: (800 - 420) / 2 = 190.
            float x = (800f - rw) * 0.5f;
            float y = 100f;
            // Each style falls back to the generic button style when its v1 variant is null; this
            // first row resumes the match through CloseModal.
            if (V1Button(new Rect(x, y, rw, rh), "Maça dön", v1BtnCoral ?? button)) CloseModal();
            // The first gap is 66 and the rest are 62, so the rows sit at y 100, 166, 228, 290,
            // 352 and 414.
            y += 66;
            // previousModal is set to "pause" before the settings screen opens, so the pause menu
            // is on record as where it came from.
            if (V1Button(new Rect(x, y, rw, rh), "Ayarlar", v1BtnDark ?? button)) { PlayCue(GameCue.Select); previousModal = "pause"; OpenSettings(); }
            y += 62;
            if (V1Button(new Rect(x, y, rw, rh), "Nasıl oynanır", v1BtnDark ?? button)) { PlayCue(GameCue.Select); previousModal = "pause"; OpenHelp(); }
            y += 62;
            // The match overview has no open helper and is shown by setting the modal name
            // directly.
            if (V1Button(new Rect(x, y, rw, rh), "Maç özeti", v1BtnDark ?? button)) { PlayCue(GameCue.Select); previousModal = "pause"; modal = "overview"; }
            y += 62;
            // The same row either leaves an online match or returns to the main menu from a local
            // game, and its label follows isOnlineMatch.
            if (V1Button(new Rect(x, y, rw, rh), isOnlineMatch ? "Çevrimiçi maçtan ayrıl" : "Ana menüye dön", v1BtnDark ?? button))
            {
                // The cue plays before any state is torn down.
                PlayCue(GameCue.Select);
                
                // An online match is only disconnected and nothing is saved; a local match is
                // saved instead.
                if (isOnlineMatch)
                {
                    // Network shutdown / disconnect only (do not clear local preferences)
                    Online.OnlineManager.Instance?.Disconnect();
                    // Cleared at once so the main menu and any later pause menu treat the game as
                    // local.
                    isOnlineMatch = false;
                }
                else
                {
                    // Save local single/hot-seat match state
                    Save();
                }
                
                // Resets the menu sub-panel, the screen and both modal names, so the main menu
                // opens clean with no modal left over.
                showPlayOptions = false;
                screenState = ScreenState.MainMenu;
                modal = "";
                previousModal = "";
                // Runs after Save so the main menu's cached save data matches what was just
                // written.
                RefreshSaveCache();
            }
            y += 62;
            if (V1Button(new Rect(x, y, rw, rh), "Oyundan çık", v1BtnDark ?? button)) { PlayCue(GameCue.Select); RequestExit(); }
        }

        // Compact v1 bottom utility strip at the gameplay screen's bottom edge:
        // cards button, history button, the last-action line and the income button.
        private void DrawV1BottomStrip(float w, float h)
        {
            // GameplayLayout derives the strip's rect from the screen size; the buttons below take
            // their rects from the same class so they line up inside it.
            Rect strip = GameplayLayout.GetBottomStripRect(w, h);
            Fill(strip, GameplayLayout.PanelDark);
            // The outline is drawn after the fill so it sits on top.
            DrawRectOutline(strip, GameplayLayout.BoardBorder, 1.2f);

            // Read once and used for both the hand count and the last-action text.
            MatchState state = model.State;
            int viewer = ActivePerspectivePlayer;
            // Guarded by a range check, so a viewer of -1 or one past playerCount shows 0 cards
            // instead of indexing the hand.
            int handCount = (viewer >= 0 && viewer < state.playerCount) ? model.Hand(viewer).Count : 0;
            // On the viewer's own turn, urgency follows model.MustTrade; otherwise a hand of 5 or
            // more cards is urgent. A viewer waiting with 5 cards gets the coral "· Takas" label,
            // and one with 4 gets the plain label.
            bool urgent = viewer >= 0 && (viewer == state.player ? model.MustTrade : handCount >= 5);

            Rect cardsRect = GameplayLayout.GetCardsButtonRect(h);
            string cardsLabel = urgent ? $"Kartlar ({handCount}) · Takas" : $"Kartlar ({handCount})";
            // A new GUIStyle is built each frame so the shared button styles are never changed;
            // urgent labels drop to size 14 to fit the longer text.
            GUIStyle cardsStyle = new GUIStyle(urgent ? v1BtnCoral : v1BtnDark) { fontSize = urgent ? 14 : 16 };
            if (V1Button(cardsRect, cardsLabel, cardsStyle))
            {
                PlayCue(GameCue.Select);
                // previousModal is cleared so the cards modal is not recorded as opened from
                // another modal.
                previousModal = "";
                OpenCards();
            }

            Rect histRect = GameplayLayout.GetHistoryButtonRect(h);
            // A copy again, so the size-16 override stays local.
            GUIStyle histStyle = new GUIStyle(v1BtnDark) { fontSize = 16 };
            if (V1Button(histRect, "Geçmiş", histStyle))
            {
                PlayCue(GameCue.Select);
                // Same reset of previousModal as for the cards button.
                previousModal = "";
                OpenHistory();
            }

            // Last action line: "SON HAMLE" micro-header over the latest history entry.
            Rect headRect = GameplayLayout.GetLastMoveHeaderRect(h);
            Rect actionRect = GameplayLayout.GetLastMoveTextRect(w, h);
            // Uses the serif theme font when one is loaded and keeps the small style's font
            // otherwise.
            GUIStyle headStyle = new GUIStyle(v1Small) { fontSize = 11, font = V1Theme.SerifFont ?? v1Small.font };
            headStyle.normal.textColor = GameplayLayout.TextMuted;
            AtlasGraphics.Label(headRect, "SON HAMLE", headStyle);
            // Picks the text in order: the online action text if set, then history[0] as the
            // latest entry, then a "game started" placeholder when history is null or empty.
            string lastAction = !string.IsNullOrEmpty(lastOnlineActionText)
                ? lastOnlineActionText
                : (state.history != null && state.history.Count > 0 ? state.history[0] : "Oyun başladı.");
            // Clipping keeps a long action line inside its rect instead of running into the income
            // button.
            GUIStyle actionStyle = new GUIStyle(v1Small) { fontSize = 14, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            actionStyle.normal.textColor = GameplayLayout.TextSecondary;
            AtlasGraphics.Label(actionRect, lastAction, actionStyle);

            // The income button's rect depends on both width and height, unlike the left-hand
            // buttons, which depend on height only.
            Rect incomeRect = GameplayLayout.GetIncomeButtonRect(w, h);
            GUIStyle incomeStyle = new GUIStyle(v1BtnDark) { fontSize = 15 };
            if (V1Button(incomeRect, "Kıtalar ve gelir", incomeStyle))
            {
                PlayCue(GameCue.Select);
                // As with the other strip buttons, the opened modal has no parent modal recorded.
                previousModal = "";
                OpenIncome();
            }
        }

        // Hairline frame of the given width around a rect.
        private void DrawRectOutline(Rect r, Color c, float width)
        {
            // The four bars are drawn inside the rect's bounds, so the frame eats into the rect
            // and never grows it; the corner squares are simply painted twice.
            Fill(new Rect(r.x, r.y, r.width, width), c);
            Fill(new Rect(r.x, r.yMax - width, r.width, width), c);
            Fill(new Rect(r.x, r.y, width, r.height), c);
            Fill(new Rect(r.xMax - width, r.y, width, r.height), c);
        }

        /// <summary>
        /// Returns true if the app is fully updated and cleared to play matches or open main menu.
        /// </summary>
        public bool IsMandatoryUpdateCleared()
        {
            // Only UpToDate clears the gate; every other state blocks, including Checking,
            // CheckFailed and UpdateRequired.
            return mandatoryUpdateState == MandatoryUpdateState.UpToDate;
        }

        /// <summary>
        /// Auto-show mandatory update dialog if app is not updated.
        /// </summary>
        public void EnsureMandatoryUpdateDialog()
        {
            // If playing or actively doing a guarded play transition, do not show a disrupting mid-match dialog.
            if (screenState == ScreenState.Gameplay && pendingGuardedEntryAction == null) return;

            // Do not override manual update check dialog
            if (modal == "updateCheck") return;

            // This point is reached only off-gameplay, or during a guarded entry, and only when
            // the manual check dialog isn't up. The blocking dialog is then forced whenever the
            // gate isn't clear.
            if (!IsMandatoryUpdateCleared())
            {
                modal = "startupUpdateDialog";
            }
        }

        // Backward-compatible alias for dialog triggers.
        public void EnsureMandatoryUpdateGate()
        {
            // Thin alias that forwards unchanged.
            EnsureMandatoryUpdateDialog();
        }
        /// <summary>
        /// Cancels an active, pending, or blocked network update check coroutine,
        /// clears ownership, and increments query sequence so stale completions are ignored.
        /// </summary>
        public void CancelActiveUpdateCheck()
        {
            // Increment sequence so any stale completion results are ignored
            currentUpdateQuerySequence++;

            // Stopping the coroutine keeps its callback from running later. A completion already
            // in flight is still caught by the sequence check in the callback.
            if (updateCheckCoroutine != null)
            {
                StopCoroutine(updateCheckCoroutine);
                updateCheckCoroutine = null;
            }

            // Cleared even when no coroutine was stored, so a cancelled check never leaves the
            // flag stuck on.
            autoUpdateCheckInProgress = false;
        }

        /// <summary>
        /// Performs update version check with sequence protection and consistent result state.
        /// </summary>
        public void StartUpdateCheckInternal(string customManifestUrl, bool isManual, int timeoutSeconds = 5)
        {
            // Cancel and increment sequence to invalidate ALL prior inflight/overlapping queries
            CancelActiveUpdateCheck();
            // Captured after the increment in CancelActiveUpdateCheck. If a first call captures 1
            // and a second call bumps the sequence to 2, a late reply from the first carries 1 and
            // is ignored.
            int querySeq = currentUpdateQuerySequence;

            // Both flags are set before the coroutine starts, so anything drawn this frame already
            // sees a check in progress.
            autoUpdateCheckInProgress = true;
            mandatoryUpdateState = MandatoryUpdateState.Checking;

            // Initialize activeUpdateCheckResult in Checking state so overlays always have valid state
            activeUpdateCheckResult = new UpdateCheckResult
            {
                status = UpdateCheckStatus.Checking,
                localVersion = "0.11.4",
                localBuildCode = 26
            };

            // A manual check always takes over the screen with the update check modal.
            if (isManual)
            {
                modal = "updateCheck";
            }
            else
            {
                // Only show mandatory blocking dialog if we are actually settled on a non-gameplay screen
                // (e.g. MainMenu or Identity gate), or if we already hold a pending guarded entry.
                if (screenState != ScreenState.Gameplay || pendingGuardedEntryAction != null)
                {
                    // An automatic check started mid-match with no pending entry leaves the
                    // current modal alone, so the match isn't interrupted.
                    modal = "startupUpdateDialog";
                }
            }

            // A null or empty custom URL falls back to the built-in manifest address.
            string manifestUrl = !string.IsNullOrEmpty(customManifestUrl) ? customManifestUrl : "https://game-updates.example/surum.json";

            // The closure keeps querySeq and isManual, so each completion knows which request it
            // belongs to and which path to take.
            Action<UpdateCheckResult> onComplete = (UpdateCheckResult res) =>
            {
                // Strict sequence guard to ignore any delayed completions from overlapping/stale queries
                if (querySeq != currentUpdateQuerySequence)
                {
                    return;
                }

                // The callback only gets here while its request is current, and then it clears the
                // in-progress flag and the coroutine handle it owned.
                autoUpdateCheckInProgress = false;
                updateCheckCoroutine = null;

                // The manual path copies the result as is and treats a null result like an Error,
                // giving CheckFailed.
                if (isManual)
                {
                    activeUpdateCheckResult = res;
                    if (res == null || res.status == UpdateCheckStatus.Error)
                    {
                        mandatoryUpdateState = MandatoryUpdateState.CheckFailed;
                    }
                    else if (res.status == UpdateCheckStatus.UpdateAvailable)
                    {
                        // An available update makes the gate require an update. Unlike the
                        // automatic path, a failed or outdated manual result leaves any pending
                        // guarded action in place.
                        mandatoryUpdateState = MandatoryUpdateState.UpdateRequired;
                    }
                    else if (res.status == UpdateCheckStatus.UpToDate)
                    {
                        mandatoryUpdateState = MandatoryUpdateState.UpToDate;

                        // Release pending guarded entry if manual check returned UpToDate
                        if (pendingGuardedEntryAction != null)
                        {
                            // The field is cleared before the action runs, so an action that
                            // starts another guarded entry is not wiped out or run twice.
                            Action actionToExecute = pendingGuardedEntryAction;
                            pendingGuardedEntryAction = null;
                            actionToExecute();
                        }
                    }
                }
                else
                {
                    // Auto-triggered (startup or privileged action): handle mandatory gate results
                    HandleMandatoryUpdateResult(res);
                }
            };

            System.Collections.IEnumerator coroutine;
            // A static hook takes the place of VersionCheckService when one is set; both get the
            // same URL, platform flag, callback and timeout.
            if (s_CustomCheckForUpdatesCoroutine != null)
            {
                coroutine = s_CustomCheckForUpdatesCoroutine(manifestUrl, Application.isMobilePlatform, onComplete, timeoutSeconds);
            }
            else
            {
                coroutine = VersionCheckService.CheckForUpdatesCoroutine(manifestUrl, Application.isMobilePlatform, onComplete, timeoutSeconds);
            }

            // The handle is kept so CancelActiveUpdateCheck can stop this coroutine.
            updateCheckCoroutine = StartCoroutine(coroutine);
        }

        /// <summary>
        /// Triggers a manual version check by querying a remote manifest JSON endpoint.
        /// </summary>
        public void TriggerVersionCheck(string customManifestUrl = null)
        {
            PlayCue(GameCue.Select);
            // A manual check with a 5-second timeout; its results are written directly and never
            // queued.
            StartUpdateCheckInternal(customManifestUrl, true, 5);
        }

        /// <summary>
        /// Triggers a mandatory version check, blocking entry if outdated.
        /// </summary>
        public void StartMandatoryUpdateCheck(string customManifestUrl = null)
        {
            // An automatic check, so results route through HandleMandatoryUpdateResult.
            StartUpdateCheckInternal(customManifestUrl, false, 5);
        }

        /// <summary>
        /// Retries the mandatory version check from the failed state.
        /// </summary>
        public void RetryMandatoryUpdateCheck(string customManifestUrl = null)
        {
            // Same call as the first mandatory check; each retry cancels the last one and gets a
            // new sequence number.
            StartUpdateCheckInternal(customManifestUrl, false, 5);
        }

        // Backward-compatible alias for startup trigger.
        public void StartSilentAutoUpdateCheck(string customManifestUrl = null)
        {
            // Thin alias that forwards unchanged.
            StartMandatoryUpdateCheck(customManifestUrl);
        }

        /// <summary>
        /// Guards and routes play/online privileged actions.
        /// Executes the pending action immediately if already UpToDate.
        /// Otherwise, keeps pending action and auto-runs a mandatory refresh.
        /// </summary>
        public bool RequestGuardedEntry(Action entryAction, bool forceFreshCheck = false)
        {
            // A null action is refused at once and no state changes.
            if (entryAction == null) return false;

            // With the test flag set, only the cached state is consulted and no network check
            // starts.
            if (skipFreshCheckForTest)
            {
                // Bounded test bypass: execute only if cached state explicitly reports UpToDate
                if (mandatoryUpdateState == MandatoryUpdateState.UpToDate)
                {
                    entryAction();
                    return true;
                }
                else
                {
                    // When the gate isn't clear the action is dropped, not parked, and the
                    // blocking dialog is shown.
                    EnsureMandatoryUpdateDialog();
                    return false;
                }
            }

            // Hold pending action so it is resumed as soon as check completes UpToDate
            pendingGuardedEntryAction = entryAction;

            // In this case no new check starts; the action stays parked for the running one to
            // release.
            if (autoUpdateCheckInProgress && mandatoryUpdateState == MandatoryUpdateState.NotChecked)
            {
                // Startup check began but hasn't settled; keep pending action and show dialog
                EnsureMandatoryUpdateDialog();
                return false;
            }

            // Always trigger an auto check entry refresh to verify fresh target.
            // If the check resolves asynchronously to UpToDate, HandleMandatoryUpdateResult
            // will release the pending action. Otherwise, it keeps it blocked on the dialog.
            StartMandatoryUpdateCheck();
            // Always returns false on this path, because the action, if it runs, runs later from a
            // completion callback. StartUpdateCheckInternal has already set the dialog, since a
            // pending action exists, and this repeats it unless the manual check modal is up.
            EnsureMandatoryUpdateDialog();
            return false;
        }

        /// <summary>
        /// Centralized handler for version check results from unified update coordinator.
        /// Respects manual/gameplay pending results and ensures mandatory dialog visibility.
        /// </summary>
        public void HandleMandatoryUpdateResult(UpdateCheckResult res)
        {
            // A null result becomes a synthetic Error, so the dialog can show its error message
            // text.
            if (res == null)
            {
                res = new UpdateCheckResult 
                { 
                    status = UpdateCheckStatus.Error, 
                    errorMessage = "Güncelleme yanıtı boş veya geçersiz.",
                    localVersion = "0.11.4",
                    localBuildCode = 26
                };
            }

            // Stored before the gameplay branch as well, so the update modals always have a result
            // to draw.
            activeUpdateCheckResult = res;
            autoUpdateCheckInProgress = false;

            // If playing or actively doing a guarded play transition, queue for later to avoid mid-match disrupting dialog
            if (screenState == ScreenState.Gameplay && pendingGuardedEntryAction == null)
            {
                // During gameplay with no pending entry, the result is stashed and no modal opens;
                // TryShowPendingAutoUpdate replays it on the main menu.
                pendingAutoUpdateResult = res;
                autoUpdatePendingShow = true;

                // The gate state is still updated now, so IsMandatoryUpdateCleared answers
                // correctly mid-match. Any status other than UpdateAvailable or UpToDate counts as
                // a failed check.
                if (res.status == UpdateCheckStatus.UpdateAvailable)
                {
                    mandatoryUpdateState = MandatoryUpdateState.UpdateRequired;
                }
                else if (res.status == UpdateCheckStatus.UpToDate)
                {
                    mandatoryUpdateState = MandatoryUpdateState.UpToDate;
                }
                else
                {
                    mandatoryUpdateState = MandatoryUpdateState.CheckFailed;
                }
                return;
            }

            // From here the screen is settled or a guarded entry is waiting, so the result is
            // applied in full.
            if (res.status == UpdateCheckStatus.UpToDate)
            {
                mandatoryUpdateState = MandatoryUpdateState.UpToDate;

                // Release startup dialog on success
                if (modal == "startupUpdateDialog")
                {
                    // Only the startup dialog is closed; any other modal, such as the manual check
                    // modal, stays open.
                    modal = "";
                }

                // Resume guarded pending action
                if (pendingGuardedEntryAction != null)
                {
                    // The field is cleared before the action runs so that it runs only once.
                    Action actionToExecute = pendingGuardedEntryAction;
                    pendingGuardedEntryAction = null;
                    actionToExecute();
                }
            }
            else
            {
                // For UpdateAvailable, Error, or failed checks: block gameplay and keep dialog open
                if (res.status == UpdateCheckStatus.UpdateAvailable)
                {
                    // An outdated build drops the pending action for good; a later UpToDate result
                    // will not run it.
                    mandatoryUpdateState = MandatoryUpdateState.UpdateRequired;
                    // Discard stale pending gameplay/online action. No hidden resume later.
                    pendingGuardedEntryAction = null;
                }
                else
                {
                    // Errors and any other non-UpToDate status drop the pending action in the same
                    // way.
                    mandatoryUpdateState = MandatoryUpdateState.CheckFailed;
                    // Discard stale pending gameplay/online action. No hidden resume later.
                    pendingGuardedEntryAction = null;
                }

                // The blocking dialog is forced open for both outdated and failed results.
                modal = "startupUpdateDialog";
            }
        }

        // Backward-compatible alias.
        public void HandleSilentAutoUpdateResult(UpdateCheckResult res)
        {
            // Thin alias that forwards unchanged.
            HandleMandatoryUpdateResult(res);
        }

        /// <summary>
        /// Shows a pending silent update result once the player lands on MainMenu.
        /// </summary>
        public void TryShowPendingAutoUpdate()
        {
            // Needs both the flag and a stored result; the handler sets the two together.
            if (!autoUpdatePendingShow || pendingAutoUpdateResult == null) return;

            // Off the main menu the stash is kept for a later call.
            if (screenState == ScreenState.MainMenu)
            {
                UpdateCheckResult res = pendingAutoUpdateResult;
                pendingAutoUpdateResult = null;
                autoUpdatePendingShow = false;

                // The screen is now MainMenu, so the handler skips its gameplay-stash branch and
                // applies the result in full.
                HandleMandatoryUpdateResult(res);
            }
        }

        /// <summary>
        /// Prompts with the Turkish notification permission info modal.
        /// </summary>
        public void TryShowInitialNotificationPermissionPrompt()
        {
            // Prompts only on the main menu with no modal open and the update gate cleared, and
            // only when the notification service exists and wants to ask.
            if (screenState == ScreenState.MainMenu && 
                string.IsNullOrEmpty(modal) && 
                IsMandatoryUpdateCleared() && 
                UpdateNotificationService.Instance != null && 
                UpdateNotificationService.Instance.ShouldPromptInitialPermission())
            {
                modal = "notificationPermissionInfo";
            }
        }

        /// <summary>
        /// The startup dialog has four branches by result status: checking, error, update
        /// available, and up to date. Each branch except the last offers a way out through
        /// Application.Quit.
        /// </summary>
        public void DrawStartupUpdateModal()
        {
            // Each style falls back to the generic style when its v1 theme variant is missing.
            GUIStyle h1 = v1Heading ?? heading;
            GUIStyle body = v1Body ?? label;
            GUIStyle small = v1Small ?? this.small;

            // A running in-app update replaces the whole dialog body with its own progress
            // content.
            if (inAppUpdateState != InAppUpdateState.None)
            {
                DrawInAppUpdateModalContent(h1, body, small);
                return;
            }

            // A null result is drawn the same way as Checking.
            if (activeUpdateCheckResult == null || activeUpdateCheckResult.status == UpdateCheckStatus.Checking)
            {
                AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Sürüm Denetleniyor", h1);
                
                Rect box = new Rect(28f, 140f, 744f, 320f);
                Fill(box, V1Theme.InsetDark);
                DrawRectOutline(box, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);
                
                GUIStyle centered = new GUIStyle(body) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                AtlasGraphics.Label(box, "Dunya Klasik güncellemeleri denetleniyor...\nLütfen bekleyin...", centered);

                // Always show escape path: Close the app safely
                if (V1Button(new Rect(28f, 480f, 744f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    // Quitting is offered even while the check runs, since the dialog blocks
                    // everything else.
                    Application.Quit();
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.Error)
            {
                AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Güncelleme Kontrol Edilemedi", h1);
                
                Rect box = new Rect(28f, 140f, 744f, 320f);
                Fill(box, V1Theme.InsetDark);
                DrawRectOutline(box, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);

                GUIStyle errStyle = new GUIStyle(h1) { alignment = TextAnchor.UpperCenter };
                errStyle.normal.textColor = V1Theme.RedTeam; // Only use red hue for errors
                AtlasGraphics.Label(new Rect(box.x + 16f, box.y + 36f, box.width - 32f, 34f), "Güncelleme Kontrol Edilemedi", errStyle);

                GUIStyle bodyStyle = new GUIStyle(body) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                // The server's error message appears in parentheses, with a generic "server
                // unreachable" text when it is empty.
                string msg = !string.IsNullOrEmpty(activeUpdateCheckResult.errorMessage) 
                    ? activeUpdateCheckResult.errorMessage 
                    : "Sunucuya ulaşılamadı.";
                AtlasGraphics.Label(new Rect(box.x + 32f, box.y + 80f, box.width - 64f, 120f),
                    $"İnternet bağlantısı kurulamadı veya güncelleme sunucusuna erişilemedi.\n({msg})\n\nOyuna devam edebilmek için lütfen internet bağlantınızı kontrol edip tekrar deneyin.", 
                    bodyStyle);

                if (V1Button(new Rect(28f, 480f, 480f, 54f), "Tekrar Dene", v1BtnGold ?? button))
                {
                    // This retry starts an automatic check, so its result goes through
                    // HandleMandatoryUpdateResult and can release a pending entry.
                    RetryMandatoryUpdateCheck();
                }
                if (V1Button(new Rect(524f, 480f, 248f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.UpdateAvailable)
            {
                AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Yeni Bir Sürüm Hazır!", h1);
                
                // Version identity panel
                Rect versionBox = new Rect(28f, 136f, 744f, 64f);
                Fill(versionBox, V1Theme.InsetDark);
                DrawRectOutline(versionBox, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
                
                GUIStyle infoStyle = new GUIStyle(small);
                // A copy of the small style tinted gold, used only for the current-version line.
                infoStyle.normal.textColor = new Color32(255, 204, 0, 255); // Neon yellow/gold tone for version details
                
                AtlasGraphics.Label(new Rect(versionBox.x + 16f, versionBox.y + 10f, 712f, 24f), 
                    $"Yeni Sürüm: Dunya Klasik v{activeUpdateCheckResult.remoteVersion} (Derleme {activeUpdateCheckResult.remoteBuildCode})", 
                    body);
                // The platform label comes from IsMobilePlatform, and the local version comes from
                // the result object.
                AtlasGraphics.Label(new Rect(versionBox.x + 16f, versionBox.y + 34f, 712f, 22f), 
                    $"Mevcut Sürümünüz: v{activeUpdateCheckResult.localVersion} (Derleme {activeUpdateCheckResult.localBuildCode}) · Platform: {(IsMobilePlatform ? "Android" : "Windows")}", 
                    infoStyle);

                // Changelog box
                Rect notesBox = new Rect(28f, 214f, 744f, 250f);
                Fill(notesBox, V1Theme.InsetDark);
                DrawRectOutline(notesBox, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);
                
                AtlasGraphics.Label(new Rect(notesBox.x + 16f, notesBox.y + 12f, notesBox.width - 32f, 24f), "Yenilikler ve Değişiklikler:", small);
                
                string notesText = !string.IsNullOrEmpty(activeUpdateCheckResult.notes) 
                    ? activeUpdateCheckResult.notes 
                    : "Hata düzeltmeleri, oynanış geliştirmeleri ve kararlılık iyileştirmeleri.";
                    
                // Scrollable UI text
                GUIStyle notesStyle = new GUIStyle(body)
                {
                    wordWrap = true,
                    clipping = TextClipping.Overflow
                };
                
                Rect notesViewRect = new Rect(notesBox.x + 16f, notesBox.y + 40f, notesBox.width - 32f, notesBox.height - 52f);
                // Text is measured 24 narrower than the view to allow for the scrollbar, and never
                // shorter than the view. With a 712 × 198 view and text measuring 120, the height
                // is 198, so the 208-tall content scrolls by 10.
                float notesHeight = Mathf.Max(notesStyle.CalcHeight(new GUIContent(notesText), notesViewRect.width - 24f), notesViewRect.height);
                Rect contentRect = new Rect(0, 0, notesViewRect.width - 20, notesHeight + 10f);
                
                // The scroll position is kept in a field so it persists from frame to frame.
                startupUpdateNotesScroll = GUI.BeginScrollView(notesViewRect, startupUpdateNotesScroll, contentRect);
                AtlasGraphics.Label(new Rect(0, 0, contentRect.width, notesHeight), notesText, notesStyle);
                GUI.EndScrollView();

                string primaryLabel = IsMobilePlatform ? "Güncelle (App Tester)" : "Windows Güncellemesini İndir ve Kur";
                if (V1Button(new Rect(28f, 480f, 480f, 54f), primaryLabel, v1BtnGold ?? button))
                {
                    if (IsMobilePlatform)
                    {
                        // On mobile the link opens only if it is non-empty and passes the HTTPS
                        // check; otherwise the player gets a notification.
                        if (!string.IsNullOrEmpty(activeUpdateCheckResult.targetUrl) && VersionCheckService.IsValidHttpsUri(activeUpdateCheckResult.targetUrl))
                        {
                            Application.OpenURL(activeUpdateCheckResult.targetUrl);
                        }
                        else
                        {
                            Notify("Geçerli bir güncelleme indirme bağlantısı bulunamadı.");
                        }
                    }
                    else
                    {
                        // On other platforms the whole result goes to the in-app updater, which
                        // then drives inAppUpdateState.
                        StartWindowsInAppUpdate(activeUpdateCheckResult);
                    }
                }
                if (V1Button(new Rect(524f, 480f, 248f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.UpToDate)
            {
                // An UpToDate result shown here marks the gate clear and closes the dialog as it
                // is drawn.
                mandatoryUpdateState = MandatoryUpdateState.UpToDate;
                modal = "";
            }
        }

        /// <summary>
        /// Renders update check modal overlay in Turkish v1 style.
        /// </summary>
        public void DrawUpdateCheckModal()
        {
            // The same style fallbacks as the startup dialog.
            GUIStyle h1 = v1Heading ?? heading;
            GUIStyle body = v1Body ?? label;
            GUIStyle small = v1Small ?? this.small;

            // An in-app update in progress takes over this modal too.
            if (inAppUpdateState != InAppUpdateState.None)
            {
                DrawInAppUpdateModalContent(h1, body, small);
                return;
            }

            AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Sürüm ve Dağıtım Kontrolü", h1);
            
            Rect vBox = new Rect(28f, 136f, 744f, 64f);
            Fill(vBox, V1Theme.InsetDark);
            DrawRectOutline(vBox, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.4f), 1f);
            // The version lines use AppVersionConfig rather than the result, so they show even
            // before a result exists.
            AtlasGraphics.Label(new Rect(vBox.x + 16f, vBox.y + 10f, 712f, 24f), $"Yüklü Sürüm: Dunya Klasik {AppVersionConfig.FullVersionString}", body);
            AtlasGraphics.Label(new Rect(vBox.x + 16f, vBox.y + 34f, 712f, 22f), $"Ağ Protokolü: v{AppVersionConfig.ProtocolVersion} · Platform: {(IsMobilePlatform ? "Android (ARM64)" : "Windows (64-bit)")}", small);

            Rect reportBox = new Rect(28f, 214f, 744f, 250f);
            Fill(reportBox, V1Theme.InsetDark);
            DrawRectOutline(reportBox, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.3f), 1f);

            // The modal stays in the checking view until a non-Checking result is stored.
            if (activeUpdateCheckResult == null || activeUpdateCheckResult.status == UpdateCheckStatus.Checking)
            {
                GUIStyle msgStyle = new GUIStyle(body) { alignment = TextAnchor.MiddleCenter };
                AtlasGraphics.Label(reportBox, "Firebase güncelleme sunucusu denetleniyor...\nLütfen bekleyin...", msgStyle);

                // Always show escape path: Close the app safely
                if (V1Button(new Rect(28f, 480f, 744f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                    // Returning skips the rest of the drawing for this frame.
                    return;
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.UpToDate)
            {
                // A copy of the heading style, tinted green for success.
                GUIStyle succStyle = new GUIStyle(h1) { alignment = TextAnchor.UpperCenter };
                succStyle.normal.textColor = new Color32(76, 217, 100, 255);
                AtlasGraphics.Label(new Rect(reportBox.x + 16f, reportBox.y + 36f, reportBox.width - 32f, 34f), "Oyununuz En Güncel Sürümde!", succStyle);
                
                GUIStyle detailStyle = new GUIStyle(body) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                AtlasGraphics.Label(new Rect(reportBox.x + 32f, reportBox.y + 80f, reportBox.width - 64f, 80f), 
                    $"Mevcut sürümünüz (v{activeUpdateCheckResult.localVersion}, Derleme {activeUpdateCheckResult.localBuildCode}) günceldir.\nHerhangi bir yeni güncelleme bulunmuyor.", 
                    detailStyle);

                if (V1Button(new Rect(28f, 480f, 744f, 54f), "Tamam", v1BtnGold ?? button))
                {
                    PlayCue(GameCue.Select);

                    // If an updated request handed off to an online/guarded play attempt,
                    // it should mark it cleared and transition logically without forcing disconnect.
                    mandatoryUpdateState = MandatoryUpdateState.UpToDate;
                    // Closing here sets the gate state but runs no pending guarded action.
                    modal = "";
                    return;
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.UpdateAvailable)
            {
                // A copy of the heading, left-aligned and tinted gold.
                GUIStyle verStyle = new GUIStyle(h1) { alignment = TextAnchor.UpperLeft };
                verStyle.normal.textColor = new Color32(255, 204, 0, 255); // Vibrant gold tone
                AtlasGraphics.Label(new Rect(reportBox.x + 16f, reportBox.y + 14f, reportBox.width - 32f, 32f), "★ Yeni Bir Sürüm Yayınlandı!", verStyle);

                AtlasGraphics.Label(new Rect(reportBox.x + 16f, reportBox.y + 50f, reportBox.width - 32f, 24f), 
                    $"Yeni Sürüm: v{activeUpdateCheckResult.remoteVersion} (Derleme {activeUpdateCheckResult.remoteBuildCode})", body);
                
                string notesText = !string.IsNullOrEmpty(activeUpdateCheckResult.notes) 
                    ? activeUpdateCheckResult.notes 
                    : "Hata düzeltmeleri ve kararlılık iyileştirmeleri.";
                
                AtlasGraphics.Label(new Rect(reportBox.x + 16f, reportBox.y + 78f, reportBox.width - 32f, 22f), "Yenilikler:", small);
                // Unlike the startup dialog, the notes are drawn in a fixed 130-high label with no
                // scroll view.
                AtlasGraphics.Label(new Rect(reportBox.x + 16f, reportBox.y + 104f, reportBox.width - 32f, 130f), notesText, body);

                // Mobile opens the download link; Windows runs the in-app updater.
                string primaryLabel = IsMobilePlatform ? "Güncelle (App Tester)" : "Windows Güncellemesini İndir ve Kur";
                if (V1Button(new Rect(28f, 480f, 480f, 54f), primaryLabel, v1BtnGold ?? button))
                {
                    if (IsMobilePlatform)
                    {
                        // Same HTTPS check on the download link as in the startup dialog.
                        if (!string.IsNullOrEmpty(activeUpdateCheckResult.targetUrl) && VersionCheckService.IsValidHttpsUri(activeUpdateCheckResult.targetUrl))
                        {
                            Application.OpenURL(activeUpdateCheckResult.targetUrl);
                        }
                        else
                        {
                            Notify("İndirme bağlantısı bulunamadı.");
                        }
                    }
                    else
                    {
                        // The same in-app updater entry as in the startup dialog.
                        StartWindowsInAppUpdate(activeUpdateCheckResult);
                    }
                }
                if (V1Button(new Rect(524f, 480f, 248f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                    return;
                }
            }
            else if (activeUpdateCheckResult.status == UpdateCheckStatus.Error)
            {
                GUIStyle errStyle = new GUIStyle(h1) { alignment = TextAnchor.UpperCenter };
                errStyle.normal.textColor = V1Theme.RedTeam;
                AtlasGraphics.Label(new Rect(reportBox.x + 16f, reportBox.y + 36f, reportBox.width - 32f, 34f), "Güncelleme Kontrol Edilemedi", errStyle);
                
                GUIStyle bodyStyle = new GUIStyle(body) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                string msg = !string.IsNullOrEmpty(activeUpdateCheckResult.errorMessage) ? activeUpdateCheckResult.errorMessage : "Sunucuya ulaşılamadı.";
                AtlasGraphics.Label(new Rect(reportBox.x + 32f, reportBox.y + 80f, reportBox.width - 64f, 80f), 
                    $"İnternet bağlantısı kurulamadı veya güncelleme sunucusuna erişilemedi.\n({msg})\n\nOyuna devam edebilmek için lütfen internet bağlantınızı kontrol edip tekrar deneyin.", 
                    bodyStyle);

                if (V1Button(new Rect(28f, 480f, 480f, 54f), "Tekrar Dene", v1BtnGold ?? button))
                {
                    // The retry here stays manual, so its result is written directly and the
                    // manual modal stays open.
                    TriggerVersionCheck();
                }
                if (V1Button(new Rect(524f, 480f, 248f, 54f), "Oyundan Çık", v1BtnDark ?? button))
                {
                    Application.Quit();
                    return;
                }
            }
        }


        /// <summary>
        /// Custom Turkish notification information modal explaining updates before Android permission grant.
        /// </summary>
        public void DrawNotificationPermissionInfoModal()
        {
            // This modal only needs the heading and body styles.
            GUIStyle h1 = v1Heading ?? heading;
            GUIStyle body = v1Body ?? label;

            AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Güncelleme Bildirimleri", h1);
            
            Rect box = new Rect(28f, 140f, 744f, 320f);
            Fill(box, V1Theme.InsetDark);
            DrawRectOutline(box, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);
            
            GUIStyle infoStyle = new GUIStyle(body) { wordWrap = true, clipping = TextClipping.Overflow };
            // The text is inset 24 on each side of the box.
            AtlasGraphics.Label(new Rect(box.x + 24f, box.y + 24f, box.width - 48f, box.height - 48f), 
                "Dunya Klasik için yeni sürümler yayınlandığında telefonunuza güncelleme bildirimi almak ister misiniz?\n\n" +
                "★ Yalnızca doğrulanmış yeni sürüm duyuruları iletilir.\n" +
                "★ Reklam, spam veya istenmeyen tanıtım bildirimleri kesinlikle gönderilmez.\n" +
                "★ Dilediğiniz zaman Oyun Ayarları bölümünden bildirimleri kapatabilirsiniz.", infoStyle);

            if (V1Button(new Rect(28f, 480f, 480f, 54f), "Bildirimleri Aç", v1BtnGold ?? button))
            {
                if (UpdateNotificationService.Instance != null)
                {
                    // Preferences change only when permission is granted; a refusal leaves them as
                    // they are.
                    UpdateNotificationService.Instance.RequestNotificationPermission((granted) =>
                    {
                        if (granted)
                        {
                            preferences.updateNotificationsEnabled = true;
                            // The pending copy used by the settings screen is updated too when it
                            // exists, so it doesn't override the new value.
                            if (pendingPreferences != null)
                            {
                                pendingPreferences.updateNotificationsEnabled = true;
                            }
                            // The preferences are written to disk in the callback, on the grant
                            // path only.
                            PreferencesFile.Write(preferencesPath, preferences);
                        }
                    });
                }
                // The modal closes at once, without waiting for the permission callback.
                CloseModal();
            }
            if (V1Button(new Rect(524f, 480f, 248f, 54f), "Şimdi Değil", v1BtnDark ?? button))
            {
                // Declining writes the "already prompted" flag to PlayerPrefs and saves it
                // straight away.
                PlayerPrefs.SetInt("HasPromptedNotificationPermission", 1);
                PlayerPrefs.Save();
                CloseModal();
            }
        }

        /// <summary>
        /// Modal displayed when user taps to enable notifications but permissions are already denied on the device.
        /// </summary>
        public void DrawNotificationDeniedHelpModal()
        {
            GUIStyle h1 = v1Heading ?? heading;
            GUIStyle body = v1Body ?? label;

            AtlasGraphics.Label(new Rect(28f, 90f, 744f, 38f), "Bildirim İzni Gerekli", h1);
            
            Rect box = new Rect(28f, 140f, 744f, 320f);
            Fill(box, V1Theme.InsetDark);
            DrawRectOutline(box, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.35f), 1f);
            
            GUIStyle helpStyle = new GUIStyle(body) { wordWrap = true, clipping = TextClipping.Overflow };
            AtlasGraphics.Label(new Rect(box.x + 24f, box.y + 24f, box.width - 48f, box.height - 48f), 
                "Cihazınızda Dunya Klasik bildirimleri daha önce devre dışı bırakılmış.\n\n" +
                "Güncelleme bildirimlerini etkinleştirebilmek için lütfen:\n\n" +
                "1. Telefonunuzun Ayarlar uygulamasını açın.\n" +
                "2. Uygulamalar > Dunya Klasik bölümüne gidin.\n" +
                "3. Bildirimler seçeneğini 'İzin Verildi' olarak ayarlayın.\n\n" +
                "Ardından bu menüden bildirimleri açabilirsiniz.", helpStyle);

            // The only action on this modal is to close it; nothing else changes.
            if (V1Button(new Rect(28f, 480f, 744f, 54f), "Anladım", v1BtnGold ?? button))
            {
                CloseModal();
            }
        }
    }
}
