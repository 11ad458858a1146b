/*
 * Fixed rectangles and colours for three screens: the 800×650 battle modal, the 1280×756 ocean
 * modal, and a troop-advance screen built on the battle modal's grid. GetModalRect and
 * GetOceanModalRect centre a modal on the screen. Most other rects are measured from the modal's
 * top-left corner, as their margins show (28 + 744 + 28 = 800). The conquest-banner helpers work
 * in board coordinates instead, and each child rect is derived from the banner rect passed in. The
 * sidebar cards are placed from a width argument, and the colour fields at the end hold the
 * matching fills and borders.
 */
using UnityEngine;

namespace BraleMex
{
    /// <summary>Reference geometry shared by UI code, evidence and finished screenshots.</summary>
    public static class BattleLayout
    {
        /// <summary>
        /// Battle modal size in pixels. The battle and advance rects below keep a 28-pixel margin
        /// inside it.
        /// </summary>
        public const float ModalWidth = 800f;
        public const float ModalHeight = 650f;
        /// <summary>
        /// Ocean modal size. Its inner rects keep a 32-pixel margin (32 + 1216 + 32 = 1280).
        /// </summary>
        public const float OceanWidth = 1280f;
        public const float OceanHeight = 756f;

        /// <summary>
        /// Centres the battle modal. On a 1920×1080 screen, x = (1920 − 800) / 2 = 560 and y =
        /// (1080 − 650) / 2 = 215. A screen smaller than the modal gives a negative origin, because
        /// nothing is clamped.
        /// </summary>
        public static Rect GetModalRect(float screenW, float screenH)
        {
            return new Rect((screenW - ModalWidth) * 0.5f, (screenH - ModalHeight) * 0.5f, ModalWidth, ModalHeight);
        }

        public static Rect GetTitleRect()
        {
            return new Rect(28f, 20f, 744f, 42f);
        }

        /// <summary>
        /// Falls between the title, which ends at 20 + 42 = 62, and the route row, which starts at
        /// 84.
        /// </summary>
        public static float GetDividerLineY()
        {
            return 66f;
        }

        public static Rect GetRouteRect()
        {
            return new Rect(28f, 84f, 744f, 34f);
        }

        /// <summary>
        /// Attacker and defender cards form two columns, 28..382 and 410..772, with a 28-pixel gap
        /// between them. The defender card is 8 pixels wider.
        /// </summary>
        public static Rect GetAttackerCardRect()
        {
            return new Rect(28f, 132f, 354f, 164f);
        }

        public static Rect GetDefenderCardRect()
        {
            return new Rect(410f, 132f, 362f, 164f);
        }

        public static Rect GetAttackerLabelRect()
        {
            return new Rect(44f, 144f, 322f, 24f);
        }

        public static Rect GetDefenderLabelRect()
        {
            return new Rect(426f, 144f, 330f, 24f);
        }

        /// <summary>
        /// Die i starts at x = 58 + 64·i, so dice are 52 wide with 12-pixel gaps. For example, i =
        /// 2 gives 186..238, inside the 28..382 card. The index is not bounded, so a large i runs
        /// past the card.
        /// </summary>
        public static Rect GetAttackerDieRect(int i)
        {
            return new Rect(58f + i * 64f, 184f, 52f, 52f);
        }

        /// <summary>
        /// Same spacing in the defender column: i = 2 gives 568..620, inside the 410..772 card.
        /// </summary>
        public static Rect GetDefenderDieRect(int i)
        {
            return new Rect(440f + i * 64f, 184f, 52f, 52f);
        }

        public static Rect GetAttackerLossRect()
        {
            return new Rect(44f, 246f, 322f, 28f);
        }

        public static Rect GetDefenderLossRect()
        {
            return new Rect(426f, 246f, 330f, 28f);
        }

        /// <summary>
        /// Row i starts at 308 + 48·i and is 40 high. Rows 0 and 1 end at 348 and 396, clear of the
        /// troop box that starts at 414.
        /// </summary>
        public static Rect GetMatchRowRect(int i)
        {
            return new Rect(28f, 308f + i * 48f, 744f, 40f);
        }

        public static Rect GetTroopBoxRect()
        {
            return new Rect(28f, 414f, 744f, 74f);
        }

        public static Rect GetTroopBoxSourceRect()
        {
            return new Rect(44f, 424f, 350f, 28f);
        }

        public static Rect GetTroopBoxTargetRect()
        {
            return new Rect(426f, 424f, 330f, 28f);
        }

        public static Rect GetTroopBoxNoteRect()
        {
            return new Rect(44f, 456f, 712f, 24f);
        }

        public static Rect GetLeftActionRect()
        {
            return new Rect(28f, 512f, 362f, 56f);
        }

        public static Rect GetRightActionRect()
        {
            return new Rect(410f, 512f, 362f, 56f);
        }

        /// <summary>
        /// Spans both halves of the row that the left and right action rects split (28..772).
        /// </summary>
        public static Rect GetSingleActionRect()
        {
            return new Rect(28f, 512f, 744f, 56f);
        }

        public static Rect GetFooterInfoRect()
        {
            return new Rect(28f, 584f, 744f, 44f);
        }

        /// <summary>
        /// The banner is at most 760 wide, keeps 24 pixels clear on each side of the board, and
        /// sits 38 below the board's top edge. For a 700-wide board at x = 100: w = min(760, 652) =
        /// 652 and x = 100 + 24 = 124. A board narrower than 48 gives a negative width.
        /// </summary>
        public static Rect GetConquestBannerRect(Rect board)
        {
            float w = Mathf.Min(760f, board.width - 48f);
            float h = 138f;
            float x = board.x + (board.width - w) * 0.5f;
            float y = board.y + 38f;
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Tag, title and subtitle are stacked with a 36-pixel side inset. The subtitle ends at b.y
        /// + 120, inside the 138-pixel banner height.
        /// </summary>
        public static Rect GetConquestBannerTagRect(Rect b)
        {
            return new Rect(b.x + 36f, b.y + 20f, b.width - 72f, 22f);
        }

        public static Rect GetConquestBannerTitleRect(Rect b)
        {
            return new Rect(b.x + 36f, b.y + 46f, b.width - 72f, 42f);
        }

        public static Rect GetConquestBannerSubtitleRect(Rect b)
        {
            return new Rect(b.x + 36f, b.y + 92f, b.width - 72f, 28f);
        }
        

        /// <summary>
        /// Centres the ocean modal the same way as GetModalRect. On 1920×1080 the origin is (320,
        /// 162).
        /// </summary>
        public static Rect GetOceanModalRect(float screenW, float screenH)
        {
            float x = (screenW - OceanWidth) * 0.5f;
            float y = (screenH - OceanHeight) * 0.5f;
            return new Rect(x, y, OceanWidth, OceanHeight);
        }

        public static Rect GetOceanTitleRect()
        {
            return new Rect(32f, 20f, 1216f, 48f);
        }

        public static Rect GetOceanRouteRect()
        {
            return new Rect(32f, 76f, 1216f, 32f);
        }

        /// <summary>
        /// Ocean content uses two 592-wide columns at x = 32 and x = 656, with a 32-pixel gutter.
        /// Cards, dice and skill rows come first, then the full-width summary, actions and footer.
        /// The footer ends at 732, which is 24 short of the modal height.
        /// </summary>
        public static Rect GetOceanAttackerCardRect()
        {
            return new Rect(32f, 124f, 592f, 96f);
        }

        public static Rect GetOceanDefenderCardRect()
        {
            return new Rect(656f, 124f, 592f, 96f);
        }

        public static Rect GetOceanAttackerDiceRect()
        {
            return new Rect(32f, 228f, 592f, 140f);
        }

        public static Rect GetOceanDefenderDiceRect()
        {
            return new Rect(656f, 228f, 592f, 140f);
        }

        public static Rect GetOceanAttackerSkillRect()
        {
            return new Rect(32f, 384f, 592f, 64f);
        }

        public static Rect GetOceanDefenderSkillRect()
        {
            return new Rect(656f, 384f, 592f, 64f);
        }

        public static Rect GetOceanSummaryRect()
        {
            return new Rect(32f, 464f, 1216f, 148f);
        }

        public static Rect GetOceanLeftActionRect()
        {
            return new Rect(32f, 626f, 592f, 64f);
        }

        public static Rect GetOceanRightActionRect()
        {
            return new Rect(656f, 626f, 592f, 64f);
        }

        public static Rect GetOceanSingleActionRect()
        {
            return new Rect(32f, 626f, 1216f, 64f);
        }

        public static Rect GetOceanFooterRect()
        {
            return new Rect(32f, 696f, 1216f, 36f);
        }

        /// <summary>
        /// Title, route and preview box on the advance screen are identical to GetTitleRect,
        /// GetRouteRect and GetTroopBoxRect. Editing one set does not move the other.
        /// </summary>
        public static Rect GetAdvanceTitleRect()
        {
            return new Rect(28f, 20f, 744f, 42f);
        }

        public static Rect GetAdvanceRouteRect()
        {
            return new Rect(28f, 84f, 744f, 34f);
        }

        public static Rect GetAdvanceSourceCardRect()
        {
            return new Rect(28f, 132f, 354f, 100f);
        }

        public static Rect GetAdvanceTargetCardRect()
        {
            return new Rect(410f, 132f, 362f, 100f);
        }

        public static Rect GetAdvanceSourceLabelRect()
        {
            return new Rect(44f, 144f, 322f, 20f);
        }

        public static Rect GetAdvanceSourceTroopsRect()
        {
            return new Rect(44f, 168f, 322f, 48f);
        }

        public static Rect GetAdvanceTargetLabelRect()
        {
            return new Rect(426f, 144f, 330f, 20f);
        }

        public static Rect GetAdvanceTargetTroopsRect()
        {
            return new Rect(426f, 168f, 330f, 48f);
        }

        public static Rect GetAdvanceInfoRect()
        {
            return new Rect(28f, 252f, 744f, 32f);
        }

        /// <summary>
        /// Minus, amount, plus, all and reset share one 56-high row: 28..96, 104..256, 272..340,
        /// 356..544 and 560..772.
        /// </summary>
        public static Rect GetAdvanceMinusRect()
        {
            return new Rect(28f, 286f, 68f, 56f);
        }

        public static Rect GetAdvanceAmountBoxRect()
        {
            return new Rect(104f, 286f, 152f, 56f);
        }

        public static Rect GetAdvancePlusRect()
        {
            return new Rect(272f, 286f, 68f, 56f);
        }

        public static Rect GetAdvanceAllRect()
        {
            return new Rect(356f, 286f, 188f, 56f);
        }

        public static Rect GetAdvanceResetRect()
        {
            return new Rect(560f, 286f, 212f, 56f);
        }

        public static Rect GetAdvanceSliderRect()
        {
            return new Rect(28f, 366f, 744f, 40f);
        }

        public static Rect GetAdvancePreviewBoxRect()
        {
            return new Rect(28f, 414f, 744f, 74f);
        }

        public static Rect GetAdvancePreviewHeaderRect()
        {
            return new Rect(44f, 424f, 712f, 20f);
        }

        public static Rect GetAdvancePreviewSourceRect()
        {
            return new Rect(44f, 448f, 350f, 32f);
        }

        public static Rect GetAdvancePreviewTargetRect()
        {
            return new Rect(426f, 448f, 330f, 32f);
        }

        public static Rect GetAdvancePrimaryButtonRect()
        {
            return new Rect(28f, 512f, 744f, 56f);
        }

        /// <summary>
        /// Reads GameplayLayout.CurrentScale at each call. The overload takes a fixed scale
        /// instead.
        /// </summary>
        public static Rect GetAdvanceSecondaryButtonRect()
        {
            return GetAdvanceSecondaryButtonRect(GameplayLayout.CurrentScale);
        }

        /// <summary>
        /// Only the height depends on scale, through GameplayLayout.EnsureMinPhysicalTouch. If that
        /// height grows past 46, the button's bottom edge (574 + height) reaches beyond the footer
        /// note's top at 620.
        /// </summary>
        public static Rect GetAdvanceSecondaryButtonRect(float scale)
        {
            return new Rect(28f, 574f, 744f, GameplayLayout.EnsureMinPhysicalTouch(44f, scale, 44f));
        }

        public static Rect GetAdvanceFooterNoteRect()
        {
            return new Rect(28f, 620f, 744f, 24f);
        }

        /// <summary>
        /// Anchored to the right edge of width w. x = w − 376 leaves 48 pixels right of a 328-wide
        /// card, so w = 1920 gives x = 1544. The two cards stack at y = 220 and y = 316, 12 pixels
        /// apart.
        /// </summary>
        public static Rect GetAdvanceSidebarSourceCardRect(float w)
        {
            return new Rect(w - 376f, 220f, 328f, 84f);
        }

        public static Rect GetAdvanceSidebarTargetCardRect(float w)
        {
            return new Rect(w - 376f, 316f, 328f, 84f);
        }

        /// <summary>
        /// Many fields repeat the same values, such as the 21,26,33 background and the 48,58,70
        /// border. Changing one field does not change its twins.
        /// </summary>
        public static readonly Color32 ModalBg = new Color32(21, 26, 33, 255);
        public static readonly Color32 ModalBorder = new Color32(48, 58, 70, 255);
        /// <summary>
        /// A float Color with 0.78 alpha, unlike the opaque Color32 fields around it.
        /// </summary>
        public static readonly Color DimBackdrop = new Color(0.01f, 0.05f, 0.08f, 0.78f);
        public static readonly Color32 AttackerCardBg = new Color32(29, 36, 45, 255);
        public static readonly Color32 AttackerCardBorder = new Color32(48, 58, 70, 255);
        public static readonly Color32 DefenderCardBg = new Color32(29, 36, 45, 255);
        public static readonly Color32 DefenderCardBorder = new Color32(48, 58, 70, 255);
        public static readonly Color32 AttackerDieBg = new Color32(21, 26, 33, 255);
        public static readonly Color32 DefenderDieBg = new Color32(21, 26, 33, 255);
        public static readonly Color32 DieBorder = new Color32(48, 58, 70, 255);
        public static readonly Color32 MatchRowBg = new Color32(29, 36, 45, 255);
        public static readonly Color32 MatchRowBorder = new Color32(48, 58, 70, 255);
        public static readonly Color32 TroopBoxBg = new Color32(16, 21, 27, 255);
        public static readonly Color32 TroopBoxBorder = new Color32(48, 58, 70, 255);
        public static readonly Color32 BannerBg = new Color32(21, 26, 33, 255);
        public static readonly Color32 BannerBorder = new Color32(48, 58, 70, 255);
        public static readonly Color32 GoldText = new Color32(244, 239, 227, 255);
        public static readonly Color32 ActionCoral = new Color32(188, 91, 73, 255);
        public static readonly Color32 ActionCoralBorder = new Color32(229, 166, 139, 255);
        public static readonly Color32 OceanBg = new Color32(21, 26, 33, 255);
        public static readonly Color32 OceanBorder = new Color32(48, 58, 70, 255);
        public static readonly Color32 OceanWarmCardBg = new Color32(29, 36, 45, 255);
        public static readonly Color32 OceanCoolCardBg = new Color32(29, 36, 45, 255);
        public static readonly Color32 OceanBoxBg = new Color32(16, 21, 27, 255);
        public static readonly Color32 OceanBoxBorder = new Color32(48, 58, 70, 255);
        public static readonly Color32 NeedleColor = new Color32(244, 239, 227, 255);
        /// <summary>
        /// The only Color32 here that is not fully opaque (alpha 220).
        /// </summary>
        public static readonly Color32 TargetZoneColor = new Color32(46, 204, 113, 220);
        public static readonly Color32 SkillBonusGold = new Color32(255, 205, 72, 255);
    }
}
