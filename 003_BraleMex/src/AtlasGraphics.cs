/*
 * Loads atlas art and fonts from Unity Resources under an "Atlas/" prefix, caches them, and wraps
 * IMGUI label and button drawing. Die, Identity and BadgeShell turn game values into asset paths
 * for the cached Texture loader. GlyphStyle swaps in a built-in fallback font when text has
 * characters the chosen font lacks, and ButtonStyle builds on it to recolor text on primary-button
 * backgrounds. ApplyTheme pushes the loaded assets into V1Theme's static fields, which are the
 * same textures ButtonStyle compares against.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BraleMex
{
    public static class AtlasGraphics
    {
        /// <summary>
        /// Cache keyed by the path below "Atlas/". A failed load stores null, and TryGetValue still
        /// succeeds for that entry, so a missing asset is looked up once and then returns null from
        /// the cache.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Both arrays are indexed by a color index clamped to 0–5: colorToAsset gives the number
        /// used in asset names and symbols gives the shape word, so index 2 pairs asset 5 with
        /// "circle".
        /// </summary>
        private static readonly int[] colorToAsset = { 4, 1, 5, 3, 2, 6 };
        private static readonly string[] symbols = { "triangle", "square", "circle", "star", "diamond", "cross" };
        private static readonly string[] teamShapes = { "circle", "hexagon", "shield", "diamond", "square", "pentagon" };
        private static Font body, heading, number, fallback;

        /// <summary>
        /// Each font loads on first use. A failed load leaves the field null, so every later access
        /// retries Resources.Load until it succeeds.
        /// </summary>
        public static Font BodyFont => body != null ? body : body = Resources.Load<Font>("Atlas/Fonts/Barlow-Medium");
        public static Font HeadingFont => heading != null ? heading : heading = Resources.Load<Font>("Atlas/Fonts/BarlowSemiCondensed-Bold");
        public static Font NumberFont => number != null ? number : number = Resources.Load<Font>("Atlas/Fonts/BarlowCondensed-ExtraBold");
        public static bool Available => BodyFont != null;

        public static Texture2D Texture(string path)
        {
            Texture2D t;
            if (!textures.TryGetValue(path, out t)) textures[path] = t = Resources.Load<Texture2D>("Atlas/" + path);
            return t;
        }

        public static Texture2D Die(int value, bool attacker)
        {
            // Values outside 1–6 are clamped, and the flag picks the light or dark set: Die(9,
            // true) loads "Dice/dice_light_6" and Die(0, false) loads "Dice/dice_dark_1".
            return Texture("Dice/dice_" + (attacker ? "light_" : "dark_") + Mathf.Clamp(value, 1, 6));
        }

        public static Texture2D Identity(int colorIndex)
        {
            int c = Mathf.Clamp(colorIndex, 0, 5);
            // The asset number is zero-padded to two digits: color 0 becomes
            // "Identity/player_04_triangle" and color 4 becomes "Identity/player_02_diamond".
            return Texture("Identity/player_" + colorToAsset[c].ToString("00") + "_" + symbols[c]);
        }

        public static Texture2D BadgeShell(int colorIndex, int team, int count)
        {
            int c = Mathf.Clamp(colorIndex, 0, 5);
            // Unlike Identity, the number here is not padded. BadgeShell(2, 7, 150) gives asset 5,
            // shape teamShapes[7 % 6] = "hexagon" and suffix "3d", so the path is
            // "Identity/badge_shell_p5_hexagon_3d"; any count below 100 uses "1d".
            return Texture("Identity/badge_shell_p" + colorToAsset[c] + "_" +
                teamShapes[Mathf.Abs(team) % teamShapes.Length] + "_" + (count >= 100 ? "3d" : "1d"));
        }


        // Text with characters the atlas font lacks renders through the built-in IMGUI fallback font.
        public static GUIStyle GlyphStyle(GUIStyle style, string text)
        {
            // A null style falls back to the skin label. A style with no font, or empty text, is
            // returned unchanged because there is nothing to test.
            if (style == null) style = GUI.skin.label;
            if (style.font == null || string.IsNullOrEmpty(text)) return style;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (char.IsControl(ch)) continue;
                if (!style.font.HasCharacter(ch))
                {
                    if (fallback == null) fallback = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                    // A copy is made on each call, so the caller's style, possibly a shared skin
                    // style, keeps its own font.
                    var fallbackStyle = new GUIStyle(style);
                    fallbackStyle.font = fallback;
                    return fallbackStyle;
                }
            }
            return style;
        }

        /// <summary>
        /// Every Label and Button overload routes through GlyphStyle, with buttons going via
        /// ButtonStyle, so fallback-font handling applies however the call is made. Overloads
        /// without a style use the current skin's label or button.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style)
        { GUI.Label(r, text, GlyphStyle(style, text)); }

        public static void Label(Rect r, GUIContent content, GUIStyle style)
        { GUI.Label(r, content, GlyphStyle(style, content == null ? null : content.text)); }

        public static void Label(Rect r, string text) { Label(r, text, GUI.skin.label); }
        public static void Label(Rect r, GUIContent content) { Label(r, content, GUI.skin.label); }

        public static GUIStyle ButtonStyle(GUIStyle style, string text)
        {
            var styled = GlyphStyle(style, text);
            var background = styled.normal.background;
            // Matches only by texture identity against V1Theme's primary button textures, which
            // ApplyTheme sets to the same "UI/button_primary_normal" texture. A style that already
            // uses InsetDark text is left alone, so no copy is made.
            if (background != null && (background == V1Theme.BtnCoralNormal ||
                background == V1Theme.BtnGoldNormal) && styled.normal.textColor != V1Theme.InsetDark)
            {
                // The style is copied before recoloring so the shared input style stays unchanged.
                styled = new GUIStyle(styled);
                styled.normal.textColor = V1Theme.InsetDark;
                styled.hover.textColor = V1Theme.InsetDark;
                styled.active.textColor = V1Theme.InsetDark;
            }
            return styled;
        }

        public static bool Button(Rect r, string text, GUIStyle style)
        { return GUI.Button(r, text, ButtonStyle(style, text)); }

        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        { return GUI.Button(r, content, ButtonStyle(style, content == null ? null : content.text)); }

        public static bool Button(Rect r, string text) { return Button(r, text, GUI.skin.button); }
        public static bool Button(Rect r, GUIContent content) { return Button(r, content, GUI.skin.button); }

        /// <summary>
        /// Many V1Theme fields share one texture: the gold buttons reuse the primary set, all panel
        /// variants reuse "UI/surface_panel", and the menu and Oda fields reuse the button, panel
        /// and input textures. Repeated paths load only once through the Texture cache.
        /// </summary>
        public static void ApplyTheme()
        {
            // If the body font is missing nothing is assigned, so V1Theme keeps its previous
            // values.
            if (!Available) return;
            V1Theme.SansFont = BodyFont;
            V1Theme.SerifFont = HeadingFont;
            V1Theme.MenuBackground = Texture("Map/menu_atlas_art");
            V1Theme.SetupBackground = V1Theme.MenuBackground;
            V1Theme.OceanMapTex = Texture("Map/ocean_board");
            V1Theme.BtnCoralNormal = Texture("UI/button_primary_normal");
            V1Theme.BtnCoralHover = Texture("UI/button_primary_hover");
            V1Theme.BtnCoralActive = Texture("UI/button_primary_pressed");
            V1Theme.BtnGoldNormal = V1Theme.BtnCoralNormal;
            V1Theme.BtnGoldHover = V1Theme.BtnCoralHover;
            V1Theme.BtnGoldActive = V1Theme.BtnCoralActive;
            V1Theme.BtnDarkNormal = Texture("UI/button_secondary_normal");
            V1Theme.BtnDarkHover = Texture("UI/button_secondary_hover");
            V1Theme.BtnDarkActive = Texture("UI/button_secondary_pressed");
            V1Theme.PanelMainTex = Texture("UI/surface_panel");
            V1Theme.PanelTex = V1Theme.PanelMainTex;
            V1Theme.PanelRedTex = V1Theme.PanelMainTex;
            V1Theme.PanelBlueTex = V1Theme.PanelMainTex;
            V1Theme.InputBoxTex = Texture("UI/surface_input");
            // Coins use count 1, so the "1d" variant: color 0 with team 0 gives
            // "badge_shell_p4_circle_1d", and color 1 with team 1 gives
            // "badge_shell_p1_hexagon_1d".
            V1Theme.CoinRedTex = BadgeShell(0, 0, 1);
            V1Theme.CoinBlueTex = BadgeShell(1, 1, 1);
            V1Theme.CoinGoldRingTex = Texture("VFX/overlay_source");
            V1Theme.PlayerCoins = new Texture2D[6];
            for (int i = 0; i < 6; i++) V1Theme.PlayerCoins[i] = BadgeShell(i, 0, 1);
            V1Theme.IconGlobe = Texture("Icons/ic_globe");
            V1Theme.IconSwords = Texture("Icons/ic_swords");
            V1Theme.IconPlay = Texture("Icons/ic_play");
            V1Theme.IconBook = Texture("Icons/ic_help");
            V1Theme.IconGear = Texture("Icons/ic_settings");
            V1Theme.IconExit = Texture("Icons/ic_exit");
            V1Theme.IconTriangle = Identity(0);
            V1Theme.IconDiamond = Identity(4);
            V1Theme.IconCheck = Texture("Icons/ic_check");
            V1Theme.IconPause = Texture("Icons/ic_pause");
            V1Theme.IconArrowDown = Texture("Icons/ic_chevron_down");
            V1Theme.IconCards = Texture("Icons/ic_cards");
            V1Theme.IconHistory = Texture("Icons/ic_history");
            V1Theme.DiceRedFace = Die(3, true);
            V1Theme.DiceBlueFace = Die(2, false);
            V1Theme.MenuPanelTex = V1Theme.PanelMainTex;
            V1Theme.MenuBtnOynaNormal = V1Theme.BtnCoralNormal;
            V1Theme.MenuBtnOynaHover = V1Theme.BtnCoralHover;
            V1Theme.MenuBtnOynaActive = V1Theme.BtnCoralActive;
            V1Theme.MenuBtnDarkNormal = V1Theme.BtnDarkNormal;
            V1Theme.MenuBtnDarkHover = V1Theme.BtnDarkHover;
            V1Theme.MenuBtnDarkActive = V1Theme.BtnDarkActive;
            V1Theme.MenuBtnDarkDisabled = Texture("UI/button_secondary_disabled");
            V1Theme.MenuBtnSmallNormal = V1Theme.BtnDarkNormal;
            V1Theme.MenuBtnSmallHover = V1Theme.BtnDarkHover;
            V1Theme.MenuBtnSmallActive = V1Theme.BtnDarkActive;
            V1Theme.MenuOptionOnlineNormal = V1Theme.BtnDarkNormal;
            V1Theme.MenuOptionOnlineHover = V1Theme.BtnDarkHover;
            V1Theme.MenuOptionOnlineActive = V1Theme.BtnDarkActive;
            V1Theme.MenuOptionDeviceNormal = V1Theme.BtnDarkNormal;
            V1Theme.MenuOptionDeviceHover = V1Theme.BtnDarkHover;
            V1Theme.MenuOptionDeviceActive = V1Theme.BtnDarkActive;
            V1Theme.MenuNotificationTex = Texture("UI/surface_tooltip");
            V1Theme.OdaTabActiveTex = V1Theme.BtnCoralNormal;
            V1Theme.OdaTabInactiveTex = V1Theme.BtnDarkNormal;
            V1Theme.OdaInputNameTex = V1Theme.InputBoxTex;
            V1Theme.OdaInputCodeTex = V1Theme.InputBoxTex;
            V1Theme.OdaBtnCoralTex = V1Theme.BtnCoralNormal;
            V1Theme.OdaBtnCoralDisabledTex = Texture("UI/button_primary_disabled");
            V1Theme.OdaBtnDarkTex = V1Theme.BtnDarkNormal;
            V1Theme.OdaBtnGoldTex = V1Theme.BtnCoralNormal;
            V1Theme.OdaHumanPanelTex = V1Theme.PanelMainTex;
            V1Theme.OdaBotPanelTex = V1Theme.PanelMainTex;
            V1Theme.OdaSlotRowTex = Texture("UI/surface_raised");
            V1Theme.OdaRightPanelTex = V1Theme.PanelMainTex;
        }
    }
}
