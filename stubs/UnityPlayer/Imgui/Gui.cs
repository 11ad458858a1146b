// Stand-in for Unity's immediate-mode GUI class: controls react to the event being dispatched
// (ImguiHost) and are recorded, not rendered, in the Repaint pass.
namespace UnityEngine
{
    public static class GUI
    {
        public static GUISkin skin => ImguiHost.Skin;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix
        {
            get { return ImguiHost.Matrix; }
            set { ImguiHost.Matrix = value; }
        }

        /// <summary>
        /// Styles are ignored and nothing is drawn: a control only reacts to the dispatched event
        /// and is listed in the Repaint record.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) => ImguiHost.Button(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => ImguiHost.Button(position, content?.text);

        public static void Label(Rect position, string text, GUIStyle style) => ImguiHost.Record("Label", position, text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => ImguiHost.Record("Label", position, content?.text);

        public static void Box(Rect position, string text, GUIStyle style) => ImguiHost.Record("Box", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => ImguiHost.Record("Box", position, content?.text);

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) =>
            ImguiHost.TextField(position, text, maxLength);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) =>
            ImguiHost.HorizontalSlider(position, value, leftValue, rightValue);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) =>
            ImguiHost.HorizontalSlider(position, value, leftValue, rightValue);

        public static void DrawTexture(Rect position, Texture image) => ImguiHost.DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => ImguiHost.DrawTexture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => ImguiHost.DrawTexture(position, image);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) =>
            ImguiHost.DrawTexture(position, image);

        public static void BeginGroup(Rect position) => ImguiHost.BeginGroup(position);
        public static void EndGroup() => ImguiHost.EndFrame();

        /// <summary>
        /// This only clamps the scroll position into the content: unlike Unity, the scroll wheel
        /// and the scrollbars never move the view here.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            ImguiHost.BeginScrollView(position, scrollPosition, viewRect);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) =>
            ImguiHost.BeginScrollView(position, scrollPosition, viewRect);

        public static void EndScrollView() => ImguiHost.EndFrame();
    }
}
