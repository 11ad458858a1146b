/*
 * Supplies the positions and sizes of the gameplay HUD elements in virtual units, along with color
 * constants and short text formatters. Callers pass the current virtual width w and height h. Most
 * rectangles are fixed offsets from the left or top edge, or from w or h, so the top bar, the left
 * column and a 376-wide right sidebar keep their size while the board and toolbar stretch. A scale
 * factor maps virtual units to physical pixels. It is either passed in or taken from CurrentScale,
 * and touch targets and fonts are enlarged when that scale would make them too small on screen.
 * Region inspection is resolved from touch, hover and modal state.
 */
using System.Globalization;
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// UI color tokens and layout primitives on a fixed reference coordinate grid.
    /// </summary>
    public static class GameplayLayout
    {
        public const float RefWidth = 1600f;
        public const float RefHeight = 900f;

        /// <summary>
        /// Fallback scale for any method that receives a scale at or below 0.001; if this is also
        /// at or below 0.001, 1 is used instead.
        /// </summary>
        public static float CurrentScale { get; set; } = 1f;

        /// <summary>
        /// Divides by the scale: 44 physical pixels at scale 2 is 22 virtual units, and with scale
        /// 0 and CurrentScale 1 the result stays 44.
        /// </summary>
        public static float PhysicalToVirtual(float physicalPx, float scale)
        {
            float s = scale > 0.001f ? scale : (CurrentScale > 0.001f ? CurrentScale : 1f);
            return physicalPx / s;
        }

        /// <summary>
        /// Inverse of PhysicalToVirtual with the same fallback chain: 22 virtual units at scale 2
        /// become 44 physical pixels.
        /// </summary>
        public static float VirtualToPhysical(float virtualPx, float scale)
        {
            float s = scale > 0.001f ? scale : (CurrentScale > 0.001f ? CurrentScale : 1f);
            return virtualPx * s;
        }

        /// <summary>
        /// Grows a virtual size until it covers minPhysicalPx on screen and never shrinks it. At
        /// scale 0.5 the 44-pixel minimum is 88 virtual units, so an input of 44 returns 88; at
        /// scale 2 the minimum is 22 and 44 comes back unchanged.
        /// </summary>
        public static float EnsureMinPhysicalTouch(float virtualSize, float scale, float minPhysicalPx = 44f)
        {
            float minVirtual = PhysicalToVirtual(minPhysicalPx, scale);
            return Mathf.Max(virtualSize, minVirtual);
        }

        public static int EnsureMinPhysicalFontSize(int baseFontSize, float scale, float minPhysicalPx = 13f)
        {
            float s = scale > 0.001f ? scale : (CurrentScale > 0.001f ? CurrentScale : 1f);
            // Rounds up so the rendered size reaches the minimum: at scale 0.6, 13 / 0.6 = 21.67
            // becomes 22, so a base size of 14 returns 22.
            int minVirtual = Mathf.CeilToInt(minPhysicalPx / s);
            return Mathf.Max(baseFontSize, minVirtual);
        }

        public static readonly Color32 DeepBg = new Color32(0x0E, 0x11, 0x16, 0xFF);
        public static readonly Color32 OceanBg = new Color32(0x0C, 0x18, 0x22, 0xFF);
        public static readonly Color32 PanelDark = new Color32(0x15, 0x1A, 0x21, 0xFF);
        public static readonly Color32 PanelLight = new Color32(0x1D, 0x24, 0x2D, 0xFF);
        public static readonly Color32 BoardBorder = new Color32(0x27, 0x30, 0x3B, 0xFF);

        public static readonly Color32 TextPrimary = new Color32(0xF4, 0xEF, 0xE3, 0xFF);
        public static readonly Color32 TextSecondary = new Color32(0xB4, 0xBD, 0xC8, 0xFF);
        public static readonly Color32 TextMuted = new Color32(0x87, 0x93, 0xA1, 0xFF);

        public static readonly Color32 MetalGold = new Color32(0xF4, 0xEF, 0xE3, 0xFF);
        public static readonly Color32 ActionCoral = new Color32(0xF4, 0xEF, 0xE3, 0xFF);
        public static readonly Color32 ActionDisabled = new Color32(0x27, 0x30, 0x3B, 0xFF);
        public static readonly Color32 TextDisabled = new Color32(0x87, 0x93, 0xA1, 0xFF);

        public static readonly Color32 TargetCoral = new Color32(0xF4, 0xEF, 0xE3, 0xFF);
        public static readonly Color32 FortifyTeal = new Color32(0xB4, 0xBD, 0xC8, 0xFF);

        /// <summary>
        /// Abbreviates only from 10,000 up, so four-digit counts stay exact: 9,999 prints as 9999,
        /// and zero or negative counts print as plain numbers.
        /// </summary>
        public static string FormatTroopCount(int count)
        {
            if (count >= 1_000_000)
            {
                // Invariant culture keeps a period as the decimal mark whatever the device locale;
                // 2,400,000 gives 2.4M.
                return (count / 1_000_000f).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            }

            if (count >= 10_000)
            {
                // Shows at most one decimal and drops a trailing zero: 12,345 gives 12.3K and
                // 20,000 gives 20K.
                return (count / 1_000f).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            }

            return count.ToString();
        }

        /// <summary>
        /// Returns the first of three wordings, longest first, whose measured width fits
        /// availWidth. Only the two longer forms are measured, so a null style goes straight to the
        /// compact form, which is returned unmeasured and may still be wider than availWidth.
        /// </summary>
        public static string FormatPlayerChipLine2(int owned, int troops, float availWidth, GUIStyle style)
        {
            string full = owned.ToString() + " bölge · " + troops.ToString() + " asker";
            if (style != null && style.CalcSize(new GUIContent(full)).x <= availWidth)
            {
                return full;
            }

            string medium = owned.ToString() + " blg · " + troops.ToString() + " ask";
            if (style != null && style.CalcSize(new GUIContent(medium)).x <= availWidth)
            {
                return medium;
            }

            // The compact form abbreviates troops through FormatTroopCount, so 5 regions and
            // 12,345 troops give 5B · 12.3KA.
            return owned.ToString() + "B · " + FormatTroopCount(troops) + "A";
        }

        // ----- top bar -----

        public static Rect GetTopBarRect(float w) => new Rect(0, 0, w, 104f);

        /// <summary>
        /// Brand (y 16–52) and player status (y 54–84) stack in a left column at x 24, inside the
        /// 104-tall top bar.
        /// </summary>
        public static Rect GetBrandRect() => new Rect(24, 16, 176, 36);

        public static Rect GetPlayerStatusRect() => new Rect(24, 54, 188, 30);

        /// <summary>
        /// The human team card spans x 220 to 670; its title and total share the row at y 20 and
        /// the chips use the row below.
        /// </summary>
        public static Rect GetHumanTeamCardRect() => new Rect(220, 16, 450, 72);

        public static Rect GetHumanTeamTitleRect() => new Rect(236, 20, 300, 20);

        public static Rect GetHumanTeamTotalRect() => new Rect(590, 20, 64, 20);

        public static Rect GetHumanPlayerChipRect(int index)
        {
            return GetHumanPlayerChipRect(index, CurrentScale);
        }

        /// <summary>
        /// Chips step 140 to the right and are 130 wide, leaving 10-unit gaps; indices 0 to 2 fit
        /// inside the card's 220–670 span, with index 2 ending at 646. Height is 44 virtual units,
        /// raised by EnsureMinPhysicalTouch when the scale is below 1.
        /// </summary>
        public static Rect GetHumanPlayerChipRect(int index, float scale)
        {
            float minSize = EnsureMinPhysicalTouch(44f, scale, 44f);
            return new Rect(236 + index * 140, 42, 130, minSize);
        }

        public static Rect GetTurnHeaderRect() => new Rect(694, 14, 390, 32);

        /// <summary>
        /// Indicators step 130 and are 120 wide under the turn header; indices 0 to 2 end at 1074,
        /// within the header's 694–1084 span.
        /// </summary>
        public static Rect GetPhaseIndicatorRect(int phaseIndex)
        {
            return new Rect(694 + phaseIndex * 130, 52, 120, 36);
        }

        /// <summary>
        /// Anchored to the right edge: the bot card spans w−492 to w−132, ending 24 units before
        /// the menu button at w−108.
        /// </summary>
        public static Rect GetBotTeamCardRect(float w) => new Rect(w - 492, 16, 360, 72);

        public static Rect GetBotTeamTitleRect(float w) => new Rect(w - 476, 20, 240, 20);

        public static Rect GetBotTeamTotalRect(float w) => new Rect(w - 212, 20, 64, 20);

        public static Rect GetBotPlayerChipRect(float w, int index)
        {
            return GetBotPlayerChipRect(w, index, CurrentScale);
        }

        /// <summary>
        /// Sized like the human chips but narrower, with a 112 step and 108 width, starting at
        /// w−476 inside the bot card.
        /// </summary>
        public static Rect GetBotPlayerChipRect(float w, int index, float scale)
        {
            float minSize = EnsureMinPhysicalTouch(44f, scale, 44f);
            return new Rect(w - 476 + index * 112, 42, 108, minSize);
        }

        // The menu's right edge matches the sidebar panel's right edge.
        public static Rect GetMenuButtonRect(float w) => new Rect(w - 108, 24, 84, 56);

        // ----- map toolbar -----

        public static Rect GetToolbarRect(float w) => new Rect(24, 120, w - 448, 48);

        /// <summary>
        /// The zoom-out, fit and zoom-in buttons occupy x 24–72, 84–238 and 250–298 with 12-unit
        /// gaps; the toolbar reaches w−424, 24 units short of the sidebar at w−400.
        /// </summary>
        public static Rect GetZoomOutButtonRect() => new Rect(24, 120, 48, 48);

        public static Rect GetFitToMapButtonRect() => new Rect(84, 120, 154, 48);

        public static Rect GetZoomInButtonRect() => new Rect(250, 120, 48, 48);

        /// <summary>
        /// Status fills the rest of the toolbar, from 322 to 322 + (w − 746) = w − 424, which is
        /// the toolbar's right edge.
        /// </summary>
        public static Rect GetToolbarStatusRect(float w) => new Rect(322, 120, w - 746, 48);

        // ----- bottom strip -----

        public static Rect GetBoardRect(float w, float h) => new Rect(24, 184, w - 448, h - 308);

        /// <summary>
        /// The board ends at h−124, so this strip, running from h−100 to h−24, leaves a 24-unit gap
        /// below it and shares its width.
        /// </summary>
        public static Rect GetBottomStripRect(float w, float h) => new Rect(24, h - 100, w - 448, 76);

        public static Rect GetCardsButtonRect(float h) => new Rect(40, h - 84, 152, 44);

        public static Rect GetHistoryButtonRect(float h) => new Rect(204, h - 84, 136, 44);

        public static Rect GetLastMoveHeaderRect(float h) => new Rect(362, h - 80, 500, 20);

        public static Rect GetLastMoveTextRect(float w, float h)
        {
            // Width is w − 1000, so the text ends 20 units before the income button at w − 618; at
            // w = 1600 it is 600 wide, and below w = 1200 the 200 minimum applies.
            return new Rect(362, h - 52, Mathf.Max(200, w - 362 - 638), 28);
        }

        /// <summary>
        /// The income button ends at w−444, 20 units inside the strip's right edge.
        /// </summary>
        public static Rect GetIncomeButtonRect(float w, float h) => new Rect(w - 618, h - 84, 174, 44);

        // ----- sidebar -----

        public static Rect GetSidebarRect(float w, float h) => new Rect(w - 400, 120, 376, h - 144);

        /// <summary>
        /// Inner sidebar column from w−376 to w−48, leaving 24 units of padding inside a sidebar
        /// that runs from w−400 to w−24 and from y 120 to h−24.
        /// </summary>
        public static Rect GetSidebarTitleRect(float w) => new Rect(w - 376, 136, 328, 42);

        public static Rect GetSidebarStepRect(float w) => new Rect(w - 376, 180, 328, 28);

        public static Rect GetSidebarContentAreaRect(float w, float h)
        {
            // Content fills from y 220 down to h−320, 16 units above the primary action.
            return new Rect(w - 376, 220, 328, h - 540);
        }

        public static Rect GetSidebarPrimaryActionRect(float w, float h)
        {
            // The lower stack is measured up from h: primary action h−304 to h−248, secondary row
            // h−236 to h−188, reason h−176 to h−122, and advance h−100 to h−44.
            return new Rect(w - 376, h - 304, 328, 56);
        }

        public static Rect GetSidebarSecondaryAreaRect(float w, float h)
        {
            return new Rect(w - 376, h - 236, 328, 48);
        }

        public static Rect GetSidebarSecondarySingleRect(float w, float h)
        {
            return new Rect(w - 376, h - 236, 328, 48);
        }

        public static Rect GetSidebarSecondaryLeftRect(float w, float h)
        {
            // The left and right halves are 154 wide with a 20-unit gap: w−376 to w−222 and w−202
            // to w−48.
            return new Rect(w - 376, h - 236, 154, 48);
        }

        public static Rect GetSidebarSecondaryRightRect(float w, float h)
        {
            return new Rect(w - 202, h - 236, 154, 48);
        }

        public static Rect GetSidebarReasonRect(float w, float h)
        {
            return new Rect(w - 376, h - 176, 328, 54);
        }

        public static Rect GetSidebarAdvancePhaseRect(float w, float h)
        {
            return new Rect(w - 376, h - 100, 328, 56);
        }

        // ----- sidebar cards -----

        public static Rect GetSidebarSourceCardRect(float w)
        {
            // The source card (y 220–304) and target card (y 316–400) sit 12 units apart at the
            // top of the content area.
            return new Rect(w - 376, 220, 328, 84);
        }

        public static Rect GetSidebarTargetCardRect(float w)
        {
            return new Rect(w - 376, 316, 328, 84);
        }

        // ----- amount-draft controls -----

        public static Rect GetDraftAmountLabelRect(float w)
        {
            return new Rect(w - 376, 322, 328, 24);
        }

        public static Rect GetDraftAmountMinusRect(float w)
        {
            // The stepper row runs minus, value, plus, all from left to right with 8-unit gaps,
            // ending at w−48, the column's right edge.
            return new Rect(w - 376, 360, 54, 56);
        }

        public static Rect GetDraftAmountValueRect(float w)
        {
            return new Rect(w - 314, 360, 96, 56);
        }

        public static Rect GetDraftAmountPlusRect(float w)
        {
            return new Rect(w - 210, 360, 54, 56);
        }

        public static Rect GetDraftAmountAllRect(float w)
        {
            return new Rect(w - 148, 360, 100, 56);
        }

        // ----- draft preview card -----
        public static Rect GetDraftPreviewHeaderRect(float w)
        {
            // Preview rows occupy y 436–458, 462–488 and 492–516, below the stepper row that ends
            // at 416.
            return new Rect(w - 376, 436, 328, 22);
        }

        public static Rect GetDraftPreviewTroopsRect(float w)
        {
            return new Rect(w - 376, 462, 328, 26);
        }

        public static Rect GetDraftPreviewReserveRect(float w)
        {
            return new Rect(w - 376, 492, 328, 24);
        }

        public static Rect GetAttackDiceBoxRect(float w)
        {
            // The dice box (y 416–464) and the forecast (y 480–580) use the same vertical band as
            // the draft preview.
            return new Rect(w - 376, 416, 328, 48);
        }

        public static Rect GetAttackForecastBoxRect(float w)
        {
            return new Rect(w - 376, 480, 328, 100);
        }

        // ----- fortify amount controls -----

        public static Rect GetFortifyAmountMinusRect(float w)
        {
            // Same horizontal layout as the draft stepper, placed at y 416.
            return new Rect(w - 376, 416, 54, 56);
        }

        public static Rect GetFortifyAmountValueRect(float w)
        {
            return new Rect(w - 314, 416, 96, 56);
        }

        public static Rect GetFortifyAmountPlusRect(float w)
        {
            return new Rect(w - 210, 416, 54, 56);
        }

        public static Rect GetFortifyAmountAllRect(float w)
        {
            return new Rect(w - 148, 416, 100, 56);
        }

        // ----- board inspection card -----

        public static Rect GetInspectionCardRect(float boardWidth, float boardHeight)
        {
            // Coordinates are relative to the board, not the screen: the card's right edge sits 12
            // units and its bottom 14 units in from the board's edges.
            return new Rect(boardWidth - 340, boardHeight - 78, 328, 64);
        }

        public static Rect GetInspectionCardCloseRect(float boardWidth, float boardHeight)
        {
            // The close button sits inside the card's top-right corner, 8 units from its right
            // edge and 6 from its top.
            return new Rect(boardWidth - 44, boardHeight - 72, 24, 24);
        }

        /// <summary>
        /// Computes which region should be inspected. An open modal suppresses inspection;
        /// otherwise a touch-selected region wins, then the mouse-hovered region.
        /// </summary>
        public static int GetEffectiveInspection(int touchInspectedId, int mouseHoverId, bool modalOpen, int maxRegionCount = 42)
        {
            if (modalOpen)
            {
                return -1;
            }

            // Ids outside 1..maxRegionCount count as no selection. Touch 0 with hover 7 returns 7,
            // and touch 50 with the default 42 falls through to the hover id.
            if (touchInspectedId >= 1 && touchInspectedId <= maxRegionCount)
            {
                return touchInspectedId;
            }

            if (mouseHoverId >= 1 && mouseHoverId <= maxRegionCount)
            {
                return mouseHoverId;
            }

            return -1;
        }
    }
}
