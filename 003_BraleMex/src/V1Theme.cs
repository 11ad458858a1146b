/*
 * Builds the UI's visual theme at runtime: two fonts, two background images loaded from disk, many
 * textures painted pixel by pixel, and a set of fixed palette colours. EnsureInitialized is the
 * entry point. It must run before any texture or font field is read, and it fills the static
 * fields in one pass before calling AtlasGraphics.ApplyTheme. Each private generator allocates an
 * RGBA32 texture without mipmaps, computes every pixel from a distance or shape test, writes the
 * array with SetPixels and uploads it with Apply. CreateRoundedRect and CreateDiceIcon share
 * RoundedBoxSDF, CreateCheckIcon uses DistanceToSegment, and CreateDiceIcon takes its pip layout
 * from GetPipPositions.
 */
using UnityEngine;

namespace BraleMex
{
    /// <summary>
    /// BraleMex V1 Theme: deep kom sea base, polished metallic brass WWII pieces,
    /// sharp rounded toy-piece coins, and sleek bold film-title typography.
    /// </summary>
    public static class V1Theme
    {
        // --- Procedural Texture Assets ---
        public static Texture2D PanelMainTex;
        /// <summary>
        /// Texture fields hold null until EnsureInitialized assigns them. The panel textures it
        /// builds use a fill alpha of 250, so their fill is very slightly translucent while their
        /// borders stay opaque.
        /// </summary>
        public static Texture2D PanelTex;
        public static Texture2D PanelRedTex;
        public static Texture2D PanelBlueTex;
        
        /// <summary>
        /// Each button colour comes as Normal, Hover and Active textures. EnsureInitialized makes
        /// all of them 64x64 with a 12 px corner radius, varying only colours and border width, so
        /// a state change swaps the texture without changing the shape.
        /// </summary>
        public static Texture2D BtnCoralNormal;
        public static Texture2D BtnCoralHover;
        public static Texture2D BtnCoralActive;
        
        public static Texture2D BtnDarkNormal;
        public static Texture2D BtnDarkHover;
        public static Texture2D BtnDarkActive;
        
        public static Texture2D BtnGoldNormal;
        public static Texture2D BtnGoldHover;
        public static Texture2D BtnGoldActive;
        
        /// <summary>
        /// Same 64x64 rounded rectangle as the buttons but with an 8 px corner radius and a border
        /// that is BrassDark at both ends.
        /// </summary>
        public static Texture2D InputBoxTex;
        
        public static Texture2D CoinRedTex;
        public static Texture2D CoinBlueTex;
        public static Texture2D CoinGoldRingTex;
        /// <summary>
        /// After initialization this holds six coins. Entries 0 and 1 are the same objects as
        /// CoinRedTex and CoinBlueTex, and entries 2 to 5 are extra colours. GetCoinTexture reads
        /// it with bounds and null checks.
        /// </summary>
        public static Texture2D[] PlayerCoins;
        
        /// <summary>
        /// All icons are 64x64 on a transparent background. Most are drawn in BrassLight; the
        /// triangle, diamond and check use TextPrimary, the arrow uses ActiveGold, and the cards
        /// icon mixes four palette colours.
        /// </summary>
        public static Texture2D IconGlobe;
        public static Texture2D IconSwords;
        public static Texture2D IconPlay;
        public static Texture2D IconBook;
        public static Texture2D IconGear;
        public static Texture2D IconExit;
        public static Texture2D IconTriangle;
        public static Texture2D IconDiamond;
        public static Texture2D IconCheck;
        public static Texture2D IconPause;
        public static Texture2D IconArrowDown;
        public static Texture2D IconCards;
        public static Texture2D IconHistory;
        
        /// <summary>
        /// The red face shows three pips and the blue face two. Both are drawn by CreateDiceIcon
        /// with the team colour as the body.
        /// </summary>
        public static Texture2D DiceRedFace;
        public static Texture2D DiceBlueFace;
        
        /// <summary>
        /// These two are loaded rather than generated, so either may remain null if neither the
        /// Resources asset nor the file on disk exists.
        /// </summary>
        public static Texture2D MenuBackground;
        public static Texture2D SetupBackground;

        /// <summary>
        /// OceanMapTex is 512x512 with clamped wrapping; CompassRoseTex is 96x96 with a transparent
        /// background.
        /// </summary>
        public static Texture2D OceanMapTex;
        public static Texture2D CompassRoseTex;

        // --- Typography Fonts ---
        public static Font SerifFont;
        /// <summary>
        /// Each font lookup chain ends in Unity's built-in LegacyRuntime.ttf, which is used when
        /// the bundled font resources are absent.
        /// </summary>
        public static Font SansFont;

        // --- Menu UI Textures ---
        public static Texture2D MenuDarkeningTex;

        /// <summary>
        /// The menu rounded rectangles use a 10 px radius and one border colour from top to bottom.
        /// The exceptions are this panel, with a 14 px radius, and MenuNotificationTex, whose
        /// border shades from a coral top to a darker red bottom.
        /// </summary>
        public static Texture2D MenuPanelTex;
        
        /// <summary>
        /// Hover variants get a 1.2 px border against 1 px for the others, plus lighter fill and
        /// border colours; Active variants use darker ones.
        /// </summary>
        public static Texture2D MenuBtnOynaNormal;
        public static Texture2D MenuBtnOynaHover;
        public static Texture2D MenuBtnOynaActive;

        public static Texture2D MenuBtnDarkNormal;
        public static Texture2D MenuBtnDarkHover;
        public static Texture2D MenuBtnDarkActive;
        /// <summary>
        /// Its fill alpha is 200 and its border alpha 180, so this is the only menu button texture
        /// that is clearly see-through.
        /// </summary>
        public static Texture2D MenuBtnDarkDisabled;

        public static Texture2D MenuBtnSmallNormal;
        public static Texture2D MenuBtnSmallHover;
        public static Texture2D MenuBtnSmallActive;

        public static Texture2D MenuOptionOnlineNormal;
        public static Texture2D MenuOptionOnlineHover;
        public static Texture2D MenuOptionOnlineActive;

        public static Texture2D MenuOptionDeviceNormal;
        public static Texture2D MenuOptionDeviceHover;
        public static Texture2D MenuOptionDeviceActive;

        public static Texture2D MenuNotificationTex;

        // --- Setup Screen WWII Slots UI ---
        public static Texture2D OdaTabActiveTex;
        /// <summary>
        /// Setup-screen textures use corner radii from 8 to 14 px for tabs, inputs, buttons and
        /// panels, and 6 px for the badges. Three of the four badges use a single colour for both
        /// fill and border.
        /// </summary>
        public static Texture2D OdaTabInactiveTex;
        public static Texture2D OdaInputNameTex;
        public static Texture2D OdaInputCodeTex;
        public static Texture2D OdaBtnCoralTex;
        public static Texture2D OdaBtnCoralDisabledTex;
        public static Texture2D OdaBtnDarkTex;
        public static Texture2D OdaBtnGoldTex;
        public static Texture2D OdaHumanPanelTex;
        public static Texture2D OdaBotPanelTex;
        public static Texture2D OdaSlotRowTex;
        public static Texture2D OdaRightPanelTex;
        public static Texture2D OdaBadgeReadyTex;
        public static Texture2D OdaBadgeNotReadyTex;
        public static Texture2D OdaBadgeEmptyTex;
        public static Texture2D OdaBadgeReconnectingTex;
        public static Texture2D OdaStepCircleTex;

        // --- Palette Color Specs ---
        public static readonly Color DeepBg = new Color32(14, 17, 22, 255);
        /// <summary>
        /// Palette entries are written as Color32 bytes and stored as Color, so each byte becomes a
        /// 0..1 value divided by 255. Being static readonly, they are usable without
        /// EnsureInitialized.
        /// </summary>
        public static readonly Color OceanMain = new Color32(12, 24, 34, 255); // Deep worn kom sea palette mode
        public static readonly Color PanelMain = new Color32(21, 26, 33, 255);
        public static readonly Color InsetDark = new Color32(16, 21, 27, 255);
        public static readonly Color CardBg = new Color32(29, 36, 45, 255);
        public static readonly Color TextPrimary = new Color32(244, 239, 227, 255);
        public static readonly Color TextSecondary = new Color32(180, 189, 200, 255);
        public static readonly Color TextMuted = new Color32(135, 147, 161, 255);
        
        /// <summary>
        /// BrassLight holds the same bytes as TextSecondary, BrassDark the same as CardBg, and
        /// ActiveGold the same as TextPrimary. Every rim, border and icon drawn below with these
        /// names gets exactly those values.
        /// </summary>
        public static readonly Color BrassEdge = new Color32(48, 58, 70, 255);
        public static readonly Color BrassLight = new Color32(180, 189, 200, 255);
        public static readonly Color BrassDark = new Color32(29, 36, 45, 255);
        public static readonly Color ActiveGold = new Color32(244, 239, 227, 255);
        
        /// <summary>
        /// Each team has a light and a dark shade. CreateCoinTexture uses them as the face centre
        /// and face edge, while the light shade alone colours dice bodies and the top border of the
        /// team panels.
        /// </summary>
        public static readonly Color RedTeam = new Color32(195, 59, 31, 255);
        public static readonly Color RedTeamDark = new Color32(135, 41, 22, 255);
        public static readonly Color BlueTeam = new Color32(81, 94, 227, 255);
        public static readonly Color BlueTeamDark = new Color32(52, 62, 148, 255);

        // Menu Palette
        public static readonly Color MenuTextPrimary = new Color32(244, 239, 227, 255);
        /// <summary>
        /// The menu palette repeats earlier values. MenuTextPrimary and MenuMetal equal
        /// TextPrimary; MenuTextSecondary, MenuMetalSub and MenuExitText equal TextSecondary;
        /// MenuTextMuted and MenuTextDisabled equal TextMuted.
        /// </summary>
        public static readonly Color MenuTextSecondary = new Color32(180, 189, 200, 255);
        public static readonly Color MenuTextMuted = new Color32(135, 147, 161, 255);
        public static readonly Color MenuTextDisabled = new Color32(135, 147, 161, 255);
        public static readonly Color MenuMetal = new Color32(244, 239, 227, 255);
        public static readonly Color MenuMetalSub = new Color32(180, 189, 200, 255);
        public static readonly Color MenuExitText = new Color32(180, 189, 200, 255);

        // --- Initialization ---

        private static bool initialized = false;

        /// <summary>
        /// Fills the fields in a fixed order: fonts and loaded backgrounds, buttons and panels,
        /// coins, icons, dice, map and compass, menu textures, setup textures, and finally
        /// AtlasGraphics.ApplyTheme. Only the first call does any work.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (initialized) return;
            // The flag is set before any work, so the body runs at most once while this static
            // state lives. A later call returns at once even if an earlier run threw partway,
            // leaving any unassigned fields null.
            initialized = true;

            // 1. Initialize Fonts from Resources or fallback to Unity standard
            SerifFont = Resources.Load<Font>("World/Cinzel") ?? Resources.Load<Font>("World/Manrope") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // SerifFont above tries Cinzel and then Manrope, so without Cinzel both fonts resolve
            // to the Manrope resource. SansFont goes straight from Manrope to the built-in font.
            SansFont = Resources.Load<Font>("World/Manrope") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            // Load background images, falling back to the project folder
            MenuBackground = Resources.Load<Texture2D>("World/UI/MenuBg");
            // Resources.Load returns null when the asset is not in a Resources folder. The
            // fallback then reads the PNG through System.IO, using a relative path resolved
            // against the process working directory.
            if (MenuBackground == null)
            {
                string path = "Assets/Resources/World/UI/MenuBg.png";
                if (System.IO.File.Exists(path))
                {
                    // LoadImage resizes the texture to the decoded PNG's dimensions, so the 2x2
                    // size given to the constructor does not limit the result.
                    MenuBackground = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    MenuBackground.LoadImage(System.IO.File.ReadAllBytes(path));
                }
            }

            // Same two-step lookup as MenuBackground: first Resources, then the PNG file at the
            // relative project path. The field stays null if neither exists.
            SetupBackground = Resources.Load<Texture2D>("World/UI/SetupBg");
            if (SetupBackground == null)
            {
                string path = "Assets/Resources/World/UI/SetupBg.png";
                if (System.IO.File.Exists(path))
                {
                    SetupBackground = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    SetupBackground.LoadImage(System.IO.File.ReadAllBytes(path));
                }
            }

            // 2. Initialize Rounded Rect buttons and panels
            // Coral Normal (Sharp, polished brass rim)
            BtnCoralNormal = CreateRoundedRect(64, 64, 12f, 
                new Color32(215, 85, 68, 255), new Color32(175, 55, 42, 255),
                BrassLight, BrassDark, 2f);
                
            // Coral Hover
            BtnCoralHover = CreateRoundedRect(64, 64, 12f, 
                new Color32(235, 105, 87, 255), new Color32(195, 75, 60, 255),
                ActiveGold, BrassEdge, 2f);
                
            // Coral Active
            BtnCoralActive = CreateRoundedRect(64, 64, 12f, 
                new Color32(165, 45, 35, 255), new Color32(140, 35, 28, 255),
                BrassDark, BrassDark, 2f);
                
            // Dark Panel Buttons
            BtnDarkNormal = CreateRoundedRect(64, 64, 12f, 
                new Color32(19, 53, 66, 255), new Color32(10, 32, 42, 255),
                BrassEdge, BrassDark, 1.5f);
                
            // On hover the dark button's border grows from 1.5 px to 2 px and its top border
            // colour turns to ActiveGold, so the rim brightens and thickens together.
            BtnDarkHover = CreateRoundedRect(64, 64, 12f, 
                new Color32(28, 72, 88, 255), new Color32(15, 44, 56, 255),
                ActiveGold, BrassEdge, 2f);
                
            BtnDarkActive = CreateRoundedRect(64, 64, 12f, 
                new Color32(8, 24, 32, 255), new Color32(6, 18, 25, 255),
                BrassDark, BrassDark, 1.5f);
                
            // Gold Buttons
            BtnGoldNormal = CreateRoundedRect(64, 64, 12f, 
                new Color32(205, 155, 65, 255), new Color32(155, 110, 35, 255),
                ActiveGold, BrassLight, 2f);
                
            // The gold hover state has the widest border of any texture here, 2.5 px, fading from
            // pure white at the top to ActiveGold at the bottom.
            BtnGoldHover = CreateRoundedRect(64, 64, 12f, 
                new Color32(225, 175, 85, 255), new Color32(175, 130, 45, 255),
                Color.white, ActiveGold, 2.5f);
                
            BtnGoldActive = CreateRoundedRect(64, 64, 12f, 
                new Color32(145, 100, 30, 255), new Color32(120, 80, 20, 255),
                BrassDark, BrassDark, 2f);
                
            // The panel fills carry alpha 250 while their borders come from opaque palette
            // colours, so only the interior lets a trace of the background through.
            PanelMainTex = CreateRoundedRect(64, 64, 12f, 
                new Color32(16, 46, 58, 250), new Color32(9, 28, 36, 250),
                BrassEdge, BrassDark, 1.5f);
                
            // The team panels put the team colour at the top of the border and BrassDark at the
            // bottom, so the rim shades from team colour to dark.
            PanelRedTex = CreateRoundedRect(64, 64, 12f, 
                new Color32(95, 32, 26, 250), new Color32(50, 16, 14, 250),
                RedTeam, BrassDark, 2f);
                
            PanelBlueTex = CreateRoundedRect(64, 64, 12f, 
                new Color32(22, 60, 80, 250), new Color32(12, 34, 46, 250),
                BlueTeam, BrassDark, 2f);
                
            // Input Box
            InputBoxTex = CreateRoundedRect(64, 64, 8f, 
                new Color32(8, 24, 32, 255), new Color32(6, 18, 25, 255),
                BrassDark, BrassDark, 1.5f);
                
            // 3. Chess-piece coins (rounded, polished metal rims)
            CoinRedTex = CreateCoinTexture(64, RedTeam, RedTeamDark);
            // Blue uses the same coin generator and rim shading as red; only the two face colours
            // differ.
            CoinBlueTex = CreateCoinTexture(64, BlueTeam, BlueTeamDark);
            // For size 64 the ring's outer radius is 31 (centre 31.5 minus 0.5) and its inner
            // radius 27.5 (minus ringWidth 3.5), giving a band about 3.5 px wide plus half-pixel
            // fades on each side.
            CoinGoldRingTex = CreateRingTexture(64, ActiveGold, 3.5f);
            
            // Indices 0 and 1 reuse the team coins, so player 0 and player 1 look the same here as
            // through CoinRedTex and CoinBlueTex.
            PlayerCoins = new Texture2D[6];
            PlayerCoins[0] = CoinRedTex;
            PlayerCoins[1] = CoinBlueTex;
            // Each extra coin passes a light byte colour for the face centre and a darker one for
            // the face edge next to the rim.
            PlayerCoins[2] = CreateCoinTexture(64, new Color32(242, 201, 76, 255), new Color32(170, 135, 30, 255));
            PlayerCoins[3] = CreateCoinTexture(64, new Color32(132, 94, 194, 255), new Color32(80, 50, 130, 255));
            PlayerCoins[4] = CreateCoinTexture(64, new Color32(68, 163, 95, 255), new Color32(35, 105, 55, 255));
            PlayerCoins[5] = CreateCoinTexture(64, new Color32(242, 242, 233, 255), new Color32(170, 170, 160, 255));
            
            // 4. Mechanical SDF Vector Icons
            IconGlobe = CreateGlobeIcon(64);
            // Every icon generator is called with size 64 and fills the whole square, leaving
            // transparent pixels around the shape.
            IconSwords = CreateSwordsIcon(64);
            IconPlay = CreatePlayIcon(64);
            IconBook = CreateBookIcon(64);
            IconGear = CreateGearIcon(64);
            IconExit = CreateExitIcon(64);
            IconTriangle = CreateTriangleIcon(64);
            IconDiamond = CreateDiamondIcon(64);
            IconCheck = CreateCheckIcon(64);
            IconPause = CreatePauseIcon(64);
            IconArrowDown = CreateArrowDownIcon(64);
            IconCards = CreateCardsIcon(64);
            IconHistory = CreateHistoryIcon(64);
            
            // 5. Custom Dice faces
            DiceRedFace = CreateDiceIcon(64, RedTeam, 3); // 3 pips for red
            // Both dice faces are 64x64. The pip count picks a layout from GetPipPositions, and
            // the body colour is the team colour.
            DiceBlueFace = CreateDiceIcon(64, BlueTeam, 2); // 2 pips for blue

            // The ocean map is larger, 512x512, because it is a full background; the compass rose
            // is 96x96.
            OceanMapTex = CreateOceanTexture(512, 512);
            CompassRoseTex = CreateCompassRose(96);

            // 6. Menu Textures
            // MenuDarkeningTex: 512x1 horizontal gradient texture fading out to the right
            Texture2D t = new Texture2D(512, 1, TextureFormat.RGBA32, false);
            // Clamp stops bilinear filtering at the transparent right end from blending in the
            // nearly opaque left end.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            MenuDarkeningTex = t;
            
            Color32 dkBlue = new Color32(3, 20, 28, 255);
            Color[] colors = new Color[512];
            for (int i = 0; i < 512; i++)
            {
                // Dividing by 511 rather than 512 makes column 0 map to exactly 0 and column 511
                // to exactly 1.
                float x = i / 511f; // 0 to 1
                float alpha;
                // The first half eases the alpha from 0.96 to 0.85 and the second half eases it
                // from 0.85 to 0. For example, x = 0.75 gives s = 0.5 and SmoothStep 0.5, so alpha
                // = 0.425.
                if (x <= 0.5f)
                {
                    float s = x / 0.5f;
                    alpha = Mathf.Lerp(0.96f, 0.85f, Mathf.SmoothStep(0f, 1f, s));
                }
                else
                {
                    float s = (x - 0.5f) / 0.5f;
                    alpha = Mathf.Lerp(0.85f, 0f, Mathf.SmoothStep(0f, 1f, s));
                }
                // The colour is the same dark blue in every column; only alpha varies, so the
                // texture acts as a fading overlay.
                colors[i] = new Color(dkBlue.r / 255f, dkBlue.g / 255f, dkBlue.b / 255f, alpha);
            }
            MenuDarkeningTex.SetPixels(colors);
            // Apply uploads the pixel array to the GPU; changes made with SetPixels are not seen
            // when drawing until it runs.
            MenuDarkeningTex.Apply();

            // MenuPanelTex
            MenuPanelTex = CreateRoundedRect(64, 64, 14f, 
                new Color32(7, 31, 41, 245), new Color32(5, 24, 32, 245),
                new Color32(140, 121, 83, 255), new Color32(140, 121, 83, 255), 1f);

            // MenuBtnOynaNormal/Hover/Active
            MenuBtnOynaNormal = CreateRoundedRect(64, 64, 10f, 
                new Color32(217, 119, 101, 255), new Color32(168, 67, 54, 255),
                new Color32(240, 176, 155, 255), new Color32(240, 176, 155, 255), 1f);
            // The Oyna hover texture is lighter in fill and border and has a 1.2 px border,
            // following the menu hover pattern.
            MenuBtnOynaHover = CreateRoundedRect(64, 64, 10f, 
                new Color32(230, 135, 118, 255), new Color32(185, 78, 64, 255),
                new Color32(250, 195, 178, 255), new Color32(250, 195, 178, 255), 1.2f);
            MenuBtnOynaActive = CreateRoundedRect(64, 64, 10f, 
                new Color32(195, 102, 86, 255), new Color32(148, 56, 45, 255),
                new Color32(217, 150, 130, 255), new Color32(217, 150, 130, 255), 1f);

            // MenuBtnDarkNormal/Hover/Active/Disabled
            MenuBtnDarkNormal = CreateRoundedRect(64, 64, 10f, 
                new Color32(14, 48, 60, 255), new Color32(11, 41, 51, 255),
                new Color32(106, 107, 80, 255), new Color32(106, 107, 80, 255), 1f);
            MenuBtnDarkHover = CreateRoundedRect(64, 64, 10f, 
                new Color32(20, 60, 74, 255), new Color32(15, 52, 64, 255),
                new Color32(132, 133, 100, 255), new Color32(132, 133, 100, 255), 1.2f);
            MenuBtnDarkActive = CreateRoundedRect(64, 64, 10f, 
                new Color32(9, 34, 43, 255), new Color32(7, 28, 35, 255),
                new Color32(85, 86, 64, 255), new Color32(85, 86, 64, 255), 1f);
            // Lower alpha in both fill and border distinguishes the disabled state from the other
            // dark button states, which are fully opaque.
            MenuBtnDarkDisabled = CreateRoundedRect(64, 64, 10f, 
                new Color32(8, 30, 38, 200), new Color32(6, 24, 30, 200),
                new Color32(62, 64, 53, 180), new Color32(62, 64, 53, 180), 1f);

            // MenuBtnSmallNormal/Hover/Active
            MenuBtnSmallNormal = CreateRoundedRect(64, 64, 10f, 
                new Color32(12, 45, 59, 255), new Color32(10, 37, 48, 255),
                new Color32(77, 98, 99, 255), new Color32(77, 98, 99, 255), 1f);
            MenuBtnSmallHover = CreateRoundedRect(64, 64, 10f, 
                new Color32(16, 56, 72, 255), new Color32(13, 46, 60, 255),
                new Color32(97, 124, 125, 255), new Color32(97, 124, 125, 255), 1.2f);
            MenuBtnSmallActive = CreateRoundedRect(64, 64, 10f, 
                new Color32(8, 30, 39, 255), new Color32(6, 23, 30, 255),
                new Color32(60, 77, 78, 255), new Color32(60, 77, 78, 255), 1f);

            // MenuOptionOnlineNormal/Hover/Active
            MenuOptionOnlineNormal = CreateRoundedRect(64, 64, 10f, 
                new Color32(60, 71, 62, 255), new Color32(51, 61, 53, 255),
                new Color32(181, 155, 97, 255), new Color32(181, 155, 97, 255), 1f);
            // The Online and Device option textures share the same border colours for each state
            // and differ only in fill hue.
            MenuOptionOnlineHover = CreateRoundedRect(64, 64, 10f, 
                new Color32(72, 84, 74, 255), new Color32(60, 71, 62, 255),
                new Color32(212, 184, 119, 255), new Color32(212, 184, 119, 255), 1.2f);
            MenuOptionOnlineActive = CreateRoundedRect(64, 64, 10f, 
                new Color32(41, 49, 43, 255), new Color32(34, 41, 36, 255),
                new Color32(151, 128, 78, 255), new Color32(151, 128, 78, 255), 1f);

            // MenuOptionDeviceNormal/Hover/Active
            MenuOptionDeviceNormal = CreateRoundedRect(64, 64, 10f, 
                new Color32(30, 63, 76, 255), new Color32(24, 52, 62, 255),
                new Color32(181, 155, 97, 255), new Color32(181, 155, 97, 255), 1f);
            // Device hover uses Device normal's fill colour as its bottom gradient colour, just as
            // Online hover reuses Online normal's fill.
            MenuOptionDeviceHover = CreateRoundedRect(64, 64, 10f, 
                new Color32(38, 78, 93, 255), new Color32(30, 63, 76, 255),
                new Color32(212, 184, 119, 255), new Color32(212, 184, 119, 255), 1.2f);
            MenuOptionDeviceActive = CreateRoundedRect(64, 64, 10f, 
                new Color32(19, 43, 51, 255), new Color32(15, 33, 40, 255),
                new Color32(151, 128, 78, 255), new Color32(151, 128, 78, 255), 1f);

            // MenuNotificationTex
            MenuNotificationTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(14, 40, 50, 250), new Color32(9, 28, 36, 250),
                new Color32(205, 120, 95, 255), new Color32(180, 85, 70, 255), 1f);

            // 7. Setup Screen Textures
            OdaTabActiveTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(74, 68, 52, 255), new Color32(60, 54, 40, 255),
                new Color32(217, 183, 120, 255), new Color32(217, 183, 120, 255), 1f);

            // The inactive tab has a dark teal fill and a muted border, against the olive fill and
            // gold border of OdaTabActiveTex.
            OdaTabInactiveTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(19, 45, 53, 255), new Color32(14, 35, 42, 255),
                new Color32(75, 101, 102, 255), new Color32(75, 101, 102, 255), 1f);

            OdaInputNameTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(6, 26, 35, 255), new Color32(6, 26, 35, 255),
                new Color32(123, 140, 139, 255), new Color32(123, 140, 139, 255), 1f);

            OdaInputCodeTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(6, 26, 35, 255), new Color32(6, 26, 35, 255),
                new Color32(217, 183, 120, 255), new Color32(217, 183, 120, 255), 1.2f);

            OdaBtnCoralTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(198, 97, 79, 255), new Color32(178, 80, 64, 255),
                new Color32(229, 166, 139, 255), new Color32(229, 166, 139, 255), 1f);

            OdaBtnCoralDisabledTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(32, 52, 59, 255), new Color32(24, 40, 46, 255),
                new Color32(88, 107, 110, 255), new Color32(88, 107, 110, 255), 1f);

            OdaBtnDarkTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(14, 48, 60, 255), new Color32(11, 41, 51, 255),
                new Color32(101, 116, 100, 255), new Color32(101, 116, 100, 255), 1f);

            OdaBtnGoldTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(74, 68, 52, 255), new Color32(60, 54, 40, 255),
                new Color32(217, 183, 120, 255), new Color32(217, 183, 120, 255), 1f);

            OdaHumanPanelTex = CreateRoundedRect(64, 64, 14f, 
                new Color32(17, 44, 50, 245), new Color32(13, 34, 38, 245),
                new Color32(139, 106, 83, 255), new Color32(139, 106, 83, 255), 1f);

            OdaBotPanelTex = CreateRoundedRect(64, 64, 14f, 
                new Color32(16, 43, 55, 245), new Color32(12, 33, 42, 245),
                new Color32(73, 117, 139, 255), new Color32(73, 117, 139, 255), 1f);

            OdaSlotRowTex = CreateRoundedRect(64, 64, 8f, 
                new Color32(7, 31, 41, 250), new Color32(7, 31, 41, 250),
                new Color32(41, 70, 80, 255), new Color32(41, 70, 80, 255), 1f);

            OdaRightPanelTex = CreateRoundedRect(64, 64, 10f, 
                new Color32(7, 31, 41, 245), new Color32(7, 31, 41, 245),
                new Color32(83, 103, 99, 255), new Color32(83, 103, 99, 255), 1f);

            OdaBadgeReadyTex = CreateRoundedRect(64, 64, 6f, 
                new Color32(35, 74, 62, 255), new Color32(35, 74, 62, 255),
                new Color32(35, 74, 62, 255), new Color32(35, 74, 62, 255), 1f);

            OdaBadgeNotReadyTex = CreateRoundedRect(64, 64, 6f, 
                new Color32(93, 69, 48, 255), new Color32(93, 69, 48, 255),
                new Color32(93, 69, 48, 255), new Color32(93, 69, 48, 255), 1f);

            OdaBadgeEmptyTex = CreateRoundedRect(64, 64, 6f, 
                new Color32(32, 52, 61, 255), new Color32(32, 52, 61, 255),
                new Color32(32, 52, 61, 255), new Color32(32, 52, 61, 255), 1f);

            OdaBadgeReconnectingTex = CreateRoundedRect(64, 64, 6f, 
                new Color32(74, 59, 32, 255), new Color32(74, 59, 32, 255),
                new Color32(138, 107, 48, 255), new Color32(138, 107, 48, 255), 1f);

            // A radius of 32 equals the half-size of the 64 px texture, so RoundedBoxSDF reduces
            // to the distance from the centre and the shape is a full circle.
            OdaStepCircleTex = CreateRoundedRect(64, 64, 32f, 
                new Color32(39, 61, 63, 255), new Color32(39, 61, 63, 255),
                new Color32(172, 151, 102, 255), new Color32(172, 151, 102, 255), 1f);

            // Runs last, after every texture and font field set in this method has been assigned.
            AtlasGraphics.ApplyTheme();
        }

        // --- Procedural Generation Algorithms ---

        /// <summary>
        /// Signed Distance Field calculation for a rounded rectangle.
        /// </summary>
        private static float RoundedBoxSDF(float x, float y, float bX, float bY, float r)
        {
            // bX and bY are half-extents and r is the corner radius; dX and dY measure how far the
            // point lies beyond a box shrunk inward by r. The result is negative inside, zero on
            // the edge and positive outside, in pixels. At (0,0) with bX = bY = 32 and r = 12, dX
            // = dY = -20, so the result is -20 + 0 - 12 = -32.
            float dX = Mathf.Abs(x) - bX + r;
            float dY = Mathf.Abs(y) - bY + r;
            // The Min term handles points whose nearest edge is straight, and the magnitude term
            // handles points past a corner. For example, (31.5, 0.5) with the same box gives dX =
            // 11.5 and dY = -19.5, so 0 + 11.5 - 12 = -0.5.
            return Mathf.Min(Mathf.Max(dX, dY), 0f) + new Vector2(Mathf.Max(dX, 0f), Mathf.Max(dY, 0f)).magnitude - r;
        }

        /// <summary>
        /// Generates a rounded rectangle Texture2D with a vertical gradient fill and border and a light sheen near the top.
        /// </summary>
        private static Texture2D CreateRoundedRect(int w, int h, float r, Color fillTop, Color fillBottom, Color borderTop, Color borderBottom, float bWidth)
        {
            // The returned texture is new each call and nothing here destroys it.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[w * h];

            // Passing cx and cy as the half-extents makes the shape touch all four texture edges.
            // Adding 0.5 samples pixel centres, so for w = 64 the offsets run from -31.5 to 31.5.
            float cx = w * 0.5f;
            float cy = h * 0.5f;

            for (int y = 0; y < h; y++)
            {
                // Vertical gradient parameter
                float t = (float)y / (h - 1);
                // t is 0 on row 0, the bottom row in Unity texture coordinates, and 1 on row h -
                // 1, so the *Top colours land at the top. h must be at least 2 to avoid dividing
                // by zero.
                Color fillColor = Color.Lerp(fillBottom, fillTop, t);
                Color borderColor = Color.Lerp(borderBottom, borderTop, t);

                for (int x = 0; x < w; x++)
                {
                    float dist = RoundedBoxSDF(x - cx + 0.5f, y - cy + 0.5f, cx, cy, r);

                    // Pixels fall into bands by signed distance: clear beyond 0.5, a fading edge,
                    // a solid border of width bWidth, a one-pixel blend, then fill. On a straight
                    // edge with bWidth 2, dist -0.5 and -1.5 are solid border, -2.5 blends at
                    // innerT 0.5, and -3.5 is fill.
                    if (dist > 0.5f)
                    {
                        pixels[y * w + x] = Color.clear;
                    }
                    else if (dist > -0.5f)
                    {
                        // Antialiasing at the boundary
                        float alpha = Mathf.Clamp01(0.5f - dist);
                        // The edge fade is alpha 0.5 - dist, so a pixel centred exactly on the
                        // edge (dist 0) gets half the border's alpha.
                        pixels[y * w + x] = new Color(borderColor.r, borderColor.g, borderColor.b, borderColor.a * alpha);
                    }
                    else if (dist > -bWidth)
                    {
                        // Border zone
                        pixels[y * w + x] = borderColor;
                    }
                    else if (dist > -bWidth - 1.0f)
                    {
                        // Inner border antialiasing
                        float innerT = Mathf.Clamp01(-dist - bWidth);
                        // innerT rises from 0 at dist = -bWidth to 1 one pixel further in, giving
                        // a one-pixel blend from border to fill.
                        pixels[y * w + x] = Color.Lerp(borderColor, fillColor, innerT);
                    }
                    else
                    {
                        // Inner fill with a light sheen in the upper part
                        float depth = -dist - bWidth;
                        // Only rows above t = 0.6 and pixels less than 4 px inside the border get
                        // the sheen. Its blend toward white peaks at (1 - 0.6) * 0.25 = 0.1 on the
                        // top row, making a faint lit strip just inside the upper rim.
                        if (t > 0.6f && depth < 4.0f)
                        {
                            pixels[y * w + x] = Color.Lerp(fillColor, Color.white, (t - 0.6f) * 0.25f);
                        }
                        else
                        {
                            pixels[y * w + x] = fillColor;
                        }
                    }
                }
            }

            // SetPixels expects w * h colours in row-major order from the bottom row up, matching
            // the y * w + x indexing above.
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        public static Texture2D GetCoinTexture(int player)
        {
            // Prefers the PlayerCoins entry. An out-of-range index or null entry falls back to
            // CoinRedTex for player 0 and CoinBlueTex for any other index, so -1 or 9 gets the
            // blue coin. Before EnsureInitialized runs, every one of these is null and the result
            // is null.
            if (PlayerCoins != null && player >= 0 && player < PlayerCoins.Length && PlayerCoins[player] != null)
                return PlayerCoins[player];
            if (player == 0)
                return CoinRedTex;
            return CoinBlueTex;
        }

        /// <summary>
        /// Generates a coin texture with a shaded metal rim and a gradient face.
        /// </summary>
        private static Texture2D CreateCoinTexture(int size, Color faceLight, Color faceDark)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];

            // cx and cy are the exact centre of the pixel grid (31.5 for size 64), and r = 30.5
            // leaves a pixel of room for the anti-aliased edge.
            float cx = (size - 1) * 0.5f;
            float cy = (size - 1) * 0.5f;
            float r = cx - 1.0f;

            // Rim width
            float rimWidth = 4.0f;

            for (int y = 0; y < size; y++)
            {
                float ny = (y - cy) / r;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - cx) / r;
                    // nx and ny are normalised coordinates kept for the rim shading; multiplying
                    // back by r makes dist the plain pixel distance from the centre.
                    float dist = Mathf.Sqrt(nx * nx + ny * ny) * r;

                    float alpha = r - dist;
                    // Pixels more than half a pixel past r (dist above 31 for size 64) are fully
                    // clear. edgeAlpha then ramps from 0 at dist 31 to 1 at dist 30.
                    if (alpha < -0.5f)
                    {
                        pixels[y * size + x] = Color.clear;
                        continue;
                    }

                    float edgeAlpha = Mathf.Clamp01(alpha + 0.5f);

                    // The outer 4 px, dist above 26.5 for size 64, form the rim. Shade is 1 toward
                    // the upper left and 0 toward the lower right; at nx = 0.7, ny = -0.7 it
                    // computes -0.2 and clamps to 0, giving BrassDark.
                    if (dist > r - rimWidth)
                    {
                        // Embedded polished metal Rim
                        // Diagonal highlight / shade
                        float shade = Mathf.Clamp01((-nx + ny) * 0.5f + 0.5f);
                        Color rimColor = Color.Lerp(BrassDark, BrassLight, shade);
                        pixels[y * size + x] = new Color(rimColor.r, rimColor.g, rimColor.b, edgeAlpha);
                    }
                    else
                    {
                        // Face fill
                        float innerT = Mathf.Clamp01(1.0f - (dist / (r - rimWidth)));
                        // innerT is 1 at the centre and 0 where the face meets the rim. The factor
                        // innerT * 0.8 + 0.2 keeps the blend between 0.2 and 1, so the face edge
                        // is 20% of the way from faceDark to faceLight.
                        Color faceColor = Color.Lerp(faceDark, faceLight, innerT * 0.8f + 0.2f);
                        pixels[y * size + x] = new Color(faceColor.r, faceColor.g, faceColor.b, edgeAlpha);
                    }
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Glowing ring texture for player turn highlights.
        /// </summary>
        private static Texture2D CreateRingTexture(int size, Color color, float ringWidth)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = (size - 1) * 0.5f;
            float cy = (size - 1) * 0.5f;
            // rInner is measured from the outer radius, so ringWidth sets the band width directly,
            // whatever the texture size.
            float rOuter = cx - 0.5f;
            float rInner = rOuter - ringWidth;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy));
                    // alphaOuter fades across the outer edge and alphaInner across the inner one;
                    // the minimum keeps only the band between them. Dist 29 gets 1 from both,
                    // while dist 27.5 gets 0.5 from the inner side.
                    float alphaOuter = Mathf.Clamp01(rOuter - dist + 0.5f);
                    float alphaInner = Mathf.Clamp01(dist - rInner + 0.5f);
                    float alpha = Mathf.Min(alphaOuter, alphaInner);
                    pixels[y * size + x] = new Color(color.r, color.g, color.b, color.a * alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF globe wireframe icon
        /// </summary>
        private static Texture2D CreateGlobeIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;
            float cy = size * 0.5f;
            // For size 64 the globe radius is 26.88 px, leaving about 5 px of clear margin.
            float r = size * 0.42f;
            float thickness = 1.4f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = x - cx;
                    float fy = y - cy;
                    // Circle
                    float d = Mathf.Sqrt(fx * fx + fy * fy);
                    float circleD = Mathf.Abs(d - r);

                    // Upper and lower horizontal lines
                    float latitudeLinesD = Mathf.Abs(Mathf.Abs(fy) - r * 0.5f);
                    // Horizontal curves (simulating equator/meridians)
                    float mer = Mathf.Abs(Mathf.Sqrt(Mathf.Max(0, fx * 2.2f * fx * 2.2f + fy * fy)) - r);
                    float hor = Mathf.Abs(fy);
                    float verV = Mathf.Abs(fx);

                    // minDist is the distance to the nearest of six strokes: the outline circle
                    // and two horizontal lines at |fy| = r/2. The rest are an ellipse
                    // sqrt((2.2fx)^2 + fy^2) = r, about 12.2 px wide and r tall, plus the
                    // horizontal and vertical centre lines.
                    float minDist = Mathf.Min(circleD, Mathf.Min(mer, Mathf.Min(verV, Mathf.Min(latitudeLinesD, hor))));

                    // The d <= r + 1.5 test clips the straight lines to the disc. Alpha is
                    // thickness - minDist, clamped, so pixels within 0.4 px of a stroke are opaque
                    // and the fade reaches 0 at 1.4 px.
                    if (d <= r + 1.5f && minDist < thickness)
                    {
                        float alpha = Mathf.Clamp01(thickness - minDist);
                        pixels[y * size + x] = new Color(BrassLight.r, BrassLight.g, BrassLight.b, alpha);
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF crossing swords icon
        /// </summary>
        private static Texture2D CreateSwordsIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;
            float cy = size * 0.5f;
            float thickness = 1.6f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float fx = x - cx;
                    float fy = y - cy;

                    // Two lines crossing: y = x and y = -x
                    float distA = Mathf.Abs(fx - fy);
                    // |fx - fy| and |fx + fy| are √2 times the perpendicular distance to each
                    // diagonal, so the 1.6 threshold gives each stroke a half-width of about 1.13
                    // px measured across the line.
                    float distB = Mathf.Abs(fx + fy);

                    // The strokes are clipped to a disc of radius 0.38 * size, 24.32 px for size
                    // 64, so both diagonals stop short of the corners.
                    if ((Mathf.Sqrt(fx * fx + fy * fy) < size * 0.38f) && (distA < thickness || distB < thickness))
                    {
                        float alpha = Mathf.Clamp01(thickness - Mathf.Min(distA, distB));
                        pixels[y * size + x] = new Color(BrassLight.r, BrassLight.g, BrassLight.b, alpha);
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF Play triangle icon
        /// </summary>
        private static Texture2D CreatePlayIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float xStart = size * 0.32f;
            float xEnd = size * 0.72f;
            float yLow = size * 0.22f;
            float yHigh = size * 0.78f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // A column is filled only between 0.32 * size and 0.72 * size. Its vertical
                    // span narrows from [yLow, yHigh] toward their midpoint as t goes from 0 to 1.
                    if (x >= xStart && x <= xEnd)
                    {
                        // t runs from 0 at the left edge to 1 at the right, where the span shrinks
                        // to a point, so the triangle points right with hard edges. For size 64 at
                        // x = 33, t ≈ 0.49 and the filled rows run from about 22.8 to 41.2.
                        float t = (x - xStart) / (xEnd - xStart);
                        float yMin = Mathf.Lerp(yLow, (yLow + yHigh) * 0.5f, t);
                        float yMax = Mathf.Lerp(yHigh, (yLow + yHigh) * 0.5f, t);

                        if (y >= yMin && y <= yMax)
                        {
                            pixels[y * size + x] = BrassLight;
                            continue;
                        }
                    }
                    pixels[y * size + x] = Color.clear;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF Book icon
        /// </summary>
        private static Texture2D CreateBookIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Left & right open paper covers
                    float dX = Mathf.Abs(x - cx);
                    // dY reuses cx as the vertical centre, which works because the texture is
                    // square.
                    float dY = y - cx;

                    // Lines inside book
                    bool borderL = dX >= 2.0f && dX <= size * 0.35f && dY >= -size * 0.25f && dY <= size * 0.25f;
                    bool lineV = dX <= size * 0.35f && Mathf.Abs(dY - size * 0.25f) < 2.0f;
                    bool spineV = dX < 2.5f && Mathf.Abs(dY) <= size * 0.25f;

                    // Together the three tests fill every pixel with dX up to 0.35 * size and |dY|
                    // up to 0.25 * size (22.4 by 16 px for size 64), so the body is a solid block.
                    // lineV also reaches 2 px above it, since its band is centred on dY = 0.25 *
                    // size.
                    if (borderL || lineV || spineV)
                    {
                        pixels[y * size + x] = BrassLight;
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF Gear icon
        /// </summary>
        private static Texture2D CreateGearIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;
            float cy = size * 0.5f;
            // For size 64 the hole radius is 9.6 px and the mean outer radius 22.4 px.
            float rOuter = size * 0.35f;
            float rInner = size * 0.15f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy));
                    float angle = Mathf.Atan2(y - cy, x - cx);

                    // Gear teeth modulation
                    float toothMod = Mathf.Cos(angle * 6.0f);
                    // cos(6 * angle) makes six teeth by swinging the outer limit between rOuter -
                    // 3 and rOuter + 3, which is 19.4 to 25.4 px for size 64. The edges have no
                    // anti-aliasing.
                    float threshold = rOuter + toothMod * 3.0f;

                    if (dist >= rInner && dist <= threshold)
                    {
                        pixels[y * size + x] = BrassLight;
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF Exit door arrow icon
        /// </summary>
        private static Texture2D CreateExitIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Door frame & arrow drawn inside
                    float dY = y - cx;
                    // The frame is a vertical bar from x = 0.2 to 0.28 * size, plus top and bottom
                    // strokes 4 px thick at |dY| = 0.3 * size that reach out to x = 0.5 * size.
                    bool doorFrame = (x >= size * 0.2f && x <= size * 0.28f && Mathf.Abs(dY) <= size * 0.3f) ||
                                     (x >= size * 0.2f && x <= size * 0.5f && Mathf.Abs(Mathf.Abs(dY) - size * 0.3f) <= 2.0f);

                    bool arrowBod = (x >= size * 0.38f && x <= size * 0.72f && Mathf.Abs(dY) <= 2.0f);
                    // The head's allowed half-height is (0.78 * size - x) * 1.2, so it shrinks to
                    // zero at x = 0.78 * size, where the arrow tip points right. For size 64 it is
                    // 15.36 px at x = 37.12.
                    bool arrowHead = (x >= size * 0.58f && x <= size * 0.78f && Mathf.Abs(dY) <= (size * 0.78f - x) * 1.2f);

                    if (doorFrame || arrowBod || arrowHead)
                    {
                        pixels[y * size + x] = BrassLight;
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF Simple triangle icon
        /// </summary>
        private static Texture2D CreateTriangleIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Rows from 0.2 * size to 0.8 * size are considered. The half-width shrinks
                    // linearly from 0.35 * size on the lowest row to 0 at the top, so the apex
                    // points up.
                    float offsetY = y - size * 0.2f;
                    float offsetX = x - cx;
                    float width = size * 0.6f;

                    if (offsetY >= 0 && offsetY <= width)
                    {
                        float currentWidth = (1.0f - offsetY / width) * (size * 0.35f);
                        float centerDist = Mathf.Abs(offsetX);
                        if (centerDist <= currentWidth)
                        {
                            // Pixel is inside triangle outer edge
                            if (centerDist >= currentWidth - 3.0f || offsetY <= 3.0f)
                            {
                                pixels[y * size + x] = TextPrimary;
                                continue;
                            }
                        }
                    }
                    pixels[y * size + x] = Color.clear;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF Diamond icon
        /// </summary>
        private static Texture2D CreateDiamondIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;
            float cy = size * 0.5f;
            float r = size * 0.32f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The sum of absolute offsets is the Manhattan distance, whose contours are
                    // squares rotated 45 degrees.
                    float dist = Mathf.Abs(x - cx) + Mathf.Abs(y - cy);
                    // Keeping distances between r - 3.5 and r (16.98 to 20.48 for size 64) draws a
                    // 3.5 px outline rather than a filled diamond.
                    if (dist <= r && dist >= r - 3.5f)
                    {
                        pixels[y * size + x] = TextPrimary;
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF Check/Tick icon
        /// </summary>
        private static Texture2D CreateCheckIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Lines of check
                    float d1 = DistanceToSegment(new Vector2(x, y), new Vector2(size * 0.22f, size * 0.45f), new Vector2(size * 0.42f, size * 0.25f));
                    float d2 = DistanceToSegment(new Vector2(x, y), new Vector2(size * 0.42f, size * 0.25f), new Vector2(size * 0.78f, size * 0.72f));

                    // With row 0 at the bottom, the shared point is the lowest vertex, so a short
                    // left stroke and a longer right stroke form a tick. For size 64 the path runs
                    // (14.08, 28.8) to (26.88, 16) to (49.92, 46.08).
                    float minD = Mathf.Min(d1, d2);
                    // Alpha is 3 - minD, clamped, so the stroke is opaque within 2 px of a segment
                    // and fades to 0 at 3 px.
                    if (minD < 3.0f)
                    {
                        float alpha = Mathf.Clamp01(3.0f - minD);
                        pixels[y * size + x] = new Color(TextPrimary.r, TextPrimary.g, TextPrimary.b, alpha);
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF Pause icon
        /// </summary>
        private static Texture2D CreatePauseIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;
            float barW = size * 0.12f;
            float barH = size * 0.4f;
            // For size 64 each bar is 7.68 px wide and 25.6 px tall, centred 8.96 px left and
            // right of the middle, so the bars leave a gap of about 10 px between them.
            float gap = size * 0.14f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    bool inLeftBar = (Mathf.Abs(y - cx) <= barH * 0.5f) && (Mathf.Abs(x - (cx - gap)) <= barW * 0.5f);
                    bool inRightBar = (Mathf.Abs(y - cx) <= barH * 0.5f) && (Mathf.Abs(x - (cx + gap)) <= barW * 0.5f);

                    if (inLeftBar || inRightBar)
                    {
                        pixels[y * size + x] = BrassLight;
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF ArrowDown icon
        /// </summary>
        private static Texture2D CreateArrowDownIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dX = Mathf.Abs(x - cx);
                    float dY = y - cx;
                    // The shaft is 4 px wide and spans dY from -0.28 * size to 0.18 * size.
                    bool body = (dX <= 2.0f) && (dY >= -size * 0.28f && dY <= size * 0.18f);
                    // The head covers dY from -0.38 * size to -0.15 * size. Its half-width is 0 at
                    // dY = -0.15 * size and grows 1.2 px per row going down, to about 17.7 px at
                    // dY = -0.38 * size for size 64.
                    bool head = (dY <= -size * 0.15f && dY >= -size * 0.38f) && (dX <= (-size * 0.15f - dY) * 1.2f);

                    if (body || head)
                    {
                        pixels[y * size + x] = ActiveGold;
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// SDF Dice icon
        /// </summary>
        private static Texture2D CreateDiceIcon(int size, Color diceColor, int pips)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;
            // The corner radius is 0.16 * size, 10.24 px for size 64.
            float rR = size * 0.16f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The box half-extent is cx - 2, so the rounded square stops 2 px short of
                    // each texture edge.
                    float dist = RoundedBoxSDF(x - cx + 0.5f, y - cx + 0.5f, cx - 2f, cx - 2f, rR);
                    // There is no fade here. Distances in (-1.5, 0.5] form a hard border in the
                    // dice colour blended 40% toward BrassLight, and everything further in is body
                    // or pip.
                    if (dist > 0.5f)
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                    else if (dist > -1.5f)
                    {
                        pixels[y * size + x] = Color.Lerp(diceColor, BrassLight, 0.4f); // border ring
                    }
                    else
                    {
                        // Pips drawing
                        float pr = size * 0.08f;
                        bool isPip = false;

                        // The pip list depends only on pips and size, so every interior pixel
                        // tests the same centres. A pixel within 0.08 * size (5.12 px) of any
                        // centre turns white.
                        Vector2[] pipPositions = GetPipPositions(pips, size);
                        foreach (var pPos in pipPositions)
                        {
                            if (Vector2.Distance(new Vector2(x, y), pPos) <= pr)
                            {
                                isPip = true;
                                break;
                            }
                        }

                        pixels[y * size + x] = isPip ? Color.white : diceColor;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private static Vector2[] GetPipPositions(int count, int size)
        {
            // Positions use fractions of size: columns and rows at 0.28, 0.5 and 0.72, with row 0
            // at the bottom, so top is the upper row. Counts 1 to 5 have their own layouts; 0,
            // negatives and anything above 5 get the six-pip layout.
            float cx = size * 0.5f;
            float left = size * 0.28f;
            float right = size * 0.72f;
            float top = size * 0.72f;
            float bottom = size * 0.28f;

            if (count == 1) return new Vector2[] { new Vector2(cx, cx) };
            // Two and three pips run along the diagonal from the upper left to the lower right,
            // with three adding the centre.
            if (count == 2) return new Vector2[] { new Vector2(left, top), new Vector2(right, bottom) };
            if (count == 3) return new Vector2[] { new Vector2(left, top), new Vector2(cx, cx), new Vector2(right, bottom) };
            if (count == 4) return new Vector2[] { new Vector2(left, top), new Vector2(right, top), new Vector2(left, bottom), new Vector2(right, bottom) };
            if (count == 5) return new Vector2[] { new Vector2(left, top), new Vector2(right, top), new Vector2(cx, cx), new Vector2(left, bottom), new Vector2(right, bottom) };
            return new Vector2[] { new Vector2(left, top), new Vector2(right, top), new Vector2(left, cx), new Vector2(right, cx), new Vector2(left, bottom), new Vector2(right, bottom) };
        }

        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            // Projects p onto the line through a and b and clamps t to [0,1], so points past
            // either end measure to that endpoint. For a = (0,0), b = (10,0) and p = (15,3), t =
            // 1.5 clamps to 1, giving a distance of √34 ≈ 5.83.
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + t * ab);
        }

        // ---- Background Procedural Texture Generators ----

        private static Texture2D CreateOceanTexture(int w, int h)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Clamp keeps bilinear sampling at one edge from picking up pixels of the opposite
            // edge when the map is stretched.
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[w * h];

            Color topCol = new Color32(14, 46, 58, 255);    // Deep kom sea
            Color bottomCol = new Color32(7, 24, 32, 255);  // Night ocean depths
            // Dividing by w - 1 and h - 1 maps the first and last index to exactly 0 and 1, so
            // both cx and cy reach -1 and 1 at the borders.
            float invW = 1.0f / (w - 1);
            float invH = 1.0f / (h - 1);

            for (int y = 0; y < h; y++)
            {
                float ny_norm = y * invH;
                // Rows blend from bottomCol on row 0 to topCol on the last row, so the lighter sea
                // sits at the top.
                Color rowColor = Color.Lerp(bottomCol, topCol, ny_norm);
                float cy = (ny_norm - 0.5f) * 2f; // -1 to 1
                
                for (int x = 0; x < w; x++)
                {
                    float cx = (x * invW - 0.5f) * 2f; // -1 to 1
                    
                    // Smooth radial falloff vignette
                    float falloff = Mathf.Clamp01(1.0f - (cx * cx + cy * cy) * 0.28f);
                    // falloff is 1 at the centre, 0.72 at the middle of each edge and 0.44 in the
                    // corners (1 - 0.28 * 2). Multiplying a Color by a float also scales alpha,
                    // which is why alpha is reset to 1 next.
                    Color c = rowColor * falloff;
                    c.a = 1.0f;

                    // Subtle intersecting parchment map grid lines
                    bool majorH = (y % 48 == 0) || (y == h / 2);
                    // Grid lines fall on indices 0, 48, … 480 and on the centre index 256, which
                    // is not a multiple of 48. Centre lines blend 16% toward BrassLight and the
                    // others 7%.
                    bool majorV = (x % 48 == 0) || (x == w / 2);
                    if (majorH || majorV)
                    {
                        float gridAlpha = (y == h / 2 || x == w / 2) ? 0.16f : 0.07f;
                        c = Color.Lerp(c, BrassLight, gridAlpha);
                    }

                    pixels[y * w + x] = c;
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private static Texture2D CreateCompassRose(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;
            float cy = size * 0.5f;

            // Radii
            float outerR = size * 0.46f;
            // For size 96 the long arms reach 44.16 px, the diagonal arms 30.72 px and the hub
            // 13.44 px.
            float innerR = size * 0.32f;
            float hubR = size * 0.14f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - cx;
                    float dy = y - cy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Atan2 gives 0 along +x and grows counterclockwise with row 0 at the bottom.
                    // Adding 360 to negatives puts every angle in [0, 360).
                    float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                    if (angle < 0f) angle += 360f;

                    // Layers are painted in order, each overwriting the last where it applies:
                    // ring, star arms, hub, then the gold centre.
                    Color pixel = Color.clear;

                    // 1. Outer border ring
                    float ringD = Mathf.Abs(dist - (outerR * 0.72f));
                    // The ring sits at 0.72 * outerR, about 31.8 px for size 96, and its alpha
                    // peaks at 0.45 * 1.2 = 0.54 on the centre line.
                    if (ringD < 1.2f)
                    {
                        pixel = new Color(BrassEdge.r, BrassEdge.g, BrassEdge.b, 0.45f * (1.2f - ringD));
                    }

                    // 2. Draw 8-pointed bold star compass rose
                    for (int i = 0; i < 8; i++)
                    {
                        float targetAngle = i * 45f;
                        // DeltaAngle returns the signed shortest difference, so the arm at 0
                        // degrees also catches angles near 360. At exactly 22.5 degrees off, two
                        // arms qualify and the later i wins.
                        float diff = Mathf.DeltaAngle(angle, targetAngle);
                        if (Mathf.Abs(diff) <= 22.5f)
                        {
                            // Even i (0, 90, 180 and 270 degrees) are the long axis arms, and odd
                            // i are the shorter diagonal arms.
                            float armLen = (i % 2 == 0) ? outerR : innerR;
                            // The width is tan(22.5°) * hubR, about 5.57 px, tapering linearly to
                            // 0 at the arm tip. A long arm at dist 22.08, half of outerR, is about
                            // 2.78 px wide on each side.
                            float halfWidth = Mathf.Tan(22.5f * Mathf.Deg2Rad) * hubR * (1f - dist / armLen);
                            // sin(diff) * dist is the pixel's perpendicular offset from the arm's
                            // axis, compared against the half-width to decide whether it lies on
                            // the arm.
                            float lDist = Mathf.Sin(diff * Mathf.Deg2Rad) * dist;

                            if (dist <= armLen && dist >= hubR * 0.4f && Mathf.Abs(lDist) <= Mathf.Abs(halfWidth))
                            {
                                // Each arm is split along its axis into a lit half and a dark
                                // half. BrassDark * 0.8 also scales alpha, so the dark half of a
                                // diagonal arm is 80% opaque.
                                bool isRight = (diff >= 0f);
                                if (i % 2 == 0)
                                {
                                    pixel = isRight ? ActiveGold : BrassDark;
                                }
                                else
                                {
                                    pixel = isRight ? BrassLight : BrassDark * 0.8f;
                                }
                            }
                        }
                    }

                    // 3. Polished brass hub center
                    if (dist <= hubR)
                    {
                        // The outer 1.5 px of the hub is a BrassLight rim, and inside it the
                        // colour blends from BrassDark at the centre toward BrassEdge.
                        if (dist > hubR - 1.5f)
                        {
                            pixel = BrassLight;
                        }
                        else
                        {
                            pixel = Color.Lerp(BrassDark, BrassEdge, dist / hubR);
                        }
                    }

                    // Add gold hub shine
                    if (dist <= hubR * 0.4f)
                    {
                        // The innermost 0.4 * hubR, about 5.4 px for size 96, is overwritten with
                        // ActiveGold, and this is the same radius below which the arms stop.
                        pixel = ActiveGold;
                    }

                    pixels[y * size + x] = pixel;
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private static Texture2D CreateCardsIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Back card (offset back-left)
                    bool back = (x >= size * 0.22f && x <= size * 0.58f && y >= size * 0.28f && y <= size * 0.82f);
                    // Front card (offset front-right)
                    bool front = (x >= size * 0.4f && x <= size * 0.78f && y >= size * 0.18f && y <= size * 0.72f);

                    // The front card is tested first, so it is drawn over the back card where the
                    // two overlap.
                    if (front)
                    {
                        // Each border band is 0.02 * size thick, about 1.28 px for size 64, inside
                        // the card's rectangle.
                        bool border = (x <= size * 0.42f || x >= size * 0.76f || y <= size * 0.2f || y >= size * 0.7f);
                        pixels[y * size + x] = border ? BrassLight : TextPrimary;
                    }
                    else if (back)
                    {
                        bool border = (x <= size * 0.24f || x >= size * 0.56f || y <= size * 0.3f || y >= size * 0.8f);
                        pixels[y * size + x] = border ? BrassEdge : TextSecondary;
                    }
                    else
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private static Texture2D CreateHistoryIcon(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            float cx = size * 0.5f;
            float cy = size * 0.5f;
            float r = size * 0.34f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy));
                    // The clock face is a band 4.4 px wide centred on radius 0.34 * size, 21.76 px
                    // for size 64.
                    if (Mathf.Abs(dist - r) <= 2.2f)
                    {
                        pixels[y * size + x] = BrassLight;
                    }
                    else
                    {
                        // Clock hands
                        bool horizontalHand = Mathf.Abs(y - cy) <= 1.2f && x >= cx && x <= cx + r * 0.65f;
                        // Both hands start at the centre and are 2.4 px thick. One runs right for
                        // 0.65 * r (about 14.1 px) and one runs up for 0.8 * r (about 17.4 px),
                        // since rows increase upward.
                        bool verticalHand = Mathf.Abs(x - cx) <= 1.2f && y >= cy && y <= cy + r * 0.8f;
                        pixels[y * size + x] = (horizontalHand || verticalHand) ? BrassLight : Color.clear;
                    }
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }
    }
}
