/*
 * Draws the online lobby screen with Unity's immediate-mode GUI. Each frame, DrawV1OnlineLobby
 * paints the backdrop and makes sure the shared oda* styles exist by calling EnsureOdaStyles,
 * which builds them once. It then shows the connection form or the waiting room, depending on
 * whether the OnlineManager singleton reports a connection. While a transient overlay is pending,
 * the main view is drawn with input disabled. At most one overlay is then drawn on top of it,
 * chosen in a fixed priority order.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using BraleMex.Online;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using Unity.Collections;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Builds every GUIStyle the lobby screens use, but only on the first call. The styles are
        /// created here, from inside the drawing path, because GUI.skin can only be read while an
        /// OnGUI pass is running. Each style starts as a copy of a skin style (label, button, box
        /// or textField) and then has its font, size, alignment, colours and 9-slice background
        /// overridden.
        /// </summary>
        private void EnsureOdaStyles()
        {
            // The flag is set only at the very end of this method. If any line below throws, the
            // flag stays false and the whole set is rebuilt on the next frame.
            if (odaStylesReady) return;
            // The sans font falls back to v1Font, and the serif font falls back to the resolved
            // sans font. A missing serif font therefore renders titles in the sans face, and if
            // both theme fonts and v1Font are null, the styles end up with a null font.
            Font odaSansC = V1Theme.SansFont ?? v1Font;
            Font odaSerifC = V1Theme.SerifFont ?? odaSansC;
            // These two RectOffset objects are shared by reference across many of the styles
            // below. Changing one at runtime would change the border of every style that uses it.
            // As a 9-slice border, 10 px (buttons and fields) or 14 px (panels) of each texture
            // edge is kept unstretched when the style is scaled.
            RectOffset odaBtnB = new RectOffset(10, 10, 10, 10);
            RectOffset odaPanelB = new RectOffset(14, 14, 14, 14);

            odaBrand = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaBrand.normal.textColor = new Color32(217, 183, 120, 255);
            odaTitle = new GUIStyle(GUI.skin.label) { font = odaSerifC, fontSize = 42, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            odaTitle.normal.textColor = new Color32(245, 238, 219, 255);
            odaSubtitle = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 18, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaSubtitle.normal.textColor = new Color32(182, 203, 208, 255);

            // Button styles use zero padding so the label is centred across the whole button rect.
            // Each themed texture falls back through ?? to a generic menu texture when the
            // ODA-specific one is null.
            odaBackBtn = new GUIStyle(GUI.skin.button) { font = odaSansC, fontSize = 15, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = odaBtnB, padding = new RectOffset(0, 0, 0, 0) };
            odaBackBtn.normal.background = V1Theme.OdaBtnDarkTex ?? V1Theme.MenuBtnDarkNormal;
            odaBackBtn.normal.textColor = new Color32(245, 238, 219, 255);

            odaFormPanel = new GUIStyle(GUI.skin.box) { border = odaPanelB, padding = new RectOffset(16, 16, 16, 16) };
            odaFormPanel.normal.background = V1Theme.MenuPanelTex;

            odaFieldLabel = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 13, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaFieldLabel.normal.textColor = new Color32(217, 183, 120, 255);

            // The text fields set both the normal and the focused states. Without the focused
            // override, a focused field would fall back to the skin's own focused background and
            // colour; here focus only brightens the text to white.
            odaInputName = new GUIStyle(GUI.skin.textField) { font = odaSansC, fontSize = 22, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, border = odaBtnB, padding = new RectOffset(16, 16, 10, 10) };
            odaInputName.normal.background = V1Theme.OdaInputNameTex ?? V1Theme.InputBoxTex;
            odaInputName.normal.textColor = new Color32(245, 238, 219, 255);
            odaInputName.focused.background = V1Theme.OdaInputNameTex ?? V1Theme.InputBoxTex;
            odaInputName.focused.textColor = Color.white;

            odaTabActive = new GUIStyle(GUI.skin.button) { font = odaSansC, fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, border = odaBtnB, padding = new RectOffset(0, 0, 0, 0) };
            odaTabActive.normal.background = V1Theme.OdaTabActiveTex;
            odaTabActive.normal.textColor = new Color32(245, 238, 219, 255);
            odaTabInactive = new GUIStyle(GUI.skin.button) { font = odaSansC, fontSize = 18, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = odaBtnB, padding = new RectOffset(0, 0, 0, 0) };
            odaTabInactive.normal.background = V1Theme.OdaTabInactiveTex;
            odaTabInactive.normal.textColor = new Color32(182, 203, 208, 255);

            odaInfoTitle = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 18, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            odaInfoTitle.normal.textColor = new Color32(245, 238, 219, 255);
            odaInfoDesc = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            odaInfoDesc.normal.textColor = new Color32(182, 203, 208, 255);

            // The copy constructor makes odaCodeLabel an independent copy of odaFieldLabel. Later
            // changes to either style do not affect the other.
            odaCodeLabel = new GUIStyle(odaFieldLabel);

            odaInputCode = new GUIStyle(GUI.skin.textField) { font = odaSansC, fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, border = odaBtnB, padding = new RectOffset(16, 16, 10, 10) };
            odaInputCode.normal.background = V1Theme.OdaInputCodeTex ?? V1Theme.InputBoxTex;
            odaInputCode.normal.textColor = new Color32(245, 238, 219, 255);
            odaInputCode.focused.background = V1Theme.OdaInputCodeTex ?? V1Theme.InputBoxTex;
            odaInputCode.focused.textColor = Color.white;

            odaPasteBtn = new GUIStyle(GUI.skin.button) { font = odaSansC, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = odaBtnB, padding = new RectOffset(0, 0, 0, 0) };
            odaPasteBtn.normal.background = V1Theme.OdaBtnDarkTex ?? V1Theme.MenuBtnDarkNormal;
            odaPasteBtn.normal.textColor = new Color32(245, 238, 219, 255);

            odaTipText = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaTipText.normal.textColor = new Color32(182, 203, 208, 255);

            // Coral and disabled action buttons share the same font, size and border and differ
            // only in texture and text colour. Swapping between them therefore changes appearance
            // without shifting the layout.
            odaBtnActionCoral = new GUIStyle(GUI.skin.button) { font = odaSerifC, fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, border = odaBtnB, padding = new RectOffset(0, 0, 0, 0) };
            odaBtnActionCoral.normal.background = V1Theme.OdaBtnCoralTex ?? V1Theme.MenuBtnOynaNormal;
            odaBtnActionCoral.normal.textColor = new Color32(255, 241, 221, 255);

            odaBtnActionDisabled = new GUIStyle(GUI.skin.button) { font = odaSerifC, fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, border = odaBtnB, padding = new RectOffset(0, 0, 0, 0) };
            odaBtnActionDisabled.normal.background = V1Theme.OdaBtnCoralDisabledTex ?? V1Theme.MenuBtnDarkDisabled;
            odaBtnActionDisabled.normal.textColor = new Color32(144, 166, 170, 255);

            odaFooterNote = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaFooterNote.normal.textColor = new Color32(182, 203, 208, 255);
            odaFormError = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            odaFormError.normal.textColor = new Color32(240, 140, 110, 255);

            odaExpPanel = new GUIStyle(GUI.skin.box) { border = odaBtnB, padding = new RectOffset(16, 16, 16, 16) };
            odaExpPanel.normal.background = V1Theme.OdaRightPanelTex ?? V1Theme.MenuPanelTex;

            odaExpTitle = new GUIStyle(GUI.skin.label) { font = odaSerifC, fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            odaExpTitle.normal.textColor = new Color32(217, 183, 120, 255);

            odaStepCircle = new GUIStyle(GUI.skin.box) { font = odaSansC, fontSize = 19, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = odaBtnB, padding = new RectOffset(0, 0, 0, 0) };
            odaStepCircle.normal.background = V1Theme.OdaStepCircleTex;
            odaStepCircle.normal.textColor = new Color32(217, 183, 120, 255);
            odaStepTitle = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 18, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaStepTitle.normal.textColor = new Color32(245, 238, 219, 255);
            odaStepDesc = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaStepDesc.normal.textColor = new Color32(182, 203, 208, 255);

            // A null normal background with zero border and padding makes this button draw as bare
            // text while staying clickable. Only the normal state is overridden, so the hover and
            // active states keep the backgrounds copied from GUI.skin.button.
            odaAdvLink = new GUIStyle(GUI.skin.button) { font = odaSansC, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0) };
            odaAdvLink.normal.background = null;
            odaAdvLink.normal.textColor = new Color32(142, 167, 174, 255);
            odaBottomSlogan = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 12, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaBottomSlogan.normal.textColor = new Color32(142, 167, 174, 255);

            // The lobby brand and title start as copies of the connection-form styles. They look
            // identical now but can be restyled separately.
            odaLobbyBrand = new GUIStyle(odaBrand);
            odaLobbyTitle = new GUIStyle(odaTitle);
            odaLeaveBtn = new GUIStyle(GUI.skin.button) { font = odaSansC, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = odaBtnB, padding = new RectOffset(0, 0, 0, 0) };
            odaLeaveBtn.normal.background = V1Theme.OdaBtnDarkTex ?? V1Theme.MenuBtnDarkNormal;
            odaLeaveBtn.normal.textColor = new Color32(245, 238, 219, 255);

            odaCodePanel = new GUIStyle(GUI.skin.box) { border = odaPanelB, padding = new RectOffset(16, 16, 16, 16) };
            odaCodePanel.normal.background = V1Theme.MenuPanelTex;
            odaCodeBig = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 38, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            odaCodeBig.normal.textColor = new Color32(245, 238, 219, 255);
            odaCodeDesc = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaCodeDesc.normal.textColor = new Color32(182, 203, 208, 255);
            odaCodeSubline = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaCodeSubline.normal.textColor = new Color32(182, 203, 208, 255);
            odaCopyBtn = new GUIStyle(GUI.skin.button) { font = odaSansC, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = odaBtnB, padding = new RectOffset(0, 0, 0, 0) };
            odaCopyBtn.normal.background = V1Theme.OdaBtnGoldTex;
            odaCopyBtn.normal.textColor = new Color32(245, 238, 219, 255);

            odaHumanPanel = new GUIStyle(GUI.skin.box) { border = odaPanelB, padding = new RectOffset(16, 16, 16, 16) };
            odaHumanPanel.normal.background = V1Theme.OdaHumanPanelTex;
            odaBotPanel = new GUIStyle(GUI.skin.box) { border = odaPanelB, padding = new RectOffset(16, 16, 16, 16) };
            odaBotPanel.normal.background = V1Theme.OdaBotPanelTex;

            odaTeamHeaderLeft = new GUIStyle(GUI.skin.label) { font = odaSerifC, fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            odaTeamHeaderLeft.normal.textColor = new Color32(217, 183, 120, 255);
            odaTeamHeaderRight = new GUIStyle(GUI.skin.label) { font = odaSerifC, fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            odaTeamHeaderRight.normal.textColor = new Color32(145, 201, 220, 255);
            odaCountText = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleRight };
            odaCountText.normal.textColor = new Color32(182, 203, 208, 255);

            // Slot rows use a smaller 8 px border and the badges below use 6 px, matching their
            // smaller textures. The four box badges differ only in background texture, so a state
            // change swaps the texture without changing size or text colour.
            odaSlotRow = new GUIStyle(GUI.skin.box) { border = new RectOffset(8, 8, 8, 8), padding = new RectOffset(0, 0, 0, 0) };
            odaSlotRow.normal.background = V1Theme.OdaSlotRowTex;
            odaSlotName = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 19, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaSlotName.normal.textColor = new Color32(245, 238, 219, 255);
            odaSlotRole = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 13, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaSlotRole.normal.textColor = new Color32(182, 203, 208, 255);

            odaBadgeReady = new GUIStyle(GUI.skin.box) { font = odaSansC, fontSize = 12, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = new RectOffset(6, 6, 6, 6), padding = new RectOffset(0, 0, 0, 0) };
            odaBadgeReady.normal.background = V1Theme.OdaBadgeReadyTex;
            odaBadgeReady.normal.textColor = new Color32(245, 238, 219, 255);
            odaBadgeNotReady = new GUIStyle(GUI.skin.box) { font = odaSansC, fontSize = 12, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = new RectOffset(6, 6, 6, 6), padding = new RectOffset(0, 0, 0, 0) };
            odaBadgeNotReady.normal.background = V1Theme.OdaBadgeNotReadyTex;
            odaBadgeNotReady.normal.textColor = new Color32(245, 238, 219, 255);
            odaBadgeEmpty = new GUIStyle(GUI.skin.box) { font = odaSansC, fontSize = 12, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = new RectOffset(6, 6, 6, 6), padding = new RectOffset(0, 0, 0, 0) };
            odaBadgeEmpty.normal.background = V1Theme.OdaBadgeEmptyTex;
            odaBadgeEmpty.normal.textColor = new Color32(245, 238, 219, 255);
            odaBadgeReconnecting = new GUIStyle(GUI.skin.box) { font = odaSansC, fontSize = 12, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, border = new RectOffset(6, 6, 6, 6), padding = new RectOffset(0, 0, 0, 0) };
            odaBadgeReconnecting.normal.background = V1Theme.OdaBadgeReconnectingTex;
            odaBadgeReconnecting.normal.textColor = new Color32(245, 238, 219, 255);
            // The bot badge derives from a label, not a box, so it draws coloured text with no
            // background texture.
            odaBadgeBot = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 13, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter };
            odaBadgeBot.normal.textColor = new Color32(145, 201, 220, 255);

            odaStatusText = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 17, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaStatusText.normal.textColor = new Color32(217, 183, 120, 255);
            odaHelperLine1 = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 15, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaHelperLine1.normal.textColor = new Color32(182, 203, 208, 255);
            odaHelperLine2 = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            odaHelperLine2.normal.textColor = new Color32(142, 167, 174, 255);

            // The modal panel uses 20 px padding, wider than the 16 px of the other panels, so
            // modal content sits further in from its frame.
            odaModalPanel = new GUIStyle(GUI.skin.box) { border = odaPanelB, padding = new RectOffset(20, 20, 20, 20) };
            odaModalPanel.normal.background = V1Theme.MenuPanelTex;
            odaModalTitle = new GUIStyle(GUI.skin.label) { font = odaSerifC, fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            odaModalTitle.normal.textColor = new Color32(217, 183, 120, 255);
            odaModalMsg = new GUIStyle(GUI.skin.label) { font = odaSansC, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            odaModalMsg.normal.textColor = new Color32(245, 238, 219, 255);

            // Set last, so that the early return above only skips work once every style has been
            // assigned.
            odaStylesReady = true;
        }

        /// <summary>
        /// ODA 2.0 online lobby: connection form (or waiting room once connected).
        /// </summary>
        public void DrawV1OnlineLobby(float w, float h)
        {
            // Centres a fixed 1600x900 design canvas inside the window. For example, at w=1920 and
            // h=1080 this gives offX=(1920-1600)*0.5=160 and offY=90. On a window smaller than the
            // canvas, the offsets go negative and the canvas edges fall outside the screen.
            float offX = (w - 1600f) * 0.5f, offY = (h - 900f) * 0.5f;

            // With a background texture, ScaleAndCrop fills the whole window and crops the
            // overflow. Without one, a solid theme colour is used instead.
            if (V1Theme.MenuBackground != null)
                GUI.DrawTexture(new Rect(0, 0, w, h), V1Theme.MenuBackground, ScaleMode.ScaleAndCrop, false);
            else
                Fill(new Rect(0, 0, w, h), V1Theme.DeepBg);
            // A dark tint with alpha 214/255 (about 84% opacity) covers the backdrop so that
            // panels and text stay readable over any background image.
            Fill(new Rect(0, 0, w, h), new Color32(3, 20, 28, 214));

            // Styles must exist before either view or any overlay is drawn, because all of them
            // read the oda* fields.
            EnsureOdaStyles();

            // A missing manager instance counts as not connected, so the connection form is shown.
            OnlineManager mgr = OnlineManager.Instance;
            bool isConnected = (mgr != null && mgr.IsConnected);

            // Any pending overlay blocks the main view. Because the check is modal != "", a null
            // modal also counts as open. A non-empty modal string disables the view here, but none
            // of the overlays this method chooses below is drawn for it.
            bool isTransientModalOpen = isOnlineConnecting || showLeaveConfirmModal || showAdvancedOptionsModal
                                     || !string.IsNullOrEmpty(onlineErrorMessage) || modal != "";
            // The previous GUI.enabled is ANDed in rather than overwritten, so a screen that was
            // already disabled from outside stays disabled.
            bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && !isTransientModalOpen;

            // Exactly one of the two main views is drawn, and it receives the same canvas offsets.
            if (!isConnected)
                DrawConnectionFormView(offX, offY);
            else
                DrawWaitingRoomView(offX, offY);

            // GUI.enabled is restored before any overlay is drawn so that the overlay's own
            // buttons accept input while the view beneath stays inert.
            GUI.enabled = oldEnabled;

            // Only the first matching overlay is drawn, in this order: connecting, leave
            // confirmation, advanced options, error. For example, if a connection attempt is still
            // running and onlineErrorMessage is already set, only the connecting overlay appears.
            // The error modal shows once isOnlineConnecting turns false.
            if (isOnlineConnecting)
                DrawConnectingOverlay(w, h, offX, offY);
            else if (showLeaveConfirmModal)
                DrawLeaveConfirmationModal(w, h, offX, offY);
            else if (showAdvancedOptionsModal)
                DrawAdvancedOptionsModal(w, h, offX, offY);
            else if (!string.IsNullOrEmpty(onlineErrorMessage))
                DrawErrorModal(w, h, offX, offY);
        }
    }
}
