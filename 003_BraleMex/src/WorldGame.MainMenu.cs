// WorldGame.MainMenu.cs — V1 main menu drawing, fonts lazy-load
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame
    {
        void InitV1Styles()
        {
            // Sets the flag before any style is built, so every later call returns here at once
            // and the GUIStyle fields below are created only once. GUI.skin is read throughout,
            // which Unity allows only from inside OnGUI.
            if (v1StylesReady) return;
            v1StylesReady = true;
            // Called before any V1Theme font, colour or texture is read below.
            V1Theme.EnsureInitialized();

            // Font fallback chain: the theme's sans font first, then the Resources asset, then
            // Unity's built-in legacy runtime font. Every body, input and link style below uses
            // this font.
            v1Font = V1Theme.SansFont ?? Resources.Load<Font>("World/Manrope") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Titles, headings, the counter and the coral-derived buttons use this serif font,
            // which falls back to the sans chain when the theme has no serif font.
            Font serif = V1Theme.SerifFont ?? v1Font;

            v1Title = new GUIStyle(GUI.skin.label)
            {
                font = serif, fontSize = 38, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            v1Title.normal.textColor = V1Theme.TextPrimary;

            // The copy constructor takes every setting from v1Title, including its text colour, so
            // each derived style must set font size, style and colour again. Here the size drops
            // from 38 to 17 and the colour changes to brass.
            v1Subtitle = new GUIStyle(v1Title) { font = serif, fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            v1Subtitle.normal.textColor = V1Theme.BrassLight;

            v1Italic = new GUIStyle(v1Title) { font = serif, fontSize = 17, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleLeft };
            v1Italic.normal.textColor = V1Theme.TextSecondary;

            v1Heading = new GUIStyle(v1Title) { font = serif, fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            v1Heading.normal.textColor = V1Theme.TextPrimary;

            v1Body = new GUIStyle(GUI.skin.label)
            {
                font = v1Font, fontSize = 19, fontStyle = FontStyle.Normal, wordWrap = true, alignment = TextAnchor.MiddleLeft
            };
            v1Body.normal.textColor = V1Theme.TextPrimary;

            // Inherits font, wordWrap and alignment from v1Body, so small text also wraps. Only
            // the size (19 to 15) and the colour change.
            v1Small = new GUIStyle(v1Body) { fontSize = 15 };
            v1Small.normal.textColor = V1Theme.TextSecondary;

            v1Counter = new GUIStyle(GUI.skin.label)
            {
                font = serif, fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            v1Counter.normal.textColor = V1Theme.TextPrimary;

            // A 16 px nine-slice border on every side keeps the texture corners from stretching
            // when a button or panel is resized. v1Panel reuses this same offset.
            RectOffset btnBorder = new RectOffset(16, 16, 16, 16);
            // Base style for the dark, gold and disabled buttons. They copy its serif font,
            // border, padding and centring, and change only the size to 19 and the textures.
            v1BtnCoral = new GUIStyle(GUI.skin.button)
            {
                font = serif, fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                border = btnBorder, padding = new RectOffset(12, 12, 8, 8)
            };
            v1BtnCoral.normal.background = V1Theme.BtnCoralNormal;
            v1BtnCoral.hover.background = V1Theme.BtnCoralHover;
            v1BtnCoral.active.background = V1Theme.BtnCoralActive;
            v1BtnCoral.normal.textColor = V1Theme.TextPrimary;
            v1BtnCoral.hover.textColor = Color.white;

            v1BtnDark = new GUIStyle(v1BtnCoral) { fontSize = 19 };
            v1BtnDark.normal.background = V1Theme.BtnDarkNormal;
            v1BtnDark.hover.background = V1Theme.BtnDarkHover;
            v1BtnDark.active.background = V1Theme.BtnDarkActive;
            v1BtnDark.normal.textColor = V1Theme.TextPrimary;
            v1BtnDark.hover.textColor = Color.white;

            v1BtnGold = new GUIStyle(v1BtnCoral) { fontSize = 19 };
            v1BtnGold.normal.background = V1Theme.BtnGoldNormal;
            v1BtnGold.hover.background = V1Theme.BtnGoldHover;
            v1BtnGold.active.background = V1Theme.BtnGoldActive;
            v1BtnGold.normal.textColor = V1Theme.TextPrimary;
            v1BtnGold.hover.textColor = Color.white;

            // The disabled texture tries the coral-disabled texture first, then the dark menu
            // disabled texture, then the normal dark button texture.
            v1BtnDisabled = new GUIStyle(v1BtnCoral) { fontSize = 19 };
            v1BtnDisabled.normal.background = V1Theme.OdaBtnCoralDisabledTex ?? V1Theme.MenuBtnDarkDisabled ?? V1Theme.BtnDarkNormal;
            // Hover and active reuse the normal texture, so a disabled button shows no change on
            // hover or press.
            v1BtnDisabled.hover.background = v1BtnDisabled.normal.background;
            v1BtnDisabled.active.background = v1BtnDisabled.normal.background;
            v1BtnDisabled.normal.textColor = GameplayLayout.TextDisabled;
            v1BtnDisabled.hover.textColor = GameplayLayout.TextDisabled;

            v1Panel = new GUIStyle(GUI.skin.box)
            {
                border = btnBorder, padding = new RectOffset(16, 16, 16, 16)
            };
            v1Panel.normal.background = V1Theme.PanelMainTex;

            v1PanelRed = new GUIStyle(v1Panel);
            v1PanelRed.normal.background = V1Theme.PanelRedTex;

            v1PanelBlue = new GUIStyle(v1Panel);
            v1PanelBlue.normal.background = V1Theme.PanelBlueTex;

            // The focused state keeps the same background but switches the text to white, so the
            // only cue that the field has focus is the text colour.
            v1InputBox = new GUIStyle(GUI.skin.textField)
            {
                font = v1Font, fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(10, 10, 10, 10), padding = new RectOffset(8, 8, 6, 6)
            };
            v1InputBox.normal.background = V1Theme.InputBoxTex;
            v1InputBox.normal.textColor = V1Theme.TextPrimary;
            v1InputBox.focused.background = V1Theme.InputBoxTex;
            v1InputBox.focused.textColor = Color.white;

            // Menu buttons and cards use a 12 px slice border. The menu choice panel uses 16 px,
            // the same as the V1 panels.
            RectOffset menuBorder = new RectOffset(12, 12, 12, 12);
            RectOffset menuPanelBorder = new RectOffset(16, 16, 16, 16);
            v1MenuTopTitle = new GUIStyle(GUI.skin.label)
            {
                font = v1Font, fontSize = 13, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft
            };
            v1MenuTopTitle.normal.textColor = V1Theme.MenuMetalSub;

            // v1Title.font holds the serif font chosen above, so the menu main title, subtitle and
            // panel title use the serif face at their own sizes.
            v1MenuMainTitle = new GUIStyle(GUI.skin.label)
            {
                font = v1Title.font, fontSize = 58, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft
            };
            v1MenuMainTitle.normal.textColor = V1Theme.MenuTextPrimary;

            v1MenuSubtitle = new GUIStyle(GUI.skin.label)
            {
                font = v1Title.font, fontSize = 19, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft
            };
            v1MenuSubtitle.normal.textColor = V1Theme.MenuMetal;

            v1MenuSlogan = new GUIStyle(GUI.skin.label)
            {
                font = v1Font, fontSize = 19, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft
            };
            v1MenuSlogan.normal.textColor = V1Theme.MenuTextSecondary;

            v1MenuBottomSlogan = new GUIStyle(GUI.skin.label)
            {
                font = v1Font, fontSize = 12, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft
            };
            v1MenuBottomSlogan.normal.textColor = V1Theme.MenuTextMuted;

            v1MenuVersionInfo = new GUIStyle(GUI.skin.label)
            {
                font = v1Font, fontSize = 13, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft
            };
            // A fixed green colour taken from neither theme.
            v1MenuVersionInfo.normal.textColor = new Color32(76, 217, 100, 255);

            // This style sets no font or text colour and has zero padding. It supplies only
            // background textures for normal, hover and active, and any text on it must be drawn
            // separately.
            v1MenuBtnOyna = new GUIStyle(GUI.skin.button)
            {
                border = menuBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter
            };
            v1MenuBtnOyna.normal.background = V1Theme.MenuBtnOynaNormal;
            v1MenuBtnOyna.hover.background = V1Theme.MenuBtnOynaHover;
            v1MenuBtnOyna.active.background = V1Theme.MenuBtnOynaActive;

            v1MenuCardDark = new GUIStyle(GUI.skin.button)
            {
                border = menuBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter
            };
            v1MenuCardDark.normal.background = V1Theme.MenuBtnDarkNormal;
            v1MenuCardDark.hover.background = V1Theme.MenuBtnDarkHover;
            v1MenuCardDark.active.background = V1Theme.MenuBtnDarkActive;

            // Built from the box skin, not the button skin, and only the normal background is set.
            // With no hover or active textures, it does not react to the pointer.
            v1MenuCardDisabled = new GUIStyle(GUI.skin.box)
            {
                border = menuBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter
            };
            v1MenuCardDisabled.normal.background = V1Theme.MenuBtnDarkDisabled;

            v1MenuBtnSmall = new GUIStyle(GUI.skin.button)
            {
                font = v1Font, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter,
                border = menuBorder, padding = new RectOffset(0, 0, 0, 0)
            };
            v1MenuBtnSmall.normal.background = V1Theme.MenuBtnSmallNormal;
            v1MenuBtnSmall.hover.background = V1Theme.MenuBtnSmallHover;
            v1MenuBtnSmall.active.background = V1Theme.MenuBtnSmallActive;
            v1MenuBtnSmall.normal.textColor = V1Theme.MenuTextPrimary;
            v1MenuBtnSmall.hover.textColor = Color.white;

            v1MenuChoicePanel = new GUIStyle(GUI.skin.box)
            {
                border = menuPanelBorder, padding = new RectOffset(16, 16, 16, 16)
            };
            v1MenuChoicePanel.normal.background = V1Theme.MenuPanelTex;

            v1MenuPanelTitle = new GUIStyle(GUI.skin.label)
            {
                font = v1Title.font, fontSize = 24, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft
            };
            v1MenuPanelTitle.normal.textColor = V1Theme.MenuTextPrimary;

            v1MenuPanelSubtitle = new GUIStyle(GUI.skin.label)
            {
                font = v1Font, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft
            };
            v1MenuPanelSubtitle.normal.textColor = new Color32(172, 195, 201, 255);

            v1MenuOptionOnline = new GUIStyle(GUI.skin.button)
            {
                border = menuBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter
            };
            v1MenuOptionOnline.normal.background = V1Theme.MenuOptionOnlineNormal;
            v1MenuOptionOnline.hover.background = V1Theme.MenuOptionOnlineHover;
            v1MenuOptionOnline.active.background = V1Theme.MenuOptionOnlineActive;

            v1MenuOptionDevice = new GUIStyle(GUI.skin.button)
            {
                border = menuBorder, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleCenter
            };
            v1MenuOptionDevice.normal.background = V1Theme.MenuOptionDeviceNormal;
            v1MenuOptionDevice.hover.background = V1Theme.MenuOptionDeviceHover;
            v1MenuOptionDevice.active.background = V1Theme.MenuOptionDeviceActive;

            // All three backgrounds are null and the border is zero, so only the text is drawn,
            // left-aligned like a link. Hover turns the text white.
            v1MenuExitLink = new GUIStyle(GUI.skin.button)
            {
                font = v1Font, fontSize = 15, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft,
                border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0)
            };
            v1MenuExitLink.normal.background = null;
            v1MenuExitLink.hover.background = null;
            v1MenuExitLink.active.background = null;
            v1MenuExitLink.normal.textColor = V1Theme.MenuExitText;
            v1MenuExitLink.hover.textColor = Color.white;

            v1MenuBackLink = new GUIStyle(GUI.skin.button)
            {
                font = v1Font, fontSize = 16, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft,
                border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0)
            };
            v1MenuBackLink.normal.background = null;
            v1MenuBackLink.hover.background = null;
            v1MenuBackLink.active.background = null;
            v1MenuBackLink.normal.textColor = V1Theme.MenuMetal;
            v1MenuBackLink.hover.textColor = Color.white;

            v1MenuSubLink = new GUIStyle(GUI.skin.button)
            {
                font = v1Font, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft,
                border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0)
            };
            v1MenuSubLink.normal.background = null;
            v1MenuSubLink.hover.background = null;
            v1MenuSubLink.active.background = null;
            v1MenuSubLink.normal.textColor = V1Theme.MenuMetal;
            v1MenuSubLink.hover.textColor = Color.white;

            v1MenuNotificationBox = new GUIStyle(GUI.skin.box)
            {
                border = menuBorder, padding = new RectOffset(0, 0, 0, 0)
            };
            // Uses the main menu panel texture when the theme has no notification texture.
            v1MenuNotificationBox.normal.background = V1Theme.MenuNotificationTex ?? V1Theme.MenuPanelTex;

            // Wraps text and adds 16 px of side padding, so long notifications break into lines
            // inside the box, not past its edges.
            v1MenuNotificationText = new GUIStyle(GUI.skin.label)
            {
                font = v1Font, fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter,
                wordWrap = true, padding = new RectOffset(16, 16, 4, 4)
            };
            v1MenuNotificationText.normal.textColor = V1Theme.MenuTextPrimary;
        }

        /// <summary>
        /// Draws the card background as a clickable button, or as a plain box when disabled. It
        /// then lays out the title, optional subtitle and optional right-side icon text over it.
        /// Text styles are built from the parameters on each call; a null titleFont or subFont
        /// falls back to v1Font. It returns true only when the button was clicked and the ignore
        /// window has passed.
        /// </summary>
        bool DrawV1MenuCard(Rect r, string title, string subtitle, GUIStyle bgStyle, Font titleFont, int titleSize, FontStyle titleStyle, Color titleColor, Font subFont, int subSize, FontStyle subStyle, Color subColor, string rightIcon = null, bool enabled = true)
        {
            // While the post-transition ignore window is active, the card is drawn but reports no
            // click.
            bool ignoreClick = Time.unscaledTime < ignoreUiClickUntil;
            // The previous GUI.enabled is saved and restored at the end. The AND means a card
            // inside an already-disabled GUI scope stays disabled even when enabled is true.
            bool oldEnabled = GUI.enabled;
            GUI.enabled = enabled && oldEnabled;
            bool clicked = false;
            // A disabled card goes through GUI.Box, so no click is possible and clicked stays
            // false.
            if (enabled)
                clicked = AtlasGraphics.Button(r, GUIContent.none, bgStyle);
            else
                GUI.Box(r, GUIContent.none, bgStyle);

            // Text keeps 24 px from both edges, and a right icon takes 40 px more. For example, a
            // 400 px card gives a content width of 352, or 312 with an icon.
            float padX = 24f;
            float contentW = r.width - padX * 2f;
            if (!string.IsNullOrEmpty(rightIcon)) contentW -= 40f;

            // With no subtitle, the title is a single line with wordWrap off, centred vertically
            // over the full card height.
            if (string.IsNullOrEmpty(subtitle))
            {
                GUIStyle titleStyleGui = new GUIStyle(GUI.skin.label) { font = titleFont ?? v1Font, fontSize = titleSize, fontStyle = titleStyle, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                titleStyleGui.normal.textColor = titleColor;
                AtlasGraphics.Label(new Rect(r.x + padX, r.y, contentW, r.height), title, titleStyleGui);
            }
            else
            {
                // Each line is given 1.35 times its font size. For titleSize 24 and subSize 14,
                // titleH = round(32.4) = 32, subH = round(18.9) = 19 and blockH = 53. In a 100 px
                // card the block starts 23.5 px down, which centres the title and subtitle pair.
                float titleH = Mathf.Round(titleSize * 1.35f);
                float subH = Mathf.Round(subSize * 1.35f);
                float blockH = titleH + subH + 2f;
                float blockY = r.y + (r.height - blockH) * 0.5f;
                GUIStyle titleStyleGui = new GUIStyle(GUI.skin.label) { font = titleFont ?? v1Font, fontSize = titleSize, fontStyle = titleStyle, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                titleStyleGui.normal.textColor = titleColor;
                AtlasGraphics.Label(new Rect(r.x + padX, blockY, contentW, titleH), title, titleStyleGui);

                GUIStyle subStyleGui = new GUIStyle(GUI.skin.label) { font = subFont ?? v1Font, fontSize = subSize, fontStyle = subStyle, alignment = TextAnchor.MiddleLeft, wordWrap = true };
                subStyleGui.normal.textColor = subColor;
                // The subtitle rect fills what is left below the title, minus a 6 px bottom
                // margin. In the example above it starts 57.5 px down and is 100 - 57.5 - 6 = 36.5
                // px tall, and it wraps within that height.
                AtlasGraphics.Label(new Rect(r.x + padX, blockY + titleH + 2f, contentW, r.height - (blockY + titleH + 2f - r.y) - 6f), subtitle, subStyleGui);
            }

            if (!string.IsNullOrEmpty(rightIcon))
            {
                // The icon string is drawn as 32-size text, centred in a 36 px box that starts 48
                // px from the right edge, leaving a 12 px margin. It uses the title colour.
                GUIStyle iconStyle = new GUIStyle(GUI.skin.label) { font = v1Font, fontSize = 32, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter };
                iconStyle.normal.textColor = titleColor;
                AtlasGraphics.Label(new Rect(r.x + r.width - 48f, r.y, 36f, r.height), rightIcon, iconStyle);
            }

            GUI.enabled = oldEnabled;
            // The click is computed even during the ignore window but not reported, so a click in
            // that window is dropped, not kept for later.
            return clicked && !ignoreClick;
        }

        /// <summary>
        /// The button is always drawn with AtlasGraphics.Button; a disabled state comes only from
        /// GUI.enabled. An optional square icon and a brass divider sit on the left, followed by a
        /// title, or a title over an italic subtitle.
        /// </summary>
        bool DrawV1ButtonCustom(Rect r, string title, string subtitle, Texture2D icon, GUIStyle style, bool enabled = true)
        {
            // During the ignore window the button is drawn and false is returned, the same as in
            // DrawV1MenuCard.
            bool ignoreClick = Time.unscaledTime < ignoreUiClickUntil;
            bool oldEnabled = GUI.enabled;
            GUI.enabled = enabled && oldEnabled;
            // This holds the return value of AtlasGraphics.Button, and outside the ignore window
            // that value is what the method returns.
            bool clicked = AtlasGraphics.Button(r, GUIContent.none, style);

            // The icon is a square 52% of the button height, centred vertically. For a 60 px
            // button it is 31.2 px, and 14.4 px of space sits above and below it.
            float iconSize = r.height * 0.52f;
            float padX = 18f;
            float iconX = r.x + padX;
            float iconY = r.y + (r.height - iconSize) * 0.5f;

            if (icon != null)
            {
                GUI.DrawTexture(new Rect(iconX, iconY, iconSize, iconSize), icon, ScaleMode.ScaleToFit, true);
                // The divider position is measured from r.x, not from the icon's 18 px left edge.
                // With a 31.2 px icon, the icon ends at 49.2, the divider sits at 63.2 and the
                // text starts at 77.2, so there is about 14 px on each side of the divider.
                float dividerX = r.x + iconSize + 32f;
                // The divider is 1 px wide, inset 12 px from the top and bottom, and uses the
                // brass edge colour at 45% alpha.
                Fill(new Rect(dividerX, r.y + 12f, 1f, r.height - 24f), new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f));
            }

            // Without an icon, the text starts 16 px in, and textW leaves a matching 16 px on the
            // right, so it is the width minus 32.
            float textX = icon != null ? r.x + iconSize + 46f : r.x + 16f;
            float textW = r.width - (textX - r.x) - 16f;

            if (string.IsNullOrEmpty(subtitle))
            {
                // The font size is 38% of the height, clamped to 16–22; a 50 px button gives 19.
                // Text is centred when there is no icon and left-aligned beside an icon.
                GUIStyle tStyle = new GUIStyle(v1Body) { alignment = icon != null ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(Mathf.Clamp(r.height * 0.38f, 16f, 22f)), fontStyle = FontStyle.Bold };
                // The colour follows the enabled argument, not the inherited GUI.enabled, so the
                // text looks enabled inside a disabled outer scope while the button cannot be
                // clicked.
                tStyle.normal.textColor = enabled ? V1Theme.TextPrimary : V1Theme.TextMuted;
                AtlasGraphics.Label(new Rect(textX, r.y, textW, r.height), title, tStyle);
            }
            else
            {
                // The title takes the top 52% and is aligned to the bottom of that area, so it
                // sits just above the subtitle. For a 60 px button, titleH is 31.2 and the title
                // font is round(21.6) = 22.
                float titleH = r.height * 0.52f;
                GUIStyle tStyle = new GUIStyle(v1Body) { alignment = TextAnchor.LowerLeft, fontSize = Mathf.RoundToInt(Mathf.Clamp(r.height * 0.36f, 17f, 23f)), fontStyle = FontStyle.Bold };
                tStyle.normal.textColor = enabled ? V1Theme.TextPrimary : V1Theme.TextMuted;
                AtlasGraphics.Label(new Rect(textX, r.y + 4f, textW, titleH), title, tStyle);

                // The subtitle font is 24% of the height, clamped to 13–16; a 60 px button gives
                // 14. Its rect starts 2 px below the title area and leaves a 6 px bottom margin
                // (60 - 31.2 - 6 = 22.8 px tall).
                GUIStyle sStyle = new GUIStyle(v1Small) { alignment = TextAnchor.UpperLeft, fontSize = Mathf.RoundToInt(Mathf.Clamp(r.height * 0.24f, 13f, 16f)), fontStyle = FontStyle.Italic };
                sStyle.normal.textColor = enabled ? V1Theme.TextSecondary : V1Theme.TextMuted;
                AtlasGraphics.Label(new Rect(textX, r.y + titleH + 2f, textW, r.height - titleH - 6f), subtitle, sStyle);
            }

            // GUI.enabled must be restored before returning, or every control drawn after this one
            // would inherit the button's disabled state.
            GUI.enabled = oldEnabled;
            return clicked && !ignoreClick;
        }

        // ─────────────────────────────────────────────────────────────
        // MAIN MENU LAYOUT RECT HELPERS (public static)
        // ─────────────────────────────────────────────────────────────

        public static Rect GetMainMenuOynaRect(float refX = 0f, float refY = 0f)
        {
            // Each static helper in this group only forwards its arguments to the MainMenuLayout
            // method with the matching name. Positions and sizes are defined there, and these
            // helpers can be called without a WorldGame instance.
            return MainMenuLayout.GetOynaRect(refX, refY);
        }
        public static Rect GetMainMenuResumeRect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetResumeRect(refX, refY);
        }
        public static Rect GetMainMenuLocalLinkRect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetLocalLinkRect(refX, refY);
        }
        /// <summary>
        /// The bothExist flag is passed through unchanged for the help, settings, exit and
        /// version-check rects. The caller must supply it, since it defaults to false.
        /// </summary>
        public static Rect GetMainMenuHelpRect(float refX = 0f, float refY = 0f, bool bothExist = false)
        {
            return MainMenuLayout.GetHelpRect(refX, refY, bothExist);
        }
        public static Rect GetMainMenuSettingsRect(float refX = 0f, float refY = 0f, bool bothExist = false)
        {
            return MainMenuLayout.GetSettingsRect(refX, refY, bothExist);
        }
        public static Rect GetMainMenuExitRect(float refX = 0f, float refY = 0f, bool bothExist = false)
        {
            return MainMenuLayout.GetExitRect(refX, refY, bothExist);
        }
        /// <summary>
        /// isAndroid defaults to false and is not taken from IsMobilePlatform here, so a caller
        /// that wants the mobile placement must pass it.
        /// </summary>
        public static Rect GetMainMenuVersionCheckRect(float refX = 0f, float refY = 0f, bool bothExist = false, bool isAndroid = false)
        {
            return MainMenuLayout.GetVersionCheckRect(refX, refY, bothExist, isAndroid);
        }
        public static Rect GetMainMenuNotificationRect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetNotificationRect(refX, refY);
        }
        public static Rect GetMainMenuBottomSloganRect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetBottomSloganRect(refX, refY);
        }
        public static Rect GetMainMenuVersionInfoRect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetVersionInfoRect(refX, refY);
        }
        /// <summary>
        /// The choice-panel helpers, from the panel rect through the back rect, take only refX and
        /// refY, with no bothExist or platform flag.
        /// </summary>
        public static Rect GetMainMenuChoicePanelRect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetChoicePanelRect(refX, refY);
        }
        public static Rect GetMainMenuChoiceTitleRect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetChoiceTitleRect(refX, refY);
        }
        public static Rect GetMainMenuChoiceSubtitleRect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetChoiceSubtitleRect(refX, refY);
        }
        public static Rect GetMainMenuChoiceOption1Rect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetChoiceOption1Rect(refX, refY);
        }
        public static Rect GetMainMenuChoiceOption2Rect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetChoiceOption2Rect(refX, refY);
        }
        public static Rect GetMainMenuChoiceBackRect(float refX = 0f, float refY = 0f)
        {
            return MainMenuLayout.GetChoiceBackRect(refX, refY);
        }

        // Android/Mobile platform check
        public static bool IsMobilePlatform => Application.isMobilePlatform || s_ForceAndroidLayoutForTest;
    }
}
