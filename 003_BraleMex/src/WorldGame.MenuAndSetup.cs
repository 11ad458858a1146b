/*
 * Draws two screens, the main menu and the match setup screen, as immediate-mode Unity GUI, and
 * holds the entry points their buttons call. Each draw method runs once per GUI pass with the
 * screen size. It places its controls relative to a reference origin, disables them while a modal
 * is open or the mandatory update is not cleared, restores GUI.enabled, and then draws any modal
 * on top. Menu buttons go through Trigger methods, which hand their Perform counterpart to
 * RequestGuardedEntry. The Perform methods set showPlayOptions, screenState and the online flags,
 * which decide what the next pass draws. The setup screen edits the shared setupConfig in place
 * and mirrors the bot level and first-player choice into setupBotLevel and setupFirstPlayer, so a
 * config created later starts with the same choices.
 */
using UnityEngine;
using Unity.Services.Authentication;
using BraleMex.Online;

namespace BraleMex {
public partial class WorldGame : MonoBehaviour {
    /// <summary>
    /// Draws one pass of the main menu. When AtlasGraphics is available, the whole menu is handed
    /// to DrawAtlasMainMenu and nothing below runs.
    /// </summary>
    private void DrawV1MainMenu(float w, float h) {
        if (AtlasGraphics.Available) {
            DrawAtlasMainMenu(w, h);
            return;
        }
        // x0 and y0 center a 1600x900 reference area on the screen. For example, w=1920 and h=1080
        // give x0=160 and y0=90. On a screen narrower than 1600, x0 is negative and the left edge
        // of the layout falls off screen.
        float x0 = (w - 1600f) * 0.5f;
        float y0 = (h - 900f) * 0.5f;

        if (V1Theme.MenuBackground != null) {
            GUI.DrawTexture(new Rect(0f, 0f, w, h), V1Theme.MenuBackground, ScaleMode.ScaleAndCrop, false);
        } else {
            Fill(new Rect(0f, 0f, w, h), V1Theme.DeepBg);
        }
        
        // The left margin is darkened only when one exists (x0 > 0). The darkening texture then
        // covers the first 1000 units of the reference area from x0.
        if (x0 > 0f) {
            Fill(new Rect(0f, 0f, x0, h), new Color32(3, 20, 28, 245));
        }

        if (V1Theme.MenuDarkeningTex != null) {
            GUI.DrawTexture(new Rect(x0, 0f, 1000f, h), V1Theme.MenuDarkeningTex, ScaleMode.StretchToFill);
        }

        // The check is against the empty string, so a null modal also counts as active and locks
        // the menu.
        bool modalActive = modal != "";
        // The previous GUI.enabled value is kept so it can be restored at the end of the method.
        // Without the restore, the disabled state would carry into the modal drawn last and into
        // any later GUI code in the same pass.
        bool guiOld = GUI.enabled;
        GUI.enabled = guiOld && !modalActive && IsMandatoryUpdateCleared();

        AtlasGraphics.Label(new Rect(x0 + 88f, y0 + 84f, 440f, 20f), "Dünya stratejisi", v1MenuTopTitle);
        AtlasGraphics.Label(new Rect(x0 + 88f, y0 + 116f, 660f, 86f), "Dünya Klasik", v1MenuMainTitle);
        AtlasGraphics.Label(new Rect(x0 + 91f, y0 + 190f, 440f, 30f), "", v1MenuSubtitle);
        AtlasGraphics.Label(new Rect(x0 + 88f, y0 + 241f, 440f, 28f), "Takımını kur. Dünyaya hükmet.", v1MenuSlogan);

        // Falls back to v1Font when the theme has no serif font, so the card titles always get a
        // font.
        Font serifFont = V1Theme.SerifFont ?? v1Font;
        // showPlayOptions switches between the main cards and the play-mode choice panel.
        // PerformTriggerMenuOynaChoice sets it. The back link and both option handlers clear it.
        if (!showPlayOptions) {
            Rect oynaCard = GetMainMenuOynaRect(x0, y0);
            bool oynaClicked = DrawV1MenuCard(oynaCard, "Oyna", "Arkadaşlarınla veya aynı cihazda",
                                          v1MenuBtnOyna, serifFont, 26, FontStyle.Normal, new Color32(16, 21, 27, 255),
                                          v1Font, 14, FontStyle.Normal, new Color32(40, 48, 59, 255), "›", true);
            if (oynaClicked) {
                TriggerMenuOynaChoice();
            }

            OnlineSavedSession activeSavedSession;
            int remainingSec;
            // The pending online session is queried on every pass; its out values fill the resume
            // card's room, name and seconds-left text. The local-save flag comes from the cached
            // field, not from a check in this method. The non-short-circuit & gives the same
            // result as && here because both operands are plain bools.
            bool hasPendingSave = OnlineSessionStorage.HasPendingSession(out activeSavedSession, out remainingSec);
            bool hasLocalSave = this.cachedSaveExists;
            // hasBothSaves is exactly the case in which the extra local-save link below is drawn.
            // The help, settings, exit and version rects receive it so their placement can account
            // for that link.
            bool hasBothSaves = hasPendingSave & hasLocalSave;

            // The same card rect shows one of three states: online resume, local resume, or a
            // disabled placeholder. The pending online session takes priority.
            Rect devamCard = GetMainMenuResumeRect(x0, y0);
            if (hasPendingSave) {
                string devamDesc = string.Format("Oda: {0} · {1} · Kalan: {2}s", activeSavedSession.roomCode, activeSavedSession.playerName, remainingSec);
                if (DrawV1MenuCard(devamCard, "Çevrimiçi maçına dön", devamDesc,
                                   v1MenuCardDark, v1Font, 19, FontStyle.Bold, V1Theme.MenuTextPrimary,
                                   v1Font, 14, FontStyle.Normal, new Color32(175, 196, 200, 255), null, true)) {
                    // The session is checked again at click time instead of relying on the values
                    // read for the label. If it is no longer pending, or now has a different room
                    // code, the player gets an expiry notice and nothing is resumed.
                    OnlineSavedSession activeSavedSession2;
                    int remainingSec2;
                    if (OnlineSessionStorage.HasPendingSession(out activeSavedSession2, out remainingSec2) && 
                        activeSavedSession2.roomCode == activeSavedSession.roomCode) {
                        PlayCue(GameCue.Select);
                        ResumeSavedOnlineSession(activeSavedSession2);
                    } else {
                        Notify("Çevrimiçi oturumun süresi doldu. Lütfen yeni bir maç başlatın.");
                    }
                }
                
                // While an online session is pending, the local save is still reachable, but only
                // as a secondary link under the resume card.
                if (hasLocalSave) {
                    Rect localLinkRect = GetMainMenuLocalLinkRect(x0, y0);
                    if (AtlasGraphics.Button(localLinkRect, "Aynı cihazdaki kayıtlı maçı aç", v1MenuSubLink)) {
                        LoadLocalSaveFromMenu();
                    }
                }
            } else if (hasLocalSave) {
                if (DrawV1MenuCard(devamCard, "Maçına devam et", this.cachedSaveCaption,
                                   v1MenuCardDark, v1Font, 19, FontStyle.Bold, V1Theme.MenuTextPrimary,
                                   v1Font, 14, FontStyle.Normal, new Color32(175, 196, 200, 255), null, true)) {
                    LoadLocalSaveFromMenu();
                }
            } else {
                // The placeholder passes false as the last card argument and ignores the result.
                // Its description uses the disabled text color at 0.8 alpha.
                DrawV1MenuCard(devamCard, "Henüz kayıtlı maç yok", "İlk maçını Oyna ile başlatabilirsin.",
                               v1MenuCardDisabled, v1Font, 19, FontStyle.Bold, V1Theme.MenuTextDisabled,
                               v1Font, 14, FontStyle.Normal, new Color(V1Theme.MenuTextDisabled.r, V1Theme.MenuTextDisabled.g, V1Theme.MenuTextDisabled.b, 0.8f), null, false);
            }

            Rect helpRect = GetMainMenuHelpRect(x0, y0, hasBothSaves);
            if (AtlasGraphics.Button(helpRect, "Nasıl oynanır", v1MenuBtnSmall)) {
                PlayCue(GameCue.Select);
                // Dialogs opened from the menu start with an empty previousModal, the same value
                // modal holds whenever these menu controls are enabled.
                previousModal = "";
                OpenHelp();
            }

            Rect settingsRect = GetMainMenuSettingsRect(x0, y0, hasBothSaves);
            if (AtlasGraphics.Button(settingsRect, "Ayarlar", v1MenuBtnSmall)) {
                PlayCue(GameCue.Select);
                previousModal = "";
                OpenSettings();
            }

            // s_ForceAndroidLayoutForTest makes other platforms use the Android layout, in which
            // the exit link is not drawn. The version-check rect receives the platform flag so its
            // placement can depend on the missing exit link.
            bool isAndroidPlatform = (Application.platform == RuntimePlatform.Android || s_ForceAndroidLayoutForTest);

            if (!isAndroidPlatform) {
                Rect exitRect = GetMainMenuExitRect(x0, y0, hasBothSaves);
                if (AtlasGraphics.Button(exitRect, "Çıkış", v1MenuExitLink)) {
                    PlayCue(GameCue.Select);
                    RequestExit();
                }
            }

            Rect versionCheckRect = GetMainMenuVersionCheckRect(x0, y0, hasBothSaves, isAndroidPlatform);
            if (AtlasGraphics.Button(versionCheckRect, "Sürümü Denetle", v1MenuBtnSmall)) {
                PlayCue(GameCue.Select);
                previousModal = "";
                TriggerVersionCheck(null);
            }
        } else {
            // The choice panel offers online play, same-device play and a back link. The back link
            // calls TriggerMenuBackToMain directly, which does not go through RequestGuardedEntry.
            GUI.Box(GetMainMenuChoicePanelRect(x0, y0), GUIContent.none, v1MenuChoicePanel);
            AtlasGraphics.Label(GetMainMenuChoiceTitleRect(x0, y0), "Nasıl oynamak istersin?", v1MenuPanelTitle);
            AtlasGraphics.Label(GetMainMenuChoiceSubtitleRect(x0, y0), "İster uzaktan bağlan, ister aynı ekranı paylaş.", v1MenuPanelSubtitle);

            Rect option1Card = GetMainMenuChoiceOption1Rect(x0, y0);
            if (DrawV1MenuCard(option1Card, "Arkadaşlarınla çevrimiçi", "Ayrı cihazlarda 3 kişi, 3 bota karşı",
                               v1MenuOptionOnline, serifFont, 20, FontStyle.Bold, V1Theme.MenuTextPrimary,
                               v1Font, 14, FontStyle.Normal, new Color32(188, 208, 212, 255), null, true)) {
                TriggerMenuOptionOnline();
            }

            Rect option2Card = GetMainMenuChoiceOption2Rect(x0, y0);
            if (DrawV1MenuCard(option2Card, "Aynı cihazda", "1v1, 2v2, 3v3 veya özel maç",
                               v1MenuOptionDevice, serifFont, 20, FontStyle.Bold, V1Theme.MenuTextPrimary,
                               v1Font, 14, FontStyle.Normal, new Color32(188, 208, 212, 255), null, true)) {
                TriggerMenuOptionSameDevice();
            }

            Rect choiceBackRect = GetMainMenuChoiceBackRect(x0, y0);
            if (AtlasGraphics.Button(choiceBackRect, "‹ Ana menü", v1MenuBackLink)) {
                TriggerMenuBackToMain();
            }
        }

        AtlasGraphics.Label(GetMainMenuBottomSloganRect(x0, y0), "ARKADAŞLARINLA KUR. BİRLİKTE FETHET.", v1MenuBottomSlogan);

        string versionStr;
        Color32 versionColor;
        // The footer text and color are chosen from mandatoryUpdateState. Checking and
        // UpdateRequired are gold, CheckFailed is red, and every other state falls to the green
        // default.
        switch (mandatoryUpdateState) {
            case MandatoryUpdateState.Checking:
                versionStr = string.Format("{0} v{1} (Derleme {2})  ·  ⟳ Sürüm Denetleniyor...", AppVersionConfig.DisplayName, AppVersionConfig.Version, AppVersionConfig.BuildCode);
                versionColor = new Color32(255, 204, 0, 255); // Gold
                break;
            case MandatoryUpdateState.UpdateRequired:
                // The remote version shows only when a check result exists and has a non-empty
                // remoteVersion; otherwise the fixed fallback word is used.
                string remoteVersionStr = (activeUpdateCheckResult != null && !string.IsNullOrEmpty(activeUpdateCheckResult.remoteVersion)) ? activeUpdateCheckResult.remoteVersion : "Yeni";
                versionStr = string.Format("{0} v{1} (Derleme {2})  ·  ★ Yeni Sürüm Hazır (v{3})", AppVersionConfig.DisplayName, AppVersionConfig.Version, AppVersionConfig.BuildCode, remoteVersionStr);
                versionColor = new Color32(255, 204, 0, 255); // Gold
                break;
            case MandatoryUpdateState.CheckFailed:
                versionStr = string.Format("{0} v{1} (Derleme {2})  ·  ⚠ Güncelleme Kontrol Edilemedi", AppVersionConfig.DisplayName, AppVersionConfig.Version, AppVersionConfig.BuildCode);
                versionColor = new Color32(255, 107, 107, 255); // Red
                break;
            default:
                versionStr = string.Format("{0} v{1} (Derleme {2})  ·  ✓ Güncel", AppVersionConfig.DisplayName, AppVersionConfig.Version, AppVersionConfig.BuildCode);
                versionColor = new Color32(76, 217, 100, 255); // Green
                break;
        }
        
        // The style is created once, on the first pass, because GUI.skin can only be read inside
        // GUI code. On later passes only its text color changes, to follow the update state.
        if (v1MenuVersionInfo == null) {
            v1MenuVersionInfo = new GUIStyle(GUI.skin.label);
            v1MenuVersionInfo.font = this.v1Font;
            v1MenuVersionInfo.fontSize = 13;
            v1MenuVersionInfo.fontStyle = FontStyle.Normal;
            v1MenuVersionInfo.alignment = TextAnchor.MiddleLeft;
        }
        v1MenuVersionInfo.normal.textColor = versionColor;
        AtlasGraphics.Label(GetMainMenuVersionInfoRect(x0, y0), versionStr, v1MenuVersionInfo);

        // The notification stays visible until messageUntil passes. It is measured in
        // realtimeSinceStartup, so Time.timeScale does not stretch or freeze it.
        if (messageUntil > Time.realtimeSinceStartup && !string.IsNullOrEmpty(message)) {
            Rect noteRect = GetMainMenuNotificationRect(x0, y0);
            GUI.Box(noteRect, GUIContent.none, v1MenuNotificationBox);
            AtlasGraphics.Label(noteRect, message, v1MenuNotificationText);
        }

        GUI.enabled = guiOld;

        // The modal is drawn after GUI.enabled is restored, so it stays interactive while the menu
        // behind it is disabled. It is an 800x650 box centered on the real screen size, not on the
        // reference area.
        if (modalActive) {
            DrawModal(new Rect((w - 800f) / 2f, (h - 650f) / 2f, 800f, 650f), w, h);
        }
    }

    /// <summary>
    /// Each Trigger method passes its Perform counterpart as a delegate, with true, to
    /// RequestGuardedEntry. The Perform method holds the actual state change.
    /// </summary>
    public void TriggerMenuOynaChoice() {
        RequestGuardedEntry(PerformTriggerMenuOynaChoice, true);
    }

    public void PerformTriggerMenuOynaChoice() {
        PlayCue(GameCue.Select);
        showPlayOptions = true;
    }

    /// <summary>
    /// Returning to the main cards is not guarded; it only clears showPlayOptions.
    /// </summary>
    public void TriggerMenuBackToMain() {
        PlayCue(GameCue.Select);
        showPlayOptions = false;
    }

    public void TriggerMenuOptionOnline() {
        RequestGuardedEntry(PerformTriggerMenuOptionOnline, true);
    }

    /// <summary>
    /// Initializes the online manager before the screen switches to the lobby. It starts the lobby
    /// in the CreateRoom sub-state and hides the choice panel for a later return to the menu.
    /// </summary>
    public void PerformTriggerMenuOptionOnline() {
        PlayCue(GameCue.Select);
        InitOnlineManager();
        onlineSubState = OnlineConnectSubState.CreateRoom;
        showPlayOptions = false;
        screenState = ScreenState.OnlineLobby;
    }

    public void TriggerMenuOptionSameDevice() {
        RequestGuardedEntry(PerformTriggerMenuOptionSameDevice, true);
    }

    /// <summary>
    /// Clears both online flags so DrawV1Setup builds a local setup. Player names come from the
    /// current model state when present, otherwise from fixed defaults. setupConfig is replaced
    /// with a fresh 2v2 default, which discards earlier setup edits.
    /// </summary>
    public void PerformTriggerMenuOptionSameDevice() {
        PlayCue(GameCue.Select);
        isOnlineMatch = false;
        isOnlineSetup = false;
        setupPlayer1Name = (model != null && model.State != null && !string.IsNullOrEmpty(model.State.player1Name)) ? model.State.player1Name : "Elif";
        setupPlayer2Name = (model != null && model.State != null && !string.IsNullOrEmpty(model.State.player2Name)) ? model.State.player2Name : "Kerem";
        setupConfig = MatchConfig.CreateDefault("2v2", setupPlayer1Name);
        showPlayOptions = false;
        screenState = ScreenState.Setup;
    }

    public void LoadLocalSaveFromMenu() {
        RequestGuardedEntry(PerformLoadLocalSaveFromMenu, true);
    }

    /// <summary>
    /// isOnlineMatch is cleared before the load, whatever its outcome. A non-null state is restored
    /// and opens gameplay. Otherwise filesExist tells an unreadable save (files present) from a
    /// missing one. Any exception is logged and reported with the unreadable-save message.
    /// </summary>
    public void PerformLoadLocalSaveFromMenu() {
        PlayCue(GameCue.Select);
        isOnlineMatch = false;
        try {
            SaveLoadResult result = WorldSave.Load(savePath, map);
            if (result.state != null) {
                RestoreGameSession(result.state, result.recovered);
                screenState = ScreenState.Gameplay;
                PlayCue(GameCue.Turn);
            } else if (result.filesExist) {
                Notify("Kayıt dosyası açılamadı veya bozuk.");
            } else {
                Notify("Kayıt dosyası bulunamadı.");
            }
        } catch (System.Exception e) {
            Debug.LogWarning("[WorldGame] Kayıt yükleme hatası: " + e);
            Notify("Kayıt dosyası açılamadı veya bozuk.");
        }
    }

    /// <summary>
    /// Draws one pass of the match setup screen. The origin comes from
    /// MatchSetupLayout.GetReferenceOffset rather than from the fixed 1600x900 centering the menu
    /// uses, and every section rect is derived from that origin.
    /// </summary>
    private void DrawV1Setup(float w, float h) {
        // Backgrounds
        if (V1Theme.SetupBackground != null) {
            GUI.DrawTexture(new Rect(0f, 0f, w, h), V1Theme.SetupBackground, ScaleMode.ScaleAndCrop, false);
        } else {
            Fill(new Rect(0f, 0f, w, h), V1Theme.DeepBg);
        }
        
        // Semi-transparent overlay
        Fill(new Rect(0f, 0f, w, h), MatchSetupLayout.ColorBgOverlay);

        // Modal flag and enabled state
        bool modalActive = modal != "";
        bool guiOld = GUI.enabled;
        GUI.enabled = guiOld && !modalActive && IsMandatoryUpdateCleared();

        Vector2 offset = MatchSetupLayout.GetReferenceOffset(w, h);
        float x0 = offset.x;
        float y0 = offset.y;

        // Initialize setup config if null
        if (setupConfig == null) {
            // A missing config is created lazily as 2v2. The online player name is used for online
            // setups. The remembered bot level and first-player choice are applied so they survive
            // a config reset.
            setupConfig = MatchConfig.CreateDefault("2v2", isOnlineSetup ? onlinePlayerName : setupPlayer1Name);
            setupConfig.botDifficulty = setupBotLevel;
            setupConfig.firstPlayerChoice = setupFirstPlayer;
        }

        // ── 1. Brand Header & Globe ──
        Rect headerRect = MatchSetupLayout.GetBrandHeaderRect(x0, y0);
        // Globe icon
        if (V1Theme.IconGlobe != null) {
            GUI.DrawTexture(new Rect(headerRect.x, headerRect.y + 2f, 24f, 24f), V1Theme.IconGlobe, ScaleMode.ScaleToFit);
        }
        // Each label style is a new copy of a shared base style, so the size and color overrides
        // never change the shared style. The copy is made again on every pass.
        GUIStyle headerLabel = new GUIStyle(v1Heading) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
        headerLabel.normal.textColor = MatchSetupLayout.ColorGold;
        AtlasGraphics.Label(new Rect(headerRect.x + 32f, headerRect.y, headerRect.width - 32f, headerRect.height), "DÜNYA  /  MAÇ KURULUMU", headerLabel);

        // ── 2. Title ("MAÇINI KUR") ──
        Rect titleRect = MatchSetupLayout.GetTitleRect(x0, y0);
        GUIStyle titleLabel = new GUIStyle(v1Title) { fontSize = 40, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
        titleLabel.normal.textColor = MatchSetupLayout.ColorTextPrimary;
        AtlasGraphics.Label(titleRect, "MAÇINI KUR", titleLabel);

        // ── 3. Top Right Back Button ──
        Rect backRect = MatchSetupLayout.GetBackButtonRect(x0, y0);
        GUIStyle backStyle = new GUIStyle(v1BtnDark) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
        if (V1Button(backRect, "Geri", backStyle)) {
            PlayCue(GameCue.Select);
            // Leaving an online setup returns to the menu with the choice panel open and the
            // online sub-state reset to CreateRoom. setupConfig is not cleared on either path.
            if (isOnlineSetup) {
                isOnlineSetup = false;
                screenState = ScreenState.MainMenu;
                onlineSubState = OnlineConnectSubState.CreateRoom;
                showPlayOptions = true;
            } else {
                // Offline local paths always return to the clean main menu.
                screenState = ScreenState.MainMenu;
            }
        }

        // ── 4. Oyuncu Sayısı (Preset Cards) ──
        string[] presets = { "1v1", "2v2", "3v3", "Özel" };
        // Any preset string other than the three known ones, including "custom", selects the
        // fourth card. The card's label and the stored preset value differ, so comparisons must
        // use "custom".
        int currentPresetIndex = 3; // "custom"
        if (setupConfig.preset == "1v1") currentPresetIndex = 0;
        else if (setupConfig.preset == "2v2") currentPresetIndex = 1;
        else if (setupConfig.preset == "3v3") currentPresetIndex = 2;

        for (int i = 0; i < 4; i++) {
            Rect pRect = MatchSetupLayout.GetPresetButtonRect(x0, y0, i);
            bool isSelected = (currentPresetIndex == i);

            GUIStyle pStyle = new GUIStyle(isSelected ? v1BtnGold : v1BtnDark) {
                fontSize = 17,
                fontStyle = isSelected ? FontStyle.Bold : FontStyle.Normal,
                alignment = TextAnchor.MiddleCenter
            };

            if (V1Button(pRect, presets[i], pStyle)) {
                PlayCue(GameCue.Select);
                // A preset card rebuilds setupConfig from its factory and carries over only
                // botDifficulty and firstPlayerChoice; the other rules come from the factory. The
                // custom card only relabels the preset and keeps the current slots and rules.
                string currentP1Name = isOnlineSetup ? onlinePlayerName : (string.IsNullOrEmpty(setupPlayer1Name) ? "Elif" : setupPlayer1Name);
                if (i == 0) {
                    setupConfig = MatchConfig.Create1v1(setupConfig.botDifficulty, setupConfig.firstPlayerChoice, currentP1Name);
                } else if (i == 1) {
                    setupConfig = MatchConfig.Create2v2(setupConfig.botDifficulty, setupConfig.firstPlayerChoice, currentP1Name);
                } else if (i == 2) {
                    setupConfig = MatchConfig.Create3v3(setupConfig.botDifficulty, setupConfig.firstPlayerChoice, currentP1Name);
                } else {
                    setupConfig.preset = "custom";
                }
            }
        }

        // ── 5. Summary text ──
        Rect summaryRect = MatchSetupLayout.GetSummaryTextRect(x0, y0);
        // The counts come from config properties and are recomputed each pass. For example, 2
        // humans and 2 bots read "2 insan + 2 bot · 4 oyuncu" followed by the mode.
        int humans = setupConfig.HumanCount;
        int bots = setupConfig.BotCount;
        int active = setupConfig.ActiveCount;
        string modeStr = isOnlineSetup ? "İnternet" : "Aynı cihazda";
        string summaryText = string.Format("{0} insan + {1} bot · {2} oyuncu · {3}", humans, bots, active, modeStr);
        if (setupConfig.IsUnbalanced) summaryText += " · (Dengesiz takım)";

        GUIStyle summaryLabel = new GUIStyle(v1Body) { fontSize = 17, alignment = TextAnchor.MiddleRight, wordWrap = false };
        summaryLabel.normal.textColor = MatchSetupLayout.ColorTextSecondary;
        AtlasGraphics.Label(summaryRect, summaryText, summaryLabel);

        // ── 6. Teams A & B Panels ──
        DrawSetupTeamPanel(x0, y0, 0); // Panel A
        DrawSetupTeamPanel(x0, y0, 1); // Panel B

        // ── 7. Rules Strip ──
        Rect rulesStrip = MatchSetupLayout.GetRulesStripRect(x0, y0);
        Fill(rulesStrip, MatchSetupLayout.ColorRulesBg);
        DrawRectOutline(rulesStrip, MatchSetupLayout.ColorRulesBorder, 1f);

        // 7a. Bot Difficulty button
        Rect diffRect = MatchSetupLayout.GetRuleDifficultyRect(x0, y0);
        bool hasBots = bots > 0;
        // The stored level is clamped to 0..5 before indexing, so an out-of-range value still
        // shows a name. This requires BotDifficultyNames to hold at least six entries.
        string diffName = MatchConfig.BotDifficultyNames[Mathf.Clamp(setupConfig.botDifficulty, 0, 5)];
        string diffLabel = hasBots ? "Bot Zorluğu: " + diffName : "Bot: Yok";

        GUIStyle diffStyle = new GUIStyle(hasBots ? v1BtnDark : v1BtnDisabled) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
        // The button can be pressed without bots, but the click is ignored. With bots, the level
        // steps modulo 6, so 5 wraps to 0. The new level is copied to every active bot slot and
        // into setupBotLevel for a config created later.
        if (V1Button(diffRect, diffLabel, diffStyle)) {
            if (hasBots) {
                PlayCue(GameCue.Select);
                setupConfig.botDifficulty = (setupConfig.botDifficulty + 1) % 6;
                setupBotLevel = setupConfig.botDifficulty;
                if (setupConfig.slots != null) {
                    foreach (var s in setupConfig.slots) {
                        if (s != null && s.isActive && s.IsBot) {
                            s.botLevel = setupConfig.botDifficulty;
                        }
                    }
                }
            }
        }

        // 7b. First Player button
        Rect firstRect = MatchSetupLayout.GetRuleFirstPlayerRect(x0, y0);
        string firstLabel = setupConfig.firstPlayerChoice == -1 ? "İlk Hamle: Rastgele" :
            (setupConfig.firstPlayerChoice == 0 ? "İlk Hamle: Takım A" : "İlk Hamle: Takım B");
        GUIStyle firstStyle = new GUIStyle(v1BtnDark) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
        if (V1Button(firstRect, firstLabel, firstStyle)) {
            PlayCue(GameCue.Select);
            // The first-player choice cycles -1 (random) → 0 (team A) → 1 (team B) → -1. Any other
            // stored value also goes to -1.
            if (setupConfig.firstPlayerChoice == -1) setupConfig.firstPlayerChoice = 0;
            else if (setupConfig.firstPlayerChoice == 0) setupConfig.firstPlayerChoice = 1;
            else setupConfig.firstPlayerChoice = -1;
            setupFirstPlayer = setupConfig.firstPlayerChoice;
        }

        // 7c. Conquest Cap button
        Rect conqRect = MatchSetupLayout.GetRuleConquestLimitRect(x0, y0);
        // For both caps, 0 means unlimited. The next value after a click is decided by
        // MatchConfig's cycle methods.
        string conqLabel = setupConfig.maxConquestsPerTurn == 0 ? "Fetih: Sınırsız" : string.Format("Fetih: {0}", setupConfig.maxConquestsPerTurn);
        GUIStyle conqStyle = new GUIStyle(v1BtnDark) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
        if (V1Button(conqRect, conqLabel, conqStyle)) {
            PlayCue(GameCue.Select);
            setupConfig.CycleConquestLimit();
        }

        // 7d. Army Cap button
        Rect capRect = MatchSetupLayout.GetRuleArmyCapRect(x0, y0);
        string capLabel = setupConfig.maxArmyPerTerritory == 0 ? "Tavan: Sınırsız" : string.Format("Tavan: {0}", setupConfig.maxArmyPerTerritory);
        GUIStyle capStyle = new GUIStyle(v1BtnDark) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
        if (V1Button(capRect, capLabel, capStyle)) {
            PlayCue(GameCue.Select);
            setupConfig.CycleArmyCap();
        }

        // 7e. Map Info
        Rect mapInfoRect = MatchSetupLayout.GetRuleMapInfoRect(x0, y0);
        GUIStyle mapInfoLabel = new GUIStyle(v1Body) { fontSize = 14, alignment = TextAnchor.MiddleRight };
        mapInfoLabel.normal.textColor = MatchSetupLayout.ColorTextSecondary;
        AtlasGraphics.Label(mapInfoRect, "42 bölge  •  6 kıta  •  Dünya", mapInfoLabel);

        // ── 8. Primary Action Button & descriptions ──
        Rect actionRect = MatchSetupLayout.GetMainActionRect(x0, y0);
        // Validate returns null or empty when the setup can start, and otherwise an error message.
        // The action button still reacts to a press when invalid, but nothing happens. The message
        // replaces the first description line and is shown in red.
        string validationErr = setupConfig.Validate(isOnlineSetup);
        bool canStart = string.IsNullOrEmpty(validationErr);

        string actionLabel = isOnlineSetup ? "ODAYI OLUŞTUR" : "MAÇI BAŞLAT";
        GUIStyle actionStyle = new GUIStyle(canStart ? v1BtnCoral : v1BtnDisabled) {
            fontSize = 20,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter
        };
        if (V1Button(actionRect, actionLabel, actionStyle)) {
            if (canStart) {
                PlayCue(GameCue.Turn);
                if (isOnlineSetup) {
                    StartCreateRoomFlow();
                } else {
                    // Online setups go on to room creation. Local ones start the match directly
                    // from the current setupConfig.
                    BeginTeamMatch(setupConfig);
                }
            }
        }

        // Action descriptions underneath
        Rect desc1 = MatchSetupLayout.GetActionDescLine1Rect(x0, y0);
        Rect desc2 = MatchSetupLayout.GetActionDescLine2Rect(x0, y0);
        GUIStyle descStyle = new GUIStyle(v1Body) { fontSize = 16, alignment = TextAnchor.MiddleLeft };
        descStyle.normal.textColor = canStart ? MatchSetupLayout.ColorTextPrimary : new Color(0.95f, 0.4f, 0.4f, 1f);
        string d1Text = canStart
            ? (isOnlineSetup
               ? string.Format("{0} insan kodla odaya bağlanabilir; botlar bekleme odasında yönetilir.", setupConfig.HumanCount)
               : string.Format("{0} oyuncu ile yerel maç; 42 bölge dengeli dağıtılır.", setupConfig.ActiveCount))
            : "Uyarı: " + validationErr;
        AtlasGraphics.Label(desc1, d1Text, descStyle);

        GUIStyle smallMutedStyle = new GUIStyle(v1Small) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
        smallMutedStyle.normal.textColor = MatchSetupLayout.ColorTextMuted;
        // The second line shows the unbalanced-teams note when team sizes differ, and otherwise
        // warns that a new match takes the local save's place.
        AtlasGraphics.Label(desc2, setupConfig.IsUnbalanced ? "Takım büyüklükleri farklı: gizli dengeleme veya ekstra asker uygulanmaz, bölge dağıtımı adildir." : "Yeni maç mevcut yerel kaydın yerine geçer.", smallMutedStyle);

        // ── 9. Beceri Kartları Denemesi (Modu) Yapılandırması ──
        if (isOnlineSetup) {
            // These rects use fixed offsets from x0 and y0 instead of MatchSetupLayout, so they do
            // not follow changes to the layout class.
            Rect cardToggleRect = new Rect(x0 + 88f, y0 + 844f, 440f, 38f);
            bool isCardOn = setupConfig.isCombatCardPrototype;
            GUIStyle cardToggleStyle = new GUIStyle(isCardOn ? v1BtnGold : v1BtnDark) {
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            string cardToggleLabel = isCardOn ? "★ Mod: Beceri Kartları Denemesi (AÇIK)" : "Mod: Beceri Kartları Denemesi (KAPALI)";
            if (V1Button(cardToggleRect, cardToggleLabel, cardToggleStyle)) {
                PlayCue(GameCue.Select);
                // Turning the card prototype on also forces allowSkillDice on. Turning it off
                // leaves allowSkillDice as it was.
                setupConfig.isCombatCardPrototype = !setupConfig.isCombatCardPrototype;
                if (setupConfig.isCombatCardPrototype) {
                    setupConfig.allowSkillDice = true; // Skill dice are required to test the cards
                }
            }

            Rect cardInfoRect = new Rect(x0 + 560f, y0 + 848f, 930f, 34f);
            string cardInfoText = isCardOn
                ? "★ Beceri Kartları Denemesi: Çevrimiçi odada her oyuncuya 1 Odak ve 1 İsabet kartı tanımlanır.\nPC ve Android aynı odaya bağlanarak özel kartları test edebilir."
                : "Normal Çevrimiçi Maç: Beceri kartı stoğu verilmez (stok 0).\nBeceri kartlarını test etmek için butona tıklayarak modu açın.";
            AtlasGraphics.Label(cardInfoRect, cardInfoText, smallMutedStyle);
        } else {
            // Offline setup: show a button to start a 1v1 offline prototype duel quickly
            Rect quickProtoRect = new Rect(x0 + 88f, y0 + 844f, 440f, 38f);
            // Falls back to the dark button style if the gold one is null.
            GUIStyle quickProtoStyle = new GUIStyle(v1BtnGold ?? v1BtnDark) {
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            if (V1Button(quickProtoRect, "★ Beceri Kartları Denemesi (1v1 Prototip)", quickProtoStyle)) {
                PlayCue(GameCue.Select);
                // The quick prototype builds its own 1v1 config with team A moving first and the
                // current bot difficulty. It starts that config immediately without Validate, and
                // setupConfig is left unchanged.
                MatchConfig protoConfig = MatchConfig.Create1v1(
                    setupConfig.botDifficulty, 
                    0, // Player starts first
                    string.IsNullOrEmpty(setupPlayer1Name) ? "Elif" : setupPlayer1Name
                );
                protoConfig.isCombatCardPrototype = true;
                BeginTeamMatch(protoConfig);
            }

            Rect offlineInfoRect = new Rect(x0 + 560f, y0 + 848f, 930f, 34f);
            AtlasGraphics.Label(offlineInfoRect, "Özel Odak & İsabet kartlarının denendiği prototip 1v1 maçı başlatır.\nNormal maç kurulumunda kart stoğu verilmez.", smallMutedStyle);
        }

        // As in the menu, GUI.enabled is restored before the modal is drawn, so the modal stays
        // clickable over the disabled setup controls.
        GUI.enabled = guiOld;

        if (modalActive) {
            DrawModal(new Rect((w - 800f) / 2f, (h - 650f) / 2f, 800f, 650f), w, h);
        }
    }
}
}
