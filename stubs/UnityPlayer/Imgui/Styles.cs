// Stand-in for Unity's IMGUI styling types (GUIContent, GUISkin, GUIStyle, GUIStyleState, GUIUtility
// and the style enums). Nothing is drawn; styles hold data, and GUIStyle measures text by a fixed,
// deterministic rule: a character is 0.55 x fontSize wide, a line is 1.2 x fontSize high.
using System;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6 }

    public enum TextClipping { Overflow = 0, Clip = 1, Ellipsis = 2 }

    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2 }

    public class GUIContent
    {
        static readonly GUIContent empty = new GUIContent("");

        public GUIContent(string text) { this.text = text; }
        /// <summary>
        /// The tooltip argument is dropped here, unlike Unity's GUIContent, which keeps it in its
        /// tooltip property.
        /// </summary>
        public GUIContent(string text, string tooltip) : this(text) { }

        public static GUIContent none => empty;

        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        internal const float CharWidth = 0.55f, LineFactor = 1.2f;
        internal const int DefaultFontSize = 13;
        static GUIStyle noneStyle;

        internal GUIStyle()
        {
            normal = new GUIStyleState();
            hover = new GUIStyleState();
            active = new GUIStyleState();
            focused = new GUIStyleState();
            padding = new RectOffset();
            border = new RectOffset();
        }

        /// <summary>A deep copy: the states and offsets are new objects, so changing the copy leaves the original.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) other = none;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            padding = other.padding.Copy();
            border = other.border.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }

        public static GUIStyle none => noneStyle ?? (noneStyle = new GUIStyle());

        internal static void ResetNone() { noneStyle = null; }

        public GUIStyleState normal { get; set; }
        public GUIStyleState hover { get; }
        public GUIStyleState active { get; }
        public GUIStyleState focused { get; }
        public RectOffset padding { get; set; }
        public RectOffset border { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        int EffectiveFontSize => fontSize > 0 ? fontSize : DefaultFontSize;
        float CharAdvance => EffectiveFontSize * CharWidth;

        public float lineHeight => (float)Math.Round(EffectiveFontSize * LineFactor);

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            float w = longest * CharAdvance + padding.horizontal;
            float h = lines.Length * lineHeight + padding.vertical;
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            int count = 0;
            float available = width - padding.horizontal;
            foreach (string line in Lines(content)) count += wordWrap ? WrappedLineCount(line, available) : 1;
            return count * lineHeight + padding.vertical;
        }

        static string[] Lines(GUIContent content)
        {
            string text = content == null ? null : content.text;
            return (text ?? "").Replace("\r\n", "\n").Split('\n');
        }

        // Greedy word wrap; a word longer than the line is broken across lines.
        int WrappedLineCount(string line, float available)
        {
            int perLine = Math.Max(1, (int)Math.Floor(available / CharAdvance));
            int lines = 1, used = 0;
            foreach (string word in line.Split(' '))
            {
                int len = word.Length;
                int needed = used == 0 ? len : used + 1 + len;
                if (needed <= perLine) { used = needed; continue; }
                if (used > 0) { lines++; used = 0; }
                while (len > perLine) { lines++; len -= perLine; }
                used = len;
            }
            return lines;
        }
    }

    public sealed class GUISkin
    {
        internal GUISkin()
        {
            var text = new Color(0.9f, 0.9f, 0.9f, 1f);
            label = Style(text, TextAnchor.UpperLeft, new RectOffset(2, 2, 1, 2), true);
            button = Style(text, TextAnchor.MiddleCenter, new RectOffset(6, 6, 3, 3), false);
            box = Style(text, TextAnchor.UpperCenter, new RectOffset(4, 4, 4, 4), false);
            textField = Style(text, TextAnchor.UpperLeft, new RectOffset(3, 3, 1, 2), false);
            horizontalSlider = Style(text, TextAnchor.UpperLeft, new RectOffset(-1, -1, 0, 0), false);
            horizontalSliderThumb = Style(text, TextAnchor.UpperLeft, new RectOffset(7, 7, 0, 0), false);
        }

        static GUIStyle Style(Color textColor, TextAnchor alignment, RectOffset padding, bool wordWrap)
        {
            var s = new GUIStyle { alignment = alignment, padding = padding, wordWrap = wordWrap };
            foreach (var state in new[] { s.normal, s.hover, s.active, s.focused }) state.textColor = textColor;
            return s;
        }

        public GUIStyle label { get; }
        public GUIStyle button { get; }
        public GUIStyle box { get; }
        public GUIStyle textField { get; }
        public GUIStyle horizontalSlider { get; }
        public GUIStyle horizontalSliderThumb { get; }
    }

    public class GUIUtility
    {
        static string copyBuffer = "";

        /// <summary>A process-wide clipboard (there is no system clipboard here).</summary>
        public static string systemCopyBuffer
        {
            get { return copyBuffer; }
            set { copyBuffer = value ?? ""; }
        }
    }
}
