/*
 * Draws the online room form on every IMGUI pass, so it repeats for each layout, repaint and input
 * event, and its state lives only in fields. Those fields are the player name, the room code, the
 * create/join sub-state, the inline error and the LAN flag. Every rectangle comes from OdaLayout
 * using the same refX/refY origin. Edits and clicks change these fields in place, and the create
 * or join request is passed on to TryTriggerCreateRoomFromForm or TryTriggerJoinRoomFromForm.
 */
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Buttons here return true only on the event that completes a click, so the code inside
        /// each if-block runs once per click even though the method is called many times per frame.
        /// </summary>
        private void DrawConnectionFormView(float refX, float refY)
        {
            // Brand Header
            AtlasGraphics.Label(OdaLayout.GetBrandHeaderRect(refX, refY), "DÜNYA / ÇEVRİMİÇİ", odaBrand);
            AtlasGraphics.Label(OdaLayout.GetTitleRect(refX, refY), "TAKIMINI TOPLA", odaTitle);

            // The subtitle switches with useLocalNetworkMode, which is also what picks the code
            // cleaning rules further down.
            string subtitleStr = useLocalNetworkMode ? "Yerel ağ test modu (LAN)." : "Ayrı cihazlarda 3 kişi, 3 bota karşı.";
            AtlasGraphics.Label(OdaLayout.GetSubtitleRect(refX, refY), subtitleStr, odaSubtitle);

            // Back Button
            if (AtlasGraphics.Button(OdaLayout.GetBackButtonRect(refX, refY), "‹ Ana menü", odaBackBtn))
            {
                PlayCue(GameCue.Select);
                // The select cue plays before the back handler runs.
                HandleOnlineBack();
            }

            // White Form Panel Background
            GUI.Box(OdaLayout.GetFormPanelRect(refX, refY), GUIContent.none, odaFormPanel);

            // 1. Oyuncu adın Label
            AtlasGraphics.Label(OdaLayout.GetPlayerNameLabelRect(refX, refY), "OYUNCU ADIN", odaFieldLabel);

            // 2. Input name box
            string modifiedName = GUI.TextField(OdaLayout.GetPlayerNameInputRect(refX, refY), onlinePlayerName ?? "", 14, odaInputName);
            // Comparing against the field means only a real edit clears inlineFormError; without
            // the check every repaint would wipe it. If onlinePlayerName is null, the text field
            // returns "", which differs from null, so the field becomes "" on the first pass.
            if (modifiedName != onlinePlayerName)
            {
                onlinePlayerName = modifiedName;
                inlineFormError = "";
            }

            // 3. Tabs
            bool isCreateTab = onlineSubState != OnlineConnectSubState.JoinRoom;
            if (AtlasGraphics.Button(OdaLayout.GetTabCreateRect(refX, refY), "Oda kur", isCreateTab ? odaTabActive : odaTabInactive))
            {
                PlayCue(GameCue.Select);
                onlineSubState = OnlineConnectSubState.CreateRoom;
                // Switching tabs clears any message left by the other tab.
                inlineFormError = "";
            }
            // Both tab buttons are drawn on every pass; only the style marks which one is active.
            if (AtlasGraphics.Button(OdaLayout.GetTabJoinRect(refX, refY), "Koda katıl", !isCreateTab ? odaTabActive : odaTabInactive))
            {
                PlayCue(GameCue.Select);
                onlineSubState = OnlineConnectSubState.JoinRoom;
                inlineFormError = "";
            }

            // ── CONDITIONAL TAB CONTENT & VALIDATION ──
            bool isNameValid = !string.IsNullOrWhiteSpace(onlinePlayerName);

            if (isCreateTab)
            {
                // Info Box display
                Rect infoBox = OdaLayout.GetCreateTabInfoBoxRect(refX, refY);
                // The two lines sit at fixed offsets of 4 and 38 pixels inside the info box, with
                // heights of 30 and 24.
                AtlasGraphics.Label(new Rect(infoBox.x, infoBox.y + 4f, infoBox.width, 30f), "Bir oda oluştur, kodunu arkadaşlarınla paylaş.", odaInfoTitle);
                AtlasGraphics.Label(new Rect(infoBox.x, infoBox.y + 38f, infoBox.width, 24f), "Seninle birlikte toplam 3 kişi oynayacak.", odaInfoDesc);

                // Main Action Button: ODAYI OLUŞTUR
                bool canAction = CanCreateRoomFromForm();
                // The disabled style is only visual: a click still calls
                // TryTriggerCreateRoomFromForm without checking CanCreateRoomFromForm, unlike the
                // Enter path below.
                if (AtlasGraphics.Button(OdaLayout.GetFormMainActionRect(refX, refY), "ODAYI OLUŞTUR", canAction ? odaBtnActionCoral : odaBtnActionDisabled))
                {
                    TryTriggerCreateRoomFromForm();
                }

                // Action on Enter keystroke
                if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter))
                {
                    // Enter is consumed with Use() only when the action is allowed, so that later
                    // controls in this pass don't also react to the same key; when it isn't
                    // allowed the key is left alone.
                    if (CanCreateRoomFromForm())
                    {
                        Event.current.Use();
                        TryTriggerCreateRoomFromForm();
                    }
                }

                // Footer Note
                AtlasGraphics.Label(OdaLayout.GetFormFooterNoteRect(refX, refY), "Oda hazır olduğunda paylaşabileceğin kod burada görünecek.", odaFooterNote);

                // Error states overlay
                if (!isNameValid)
                {
                    // The create tab shows only the name error here and never displays
                    // inlineFormError.
                    AtlasGraphics.Label(OdaLayout.GetFormErrorRect(refX, refY), "Oyuncu adını yaz.", odaFormError);
                }
            }
            else
            {
                // Label: ODA KODU
                AtlasGraphics.Label(OdaLayout.GetJoinCodeLabelRect(refX, refY), "ODA KODU", odaCodeLabel);

                // Input Code Box
                string modifiedCode = GUI.TextField(OdaLayout.GetJoinCodeInputRect(refX, refY), onlineRoomCodeInput ?? "", 16, odaInputCode);
                if (modifiedCode != onlineRoomCodeInput)
                {
                    // Cleaning runs only when the text changed. Relay codes go through
                    // SanitizeRelayRoomCode, while LAN input only has invisible characters
                    // removed. The text field cap of 16 applies before cleaning.
                    string cleaned = useLocalNetworkMode ? OnlineManager.CleanInvisibleCharacters(modifiedCode) : OnlineManager.SanitizeRelayRoomCode(modifiedCode);
                    if (!useLocalNetworkMode && cleaned.Length > 6)
                    {
                        // In relay mode, if the sanitizer returns 8 characters, only the first 6
                        // are kept; LAN input keeps its full length.
                        cleaned = cleaned.Substring(0, 6);
                    }
                    onlineRoomCodeInput = cleaned;
                    inlineFormError = "";
                }

                // Paste Button
                if (AtlasGraphics.Button(OdaLayout.GetJoinPasteButtonRect(refX, refY), "Yapıştır", odaPasteBtn))
                {
                    PlayCue(GameCue.Select);
                    // Pasting replaces the whole code input rather than inserting at the cursor,
                    // and an empty clipboard only sets an error.
                    string clipboard = GUIUtility.systemCopyBuffer;
                    if (string.IsNullOrEmpty(clipboard))
                    {
                        inlineFormError = "Pano boş.";
                    }
                    else
                    {
                        // Clipboard text goes through the same cleaning and 6-character truncation
                        // as typed input.
                        string extracted = useLocalNetworkMode ? OnlineManager.CleanInvisibleCharacters(clipboard) : OnlineManager.SanitizeRelayRoomCode(clipboard);
                        if (!useLocalNetworkMode && extracted.Length > 6)
                        {
                            extracted = extracted.Substring(0, 6);
                        }
                        onlineRoomCodeInput = extracted;
                        inlineFormError = "";
                    }
                }

                // Tip under input
                AtlasGraphics.Label(OdaLayout.GetJoinTipRect(refX, refY), "Arkadaşının paylaştığı 6 karakterli kodu gir.", odaTipText);

                // Main Action Button: ODAYA KATIL
                bool canJoinAction = CanJoinRoomFromForm();
                if (AtlasGraphics.Button(OdaLayout.GetFormMainActionRect(refX, refY), "ODAYA KATIL", canJoinAction ? odaBtnActionCoral : odaBtnActionDisabled))
                {
                    TryTriggerJoinRoomFromForm();
                }

                // Action on Enter keystroke
                if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter))
                {
                    // Join uses the same Enter pattern as create, gated by CanJoinRoomFromForm.
                    if (CanJoinRoomFromForm())
                    {
                        Event.current.Use();
                        TryTriggerJoinRoomFromForm();
                    }
                }

                // Footer Note
                AtlasGraphics.Label(OdaLayout.GetFormFooterNoteRect(refX, refY), "Kodla katılırken hesabına giriş yapman gerekmez.", odaFooterNote);

                // Error states display
                string displayErrorMsg = inlineFormError;
                // Checks run in this order: missing name, then empty code, then a short relay
                // code, and a pending inlineFormError shows only when none of them applies. For
                // example, a valid name with code "AB12" in relay mode shows the length message
                // with 4/6.
                if (!isNameValid)
                {
                    displayErrorMsg = "Oyuncu adını yaz.";
                }
                else if (string.IsNullOrEmpty(onlineRoomCodeInput))
                {
                    displayErrorMsg = "Arkadaşının paylaştığı kodu yaz.";
                }
                else if (!useLocalNetworkMode && onlineRoomCodeInput.Length < 6)
                {
                    displayErrorMsg = $"Oda kodu 6 karakter olmalıdır ({onlineRoomCodeInput.Length}/6).";
                }

                // An empty result draws nothing, so a valid form leaves the error row blank.
                if (!string.IsNullOrEmpty(displayErrorMsg))
                {
                    AtlasGraphics.Label(OdaLayout.GetFormErrorRect(refX, refY), displayErrorMsg, odaFormError);
                }
            }

            // ── EXPLANATION PANEL ──
            GUI.Box(OdaLayout.GetExplanationPanelRect(refX, refY), GUIContent.none, odaExpPanel);
            AtlasGraphics.Label(OdaLayout.GetExplanationTitleRect(refX, refY), "BİRLİKTE FETHEDİN", odaExpTitle);

            // Step 1
            GUI.Box(OdaLayout.GetExplanationStepCircleRect(refX, refY, 0), "1", odaStepCircle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepTitleRect(refX, refY, 0), "Biriniz odayı kursun", odaStepTitle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepDescRect(refX, refY, 0), "Oda kur sekmesinden kodunuzu oluşturun.", odaStepDesc);

            // Step 2
            GUI.Box(OdaLayout.GetExplanationStepCircleRect(refX, refY, 1), "2", odaStepCircle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepTitleRect(refX, refY, 1), "Diğer ikiniz kodla katılın", odaStepTitle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepDescRect(refX, refY, 1), "PC veya Android üzerinden aynı odaya bağlanın.", odaStepDesc);

            // Step 3
            GUI.Box(OdaLayout.GetExplanationStepCircleRect(refX, refY, 2), "3", odaStepCircle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepTitleRect(refX, refY, 2), "Hazır olun, maçı başlatın", odaStepTitle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepDescRect(refX, refY, 2), "Üç kişilik takımınızla üç bota karşı oynayın.", odaStepDesc);

            // Advanced settings link
            string linkText = useLocalNetworkMode ? "Gelişmiş bağlantı: [Yerel Ağ Modu]" : "Gelişmiş bağlantı (LAN test modu)";
            if (AtlasGraphics.Button(OdaLayout.GetAdvancedLinkRect(refX, refY), linkText, odaAdvLink))
            {
                PlayCue(GameCue.Select);
                showAdvancedOptionsModal = true;
            }

            // Bottom Slogan
            AtlasGraphics.Label(OdaLayout.GetBottomSloganRect(refX, refY), "DÜNYA KLASİK", odaBottomSlogan);
        }
    }
}
