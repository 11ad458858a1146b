/*
 * Maps a fixed 1600x900 reference canvas onto the screen for the match setup screen and holds its
 * palette. Callers first get the centring offset from GetReferenceOffset and pass its x and y as
 * refX and refY to each rect getter. The slot colour, name and subtitle getters work differently:
 * they take a row rect from GetSlotRowRect and offset from it. The canvas is never scaled, and the
 * class keeps no state beyond its constants.
 */
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// 一致するセットアップ画面の視覚デザインに追従した、1600x900 基準のレイアウト定数。
    /// </summary>
    public static class MatchSetupLayout
    {
        /// <summary>設計上の基準キャンバスサイズ（4K/1080p 問わず中央寄せで等倍比を維持）。</summary>
        public const float CanvasWidth = 1600f;
        public const float CanvasHeight = 900f;

        /// <summary>画面全体をキャンバスでレターボックス風に中央配置する際のオフセット。</summary>
        public static Vector2 GetReferenceOffset(float screenWidth, float screenHeight)
        {
            // Half the spare space on each axis centres the canvas. For example, 1920x1080 gives
            // (160, 90). A screen smaller than the canvas gives a negative offset, so the edges
            // fall off-screen.
            return new Vector2(
                (screenWidth - CanvasWidth) * 0.5f,
                (screenHeight - CanvasHeight) * 0.5f
            );
        }

        // ---- オーバーレイ背景 ------------------------------------------------
        public static readonly Color ColorBgOverlay = new Color(0.012f, 0.078f, 0.110f, 0.88f);

        // ---- カラー定数（見た目仕様準拠） ------------------------------------
        public static readonly Color ColorGold = new Color(0.851f, 0.718f, 0.471f, 1f); // #d9b778
        /// <summary>
        /// These are static readonly fields, not const, because C# const cannot hold a struct such
        /// as Color.
        /// </summary>
        public static readonly Color ColorCoolBlue = new Color(0.569f, 0.788f, 0.863f, 1f); // #91c9dc
        public static readonly Color ColorTextPrimary = new Color(0.961f, 0.933f, 0.859f, 1f); // #f5eedb
        public static readonly Color ColorTextSecondary = new Color(0.714f, 0.796f, 0.816f, 1f); // #b6cbd0
        public static readonly Color ColorTextMuted = new Color(0.557f, 0.655f, 0.682f, 1f); // #8ea7ae

        public static readonly Color ColorPanelBg = new Color(0.027f, 0.122f, 0.161f, 1f); // #071f29
        public static readonly Color ColorSlotActiveBg = new Color(0.051f, 0.161f, 0.196f, 1f); // #0d2932
        public static readonly Color ColorSlotBorder = new Color(0.188f, 0.294f, 0.318f, 1f); // #304b51
        public static readonly Color ColorSlotInactiveBg = new Color(0.031f, 0.118f, 0.157f, 1f); // #081e28
        public static readonly Color ColorTypeBtnBg = new Color(0.098f, 0.227f, 0.263f, 1f); // #193a43
        public static readonly Color ColorTypeBtnBorder = new Color(0.490f, 0.553f, 0.467f, 1f); // #7d8d77

        public static readonly Color ColorRulesBg = new Color(0.039f, 0.149f, 0.192f, 1f); // #0a2631
        public static readonly Color ColorRulesBorder = new Color(0.255f, 0.361f, 0.380f, 1f); // #415c61

        public static readonly Color ColorActionCoral = new Color(0.737f, 0.357f, 0.286f, 1f); // #bc5b49
        public static readonly Color ColorActionCoralBorder = new Color(0.898f, 0.651f, 0.545f, 1f); // #e5a68b

        // ---- 境界線定数 -------------------------------------------------------
        // 全体中央領域の設計: width:1600px; min-height:900px

        // ---- ブランドヘッダー ----
        public static Rect GetBrandHeaderRect(float refX, float refY)
        {
            // width: 1100, height: 28
            return new Rect(refX + 88f, refY + 65f, 1100f, 28f);
        }

        // ---- タイトル ----
        public static Rect GetTitleRect(float refX, float refY)
        {
            // font-size 36px が収まる高さ
            return new Rect(refX + 88f, refY + 106f, 1100f, 54f);
        }

        // ---- 戻る ----
        public static Rect GetBackButtonRect(float refX, float refY)
        {
            // width 180, right: 88 (1600 - 88 - 180 = 1332)
            return new Rect(refX + 1332f, refY + 77f, 180f, 48f);
        }

        // ---- 難易度・スロット頭プリセットボタン (4つ) ----
        // x: 88, 254, 420, 586; width: 150; height: 52; y: 174
        public static Rect GetPresetButtonRect(float refX, float refY, int presetIndex)
        {
            // Columns sit 166 apart: a 150 button plus a 16 gap. The array is allocated again on
            // every call.
            float[] xPositions = { 88f, 254f, 420f, 586f };
            // An index outside 0..3, such as -1 or 4, falls back to the first column and overlaps
            // preset 0.
            float startX = (presetIndex >= 0 && presetIndex < xPositions.Length)
                ? xPositions[presetIndex]
                : 88f;
            return new Rect(refX + startX, refY + 174f, 150f, 52f);
        }

        // 説明文
        public static Rect GetSummaryTextRect(float refX, float refY)
        {
            // left: 770, width: 742, y: 174, height: 52
            return new Rect(refX + 770f, refY + 174f, 742f, 52f);
        }

        // ---- チームパネル ----
        public static Rect GetTeamPanelRect(float refX, float refY, int teamId)
        {
            // Team 1: left 88, width 696; Team 2: left 808, width 704; y 254, height 420
            if (teamId == 0)
                return new Rect(refX + 88f, refY + 254f, 696f, 420f);
            else
                return new Rect(refX + 808f, refY + 254f, 704f, 420f);
        }

        // チームタイトル
        public static Rect GetTeamTitleRect(float refX, float refY, int teamId)
        {
            // Only teamId 0 takes the left column, and any other value takes the right one. In
            // both, the title is inset 24 from the panel's left edge and 12 below its top (254 to
            // 266).
            if (teamId == 0)
                return new Rect(refX + 112f, refY + 266f, 300f, 36f);
            else
                return new Rect(refX + 832f, refY + 266f, 300f, 36f);
        }

        // チーム勢力数
        public static Rect GetTeamCountRect(float refX, float refY, int teamId)
        {
            // The count starts 316 right of the title: its 300 width plus a 16 gap. For team 0 it
            // spans 428 to 758, inside the panel's right edge at 784.
            if (teamId == 0)
                return new Rect(refX + 112f + 316f, refY + 268f, 330f, 32f);
            else
                return new Rect(refX + 832f + 316f, refY + 268f, 330f, 32f);
        }

        // ---- スロット行 (3行 並列) ----
        // Row Y: 318 から 108px 刻み; Team 1 x: 112, width: 648; Team 2 x: 832, width: 656; height: 92
        public static Rect GetSlotRowRect(float refX, float refY, int teamId, int rowIndex)
        {
            // rowIndex is not clamped. Rows 0, 1 and 2 start at 318, 426 and 534, and row 2 ends
            // at 626, before the panel bottom at 674.
            float relativeY = 318f + (rowIndex * 108f);
            if (teamId == 0)
                return new Rect(refX + 112f, refY + relativeY, 648f, 92f);
            else
                return new Rect(refX + 832f, refY + relativeY, 656f, 92f);
        }

        // スロットカラー丸ボタン
        public static Rect GetSlotColorButtonRect(Rect rowRect)
        {
            // (92 - 44) / 2 = 24 centres the circle vertically in the row.
            return new Rect(rowRect.x + 16f, rowRect.y + 24f, 44f, 44f);
        }

        // スロット名テキスト
        public static Rect GetSlotNameRect(Rect rowRect)
        {
            // The width leaves 280 for the buttons on the right, giving 368 for team 0 rows and
            // 376 for team 1. The name takes 14 to 50, and the subtitle starts right below at 50.
            return new Rect(rowRect.x + 68f, rowRect.y + 14f, rowRect.width - 280f, 36f);
        }

        // スロットサブタイトルテキスト
        public static Rect GetSlotSubtitleRect(Rect rowRect)
        {
            return new Rect(rowRect.x + 68f, rowRect.y + 50f, rowRect.width - 280f, 26f);
        }

        // スロット操作ボタン (Human / Easy...)
        public static Rect GetSlotTypeButtonRect(float refX, float refY, int teamId, int rowIndex)
        {
            // This repeats the row formula from GetSlotRowRect instead of taking a row rect, so
            // changes to 318 or 108 must be made in both places. The extra 24 centres the 44
            // button, and the x keeps 24 from the row's right edge: 112 + 648 - 164 - 24 = 572.
            float relativeY = 318f + (rowIndex * 108f) + 24f;
            if (teamId == 0)
                return new Rect(refX + 572f, refY + relativeY, 164f, 44f);
            else
                return new Rect(refX + 1300f, refY + relativeY, 164f, 44f);
        }

        /// <summary>
        /// Like the type button, this also repeats the row y formula. The 36 square sits 10 left of
        /// the type button: 572 - 10 - 36 = 526.
        /// </summary>
        public static Rect GetSlotRemoveButtonRect(float refX, float refY, int teamId, int rowIndex)
        {
            float relativeY = 318f + (rowIndex * 108f) + 28f;
            if (teamId == 0)
                return new Rect(refX + 526f, refY + relativeY, 36f, 36f);
            else
                return new Rect(refX + 1254f, refY + relativeY, 36f, 36f);
        }

        // ---- ルールストリップ ----
        public static Rect GetRulesStripRect(float refX, float refY)
        {
            // Width 1424 = 1600 - 2 x 88, so the strip keeps the same side margins. It begins 24
            // below the panels' bottom at 674.
            return new Rect(refX + 88f, refY + 698f, 1424f, 48f);
        }

        /// <summary>
        /// Each rule cell is inset 6 into the strip vertically and follows the previous one after a
        /// 10 gap: 96, 326, 556, 806, 1056. The last cell ends at 1496, inside the strip's end at
        /// 1512.
        /// </summary>
        public static Rect GetRuleDifficultyRect(float refX, float refY)
        {
            return new Rect(refX + 96f, refY + 704f, 220f, 36f);
        }

        public static Rect GetRuleFirstPlayerRect(float refX, float refY)
        {
            return new Rect(refX + 326f, refY + 704f, 220f, 36f);
        }

        public static Rect GetRuleConquestLimitRect(float refX, float refY)
        {
            return new Rect(refX + 556f, refY + 704f, 240f, 36f);
        }

        public static Rect GetRuleArmyCapRect(float refX, float refY)
        {
            return new Rect(refX + 806f, refY + 704f, 240f, 36f);
        }

        public static Rect GetRuleMapInfoRect(float refX, float refY)
        {
            return new Rect(refX + 1056f, refY + 704f, 440f, 36f);
        }

        // ---- アクションエリア ----
        public static Rect GetMainActionRect(float refX, float refY)
        {
            // The description starts 32 past the button's right edge: 88 + 440 + 32 = 560.
            return new Rect(refX + 88f, refY + 774f, 440f, 64f);
        }

        public static Rect GetActionDescriptionRect(float refX, float refY)
        {
            return new Rect(refX + 560f, refY + 774f, 930f, 64f);
        }

        public static Rect GetActionDescLine1Rect(float refX, float refY)
        {
            return new Rect(refX + 560f, refY + 780f, 930f, 26f);
        }

        public static Rect GetActionDescLine2Rect(float refX, float refY)
        {
            return new Rect(refX + 560f, refY + 810f, 930f, 24f);
        }

        // ---- 下部プレビューフッター ----
        public static Rect GetPreviewFooterRect(float refX, float refY)
        {
            // The footer spans 860 to 884 and stays inside the 900-high canvas.
            return new Rect(refX + 88f, refY + 860f, 1424f, 24f);
        }
    }
}
