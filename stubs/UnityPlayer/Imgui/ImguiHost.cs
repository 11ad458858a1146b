// Stand-in for the part of Unity's IMGUI runtime a host drives: the per-event GUI state (GUI.matrix,
// groups, scroll views, hot control, keyboard focus), the mapping of screen positions into GUI
// space, and the list of controls drawn in the last Repaint (nothing is rendered).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    /// <summary>A control drawn in a Repaint: its kind, its visible rect on screen (top-left origin), its text.</summary>
    public sealed class DrawnControl
    {
        public string Kind;
        public Rect ScreenRect;
        public string Text;
        public bool Enabled;
    }

    public static class ImguiHost
    {
        // A group or scroll view: where its GUI-space origin lies and what part of the screen it shows.
        struct Frame
        {
            public Vector2 Origin;
            public Rect Clip;
        }

        static readonly Rect Unclipped = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);
        static readonly DrawnControl[] NoControls = new DrawnControl[0];
        static readonly List<Frame> frames = new List<Frame>();
        static readonly StringBuilder pendingText = new StringBuilder();
        static Event dispatching;
        static EventType dispatchType;
        static int controlCount, textFieldCount;
        static int hotControl;
        static Rect hotRect;
        static int focusedField = -1;
        static bool focusClaimed, focusedFieldDrawn;
        static List<DrawnControl> drawing;
        static IReadOnlyList<DrawnControl> lastRepaint = NoControls;
        static GUISkin skin;
        static bool warnedNullTexture;

        /// <summary>Forgets all GUI state: hot control, focus, typed text, the last Repaint, the skin.</summary>
        public static void Reset()
        {
            pendingText.Clear();
            Event.current = null;
            Matrix = Matrix4x4.identity;
            hotControl = 0;
            focusedField = -1;
            lastRepaint = NoControls;
            skin = null;
            GUIStyle.ResetNone();
            GUI.enabled = true;
            GUI.color = Color.white;
            warnedNullTexture = false;
        }

        /// <summary>Starts dispatching e (mousePosition in screen space) to OnGUI: fresh GUI state for the event.</summary>
        public static void BeginEvent(Event e)
        {
            dispatching = e;
            dispatchType = e.type;
            Event.current = e;
            Matrix = Matrix4x4.identity;
            frames.Clear();
            GUI.enabled = true;
            GUI.color = Color.white;
            controlCount = textFieldCount = 0;
            focusClaimed = focusedFieldDrawn = false;
            drawing = dispatchType == EventType.Repaint ? new List<DrawnControl>() : null;
        }

        public static void EndEvent()
        {
            // A release always ends a press, whichever control (if any) took it.
            if (dispatchType == EventType.MouseUp) hotControl = 0;
            // A press that no text field took moves the keyboard focus away from all of them.
            if (dispatchType == EventType.MouseDown && !focusClaimed) focusedField = -1;
            if (drawing != null)
            {
                lastRepaint = drawing.AsReadOnly();
                // Typed text waits only while a focused field is on screen.
                if (!focusedFieldDrawn) pendingText.Clear();
            }
            drawing = null;
            dispatching = null;
        }

        public static IReadOnlyList<DrawnControl> LastRepaint => lastRepaint;

        /// <summary>Finds the button whose own text, or a Label/Box drawn inside its rect, contains text
        /// (case-insensitive, Turkish-safe); prefers one whose whole text is text, then an enabled one,
        /// then the smallest.</summary>
        public static bool TryFindButton(string text, out Rect screenRect)
        {
            screenRect = default(Rect);
            string needle = Fold(text).Trim();
            if (needle.Length == 0) return false;
            var controls = lastRepaint;
            DrawnControl best = null;
            bool bestExact = false;
            foreach (var button in controls)
            {
                if (button.Kind != "Button") continue;
                int match = Match(button.Text, needle);
                foreach (var c in controls)
                    if ((c.Kind == "Label" || c.Kind == "Box") && button.ScreenRect.Contains(c.ScreenRect.center))
                        match = Math.Max(match, Match(c.Text, needle));
                if (match == 0) continue;
                bool exact = match == 2;
                if (best == null || (exact && !bestExact) || (exact == bestExact &&
                    ((button.Enabled && !best.Enabled) || (button.Enabled == best.Enabled && Area(button.ScreenRect) < Area(best.ScreenRect)))))
                {
                    best = button;
                    bestExact = exact;
                }
            }
            if (best == null) return false;
            screenRect = best.ScreenRect;
            return true;
        }

        // 2: the whole text, 1: part of it, 0: no match.
        static int Match(string text, string needle)
        {
            string folded = Fold(text).Trim();
            return folded == needle ? 2 : folded.Contains(needle) ? 1 : 0;
        }

        /// <summary>Queues typed characters for the text field that has keyboard focus ('\b' deletes one).</summary>
        public static void TypeText(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            pendingText.Append(s);
        }

        static float Area(Rect r) => r.width * r.height;

        static string Fold(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '\u0307') continue;
                sb.Append(ch == 'I' || ch == '\u0130' || ch == '\u0131' ? 'i' : char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        // ---- GUI space ----

        internal static bool IsDispatching(Event e) => ReferenceEquals(e, dispatching);

        internal static GUISkin Skin => skin ?? (skin = new GUISkin());

        internal static Matrix4x4 Matrix { get; set; } = Matrix4x4.identity;

        static Vector2 Origin => frames.Count > 0 ? frames[frames.Count - 1].Origin : Vector2.zero;
        static Rect Clip => frames.Count > 0 ? frames[frames.Count - 1].Clip : Unclipped;

        // GUI.matrix maps the GUI plane (z = 0) onto the screen; a singular matrix maps every point to the origin.
        internal static Vector2 ScreenToGui(Vector2 screen)
        {
            Matrix4x4 m = Matrix;
            float det = m.m00 * m.m11 - m.m01 * m.m10, dx = screen.x - m.m03, dy = screen.y - m.m13;
            Vector2 p = det != 0f ? new Vector2((m.m11 * dx - m.m01 * dy) / det, (m.m00 * dy - m.m10 * dx) / det) : Vector2.zero;
            return p - Origin;
        }

        static Vector2 GuiToScreen(Vector2 gui)
        {
            Vector2 g = gui + Origin;
            Matrix4x4 m = Matrix;
            return new Vector2(m.m00 * g.x + m.m01 * g.y + m.m03, m.m10 * g.x + m.m11 * g.y + m.m13);
        }

        static Rect ToScreen(Rect r)
        {
            Vector2 a = GuiToScreen(new Vector2(r.x, r.y)), b = GuiToScreen(new Vector2(r.xMax, r.y));
            Vector2 c = GuiToScreen(new Vector2(r.x, r.yMax)), d = GuiToScreen(new Vector2(r.xMax, r.yMax));
            float x0 = Mathf.Min(a.x, b.x, c.x, d.x), y0 = Mathf.Min(a.y, b.y, c.y, d.y);
            float x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.x, b.x), y0 = Math.Max(a.y, b.y);
            float x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        // The pointer is over r (in the current GUI space) and inside what the enclosing groups show.
        static bool Hit(Event e, Rect r) =>
            r.Contains(ScreenToGui(e.screenMousePosition)) && Clip.Contains(e.screenMousePosition);

        static Event ActiveEvent => GUI.enabled ? dispatching : null;

        internal static void Record(string kind, Rect r, string text)
        {
            if (drawing == null) return;
            Rect visible = Intersect(Clip, ToScreen(r));
            if (visible.width <= 0f || visible.height <= 0f) return;
            drawing.Add(new DrawnControl { Kind = kind, ScreenRect = visible, Text = text ?? "", Enabled = GUI.enabled });
        }

        /// <summary>
        /// A control counts as hot by its place in the call order or, if that place shifted between
        /// events, by an identical screen rect; Unity keys the hot control by its control ID alone.
        /// </summary>
        static bool IsHot(int id, Rect screen) => hotControl != 0 && (hotControl == id || hotRect.Equals(screen));

        // ---- controls ----

        internal static void DrawTexture(Rect r, Texture image)
        {
            if (image == null)
            {
                if (!warnedNullTexture && dispatchType == EventType.Repaint)
                {
                    warnedNullTexture = true;
                    Debug.LogWarning("null texture passed to GUI.DrawTexture");
                }
                return;
            }
            Record("DrawTexture", r, "");
        }

        internal static bool Button(Rect r, string text)
        {
            int id = ++controlCount;
            Rect screen = ToScreen(r);
            bool clicked = false;
            Event e = ActiveEvent;
            if (e != null)
            {
                switch (e.type)
                {
                    case EventType.MouseDown:
                        if (Hit(e, r)) { hotControl = id; hotRect = screen; e.Use(); }
                        break;
                    case EventType.MouseDrag:
                        if (IsHot(id, screen)) e.Use();
                        break;
                    case EventType.MouseUp:
                        if (IsHot(id, screen)) { clicked = Hit(e, r); e.Use(); }
                        break;
                }
            }
            Record("Button", r, text);
            return clicked;
        }

        internal static string TextField(Rect r, string text, int maxLength)
        {
            int field = textFieldCount++;
            ++controlCount;
            text = text ?? "";
            Event e = ActiveEvent;
            if (e != null)
            {
                if (e.type == EventType.MouseDown && Hit(e, r)) { focusedField = field; focusClaimed = true; e.Use(); }
                if (focusedField == field)
                {
                    focusedFieldDrawn |= drawing != null;
                    // Characters come from the TypeText queue rather than from KeyDown events as
                    // in Unity; they are applied on whichever event next reaches the focused
                    // field, and then the queue is emptied.
                    text = Type(text, pendingText.ToString(), maxLength);
                    pendingText.Clear();
                    if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Backspace) { text = Type(text, "\b", maxLength); e.Use(); }
                }
            }
            Record("TextField", r, text);
            return text;
        }

        /// <summary>
        /// There is no caret or selection: characters are only appended at the end and '\b' removes
        /// the last one, whereas Unity's text field inserts and deletes at the cursor and handles
        /// Delete, the arrow keys and selection.
        /// </summary>
        static string Type(string text, string typed, int maxLength)
        {
            if (typed.Length == 0) return text;
            var sb = new StringBuilder(text);
            foreach (char ch in typed)
            {
                if (ch == '\b') { if (sb.Length > 0) sb.Length--; }
                else if (maxLength <= 0 || sb.Length < maxLength) sb.Append(ch);
            }
            return sb.ToString();
        }

        internal static float HorizontalSlider(Rect r, float value, float leftValue, float rightValue)
        {
            int id = ++controlCount;
            Rect screen = ToScreen(r);
            Event e = ActiveEvent;
            if (e != null)
            {
                switch (e.type)
                {
                    case EventType.MouseDown:
                        if (Hit(e, r)) { hotControl = id; hotRect = screen; value = SliderValue(e, r, leftValue, rightValue); e.Use(); }
                        break;
                    case EventType.MouseDrag:
                        if (IsHot(id, screen)) { value = SliderValue(e, r, leftValue, rightValue); e.Use(); }
                        break;
                    case EventType.MouseUp:
                        if (IsHot(id, screen)) e.Use();
                        break;
                }
            }
            Record("HorizontalSlider", r, value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }

        static float SliderValue(Event e, Rect r, float leftValue, float rightValue)
        {
            float t = r.width > 0f ? Mathf.Clamp01((ScreenToGui(e.screenMousePosition).x - r.x) / r.width) : 0f;
            return leftValue + (rightValue - leftValue) * t;
        }

        internal static void BeginGroup(Rect r)
        {
            frames.Add(new Frame { Origin = Origin + r.position, Clip = Intersect(Clip, ToScreen(r)) });
        }

        internal static void EndFrame()
        {
            if (frames.Count > 0) frames.RemoveAt(frames.Count - 1);
        }

        internal static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect viewRect)
        {
            float maxX = Math.Max(0f, viewRect.width - position.width), maxY = Math.Max(0f, viewRect.height - position.height);
            scroll = new Vector2(Mathf.Clamp(scroll.x, 0f, maxX), Mathf.Clamp(scroll.y, 0f, maxY));
            frames.Add(new Frame { Origin = Origin + position.position - scroll, Clip = Intersect(Clip, ToScreen(position)) });
            return scroll;
        }
    }
}
