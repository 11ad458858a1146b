/*
 * Gives fixed pixel rectangles for the online setup form, its modals and the lobby, laid out in a
 * 1600x900 design space. Every getter adds the caller's origin (refX, refY) to constant offsets
 * and never scales sizes. Callers get that origin once from GetReferenceOffset and pass it to each
 * getter. Row and step getters take an index and move down by a fixed pitch.
 */
using UnityEngine;

namespace BraleMex.Online
{
    /* Exact OnlineScene office coordinates that local verification and GameView both use. */
    public static class OdaLayout
    {
        /* Top Bar */
        public static Rect GetBrandHeaderRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 74, 650, 28);
        /// <summary>
        /// The title top (116) is 14 below the brand header's bottom edge (74+28=102).
        /// </summary>
        public static Rect GetTitleRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 116, 1000, 60);
        /// <summary>
        /// The subtitle starts at 176, exactly the title's bottom (116+60), so the two touch.
        /// </summary>
        public static Rect GetSubtitleRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 176, 1000, 30);
        /// <summary>
        /// The right edge is 1382+130=1512, leaving an 88 margin to 1600 that matches the left
        /// margin.
        /// </summary>
        public static Rect GetBackButtonRect(float refX = 0, float refY = 0) => new Rect(refX + 1382, refY + 77, 130, 48);

        /* Mode and Name */
        public static Rect GetFormPanelRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 232, 640, 532);
        /// <summary>
        /// Inset 24 inside the form panel (88+24=112); the width is 640-2*24=592.
        /// </summary>
        public static Rect GetPlayerNameLabelRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 254, 592, 26);
        public static Rect GetPlayerNameInputRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 290, 592, 60);

        /* Single Mode Tabs */
        public static Rect GetTabCreateRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 386, 288, 56);
        /// <summary>
        /// 112+288+16=416, so two 288-wide tabs with a 16 gap fill exactly 592.
        /// </summary>
        public static Rect GetTabJoinRect(float refX = 0, float refY = 0) => new Rect(refX + 416, refY + 386, 288, 56);

        /* Additional Fields and Info Boxes */
        public static Rect GetCreateTabInfoBoxRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 482, 592, 84);
        /// <summary>
        /// The create info box and the join input both start at y 482, so their rects overlap.
        /// </summary>
        public static Rect GetJoinCodeLabelRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 450, 592, 28);
        /// <summary>
        /// The 456 input, a 16 gap and the 120 paste button add up to 592: 112+456+16=584.
        /// </summary>
        public static Rect GetJoinCodeInputRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 482, 456, 64);
        public static Rect GetJoinPasteButtonRect(float refX = 0, float refY = 0) => new Rect(refX + 584, refY + 482, 120, 64);
        public static Rect GetJoinTipRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 555, 592, 32);

        /* Commit / Main Action */
        public static Rect GetFormMainActionRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 598, 592, 66);
        /// <summary>
        /// This sits 22 below the main action's bottom (598+66=664); the error rect below ends at
        /// 756, inside the panel's bottom at 764.
        /// </summary>
        public static Rect GetFormFooterNoteRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 686, 592, 24);
        public static Rect GetFormErrorRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 716, 592, 40);

        /* Right Explainer Panel */
        public static Rect GetExplanationPanelRect(float refX = 0, float refY = 0) => new Rect(refX + 848, refY + 290, 664, 360);
        /// <summary>
        /// Inset 32 inside the explanation panel (848+32=880), with a width of 664-64=600.
        /// </summary>
        public static Rect GetExplanationTitleRect(float refX = 0, float refY = 0) => new Rect(refX + 880, refY + 312, 600, 40);
        /// <summary>
        /// The step pitch is 86: step 0 at 366, step 1 at 452, step 2 at 538. Index 3 gives
        /// 624..664, which passes the panel bottom at 650.
        /// </summary>
        public static Rect GetExplanationStepCircleRect(float refX = 0, float refY = 0, int stepIndex = 0) => new Rect(refX + 880, refY + (366 + stepIndex * 86), 40, 40);
        /// <summary>
        /// x 938 leaves an 18 gap after the 40-wide circle at 880.
        /// </summary>
        public static Rect GetExplanationStepTitleRect(float refX = 0, float refY = 0, int stepIndex = 0) => new Rect(refX + 938, refY + (366 + stepIndex * 86), 550, 24);
        /// <summary>
        /// The description starts 28 below its step title: the title's 24 height plus 4.
        /// </summary>
        public static Rect GetExplanationStepDescRect(float refX = 0, float refY = 0, int stepIndex = 0) => new Rect(refX + 938, refY + (394 + stepIndex * 86), 550, 20);

        /* Link and Footer */
        public static Rect GetAdvancedLinkRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 787, 640, 40);
        public static Rect GetBottomSloganRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 840, 600, 22);

        /* --- Modal Offsets (OnlineScene.otomasyon.cjs) --- */
        public static Rect GetConnectingModalRect(float refX = 0, float refY = 0) => new Rect(refX + 500, refY + 290, 600, 320);
        /// <summary>
        /// Centred on x 800 (710+90 and 500+300). It sits 40 above the modal bottom at 610.
        /// </summary>
        public static Rect GetConnectingCancelButtonRect(float refX = 0, float refY = 0) => new Rect(refX + 710, refY + 520, 180, 50);

        /// <summary>
        /// Like the other modals, it is centred on the design centre (800, 450): 520+280 and
        /// 320+130.
        /// </summary>
        public static Rect GetLeaveConfirmModalRect(float refX = 0, float refY = 0) => new Rect(refX + 520, refY + 320, 560, 260);
        /// <summary>
        /// The two buttons span 590..1010 with a 40 gap between them, so the pair is centred on
        /// 800.
        /// </summary>
        public static Rect GetLeaveConfirmAyrilButtonRect(float refX = 0, float refY = 0) => new Rect(refX + 590, refY + 490, 190, 50);
        public static Rect GetLeaveConfirmVazgecButtonRect(float refX = 0, float refY = 0) => new Rect(refX + 820, refY + 490, 190, 50);

        public static Rect GetAdvancedModalRect(float refX = 0, float refY = 0) => new Rect(refX + 500, refY + 270, 600, 360);

        public static Rect GetLobbyBrandHeaderRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 74, 800, 28);
        public static Rect GetLobbyTitleRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 116, 1100, 60);
        /// <summary>
        /// The right edge is 1332+180=1512, lining up with the form's back button.
        /// </summary>
        public static Rect GetLobbyLeaveButtonRect(float refX = 0, float refY = 0) => new Rect(refX + 1332, refY + 77, 180, 48);

        public static Rect GetLobbyCodePanelRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 205, 1424, 110);
        public static Rect GetLobbyCodeLabelRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 220, 260, 26);
        /// <summary>
        /// Placed 3 below the label's bottom (220+26=246).
        /// </summary>
        public static Rect GetLobbyCodeTextRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 249, 270, 52);
        /// <summary>
        /// Starts 16 after the code text's right edge (112+270=382).
        /// </summary>
        public static Rect GetLobbyCodeDescRect(float refX = 0, float refY = 0) => new Rect(refX + 398, refY + 229, 870, 30);
        public static Rect GetLobbyCodeSublineRect(float refX = 0, float refY = 0) => new Rect(refX + 398, refY + 262, 870, 26);
        /// <summary>
        /// The right edge is 1488, 24 inside the panel's right edge at 1512.
        /// </summary>
        public static Rect GetLobbyCopyButtonRect(float refX = 0, float refY = 0) => new Rect(refX + 1312, refY + 233, 176, 56);

        /// <summary>
        /// The human panel spans 88..784 and the bot panel 808..1512, leaving a 24 gutter.
        /// </summary>
        public static Rect GetLobbyHumanPanelRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 339, 696, 330);
        public static Rect GetLobbyHumanHeaderRect(float refX = 0, float refY = 0) => new Rect(refX + 112, refY + 352, 480, 32);
        /// <summary>
        /// The right edge, 760, lines up with the human rows' right edge (112+648).
        /// </summary>
        public static Rect GetLobbyHumanCountRect(float refX = 0, float refY = 0) => new Rect(refX + 650, refY + 352, 110, 32);
        /// <summary>
        /// Rows are 70 high on an 82 pitch, giving 12 gaps. Index 2 ends at 629, while index 3
        /// would end at 711, past the panel's bottom at 669.
        /// </summary>
        public static Rect GetLobbyHumanRowRect(float refX = 0, float refY = 0, int index = 0) => new Rect(refX + 112, refY + 395 + index * 82, 648, 70);

        public static Rect GetLobbyBotPanelRect(float refX = 0, float refY = 0) => new Rect(refX + 808, refY + 339, 704, 330);
        public static Rect GetLobbyBotHeaderRect(float refX = 0, float refY = 0) => new Rect(refX + 832, refY + 352, 600, 32);
        public static Rect GetLobbyBotRowRect(float refX = 0, float refY = 0, int index = 0) => new Rect(refX + 832, refY + 395 + index * 82, 656, 70);

        /// <summary>
        /// Starts 17 below both lobby panels' bottom (339+330=669).
        /// </summary>
        public static Rect GetLobbyStatusTextRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 686, 1424, 38);
        public static Rect GetLobbyMainActionRect(float refX = 0, float refY = 0) => new Rect(refX + 88, refY + 736, 440, 64);
        /// <summary>
        /// Starts 32 after the main action's right edge (88+440=528); the second line follows 30
        /// lower.
        /// </summary>
        public static Rect GetLobbyHelperLine1Rect(float refX = 0, float refY = 0) => new Rect(refX + 560, refY + 742, 930, 26);
        public static Rect GetLobbyHelperLine2Rect(float refX = 0, float refY = 0) => new Rect(refX + 560, refY + 772, 930, 26);

        // Direct offset from the center of the 1600x900 design.
        public static Vector2 GetReferenceOffset(float screenWidth, float screenHeight)
        {
            // For 1920x1080 this gives (160, 90), which centres the design block. For 1280x720 it
            // gives (-160, -90), so an element at x 88 lands at -72.
            return new Vector2((screenWidth - 1600f) * 0.5f,
                (screenHeight - 900f) * 0.5f);
        }
    }
}
