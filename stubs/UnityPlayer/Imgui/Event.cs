// Stand-in for Unity's IMGUI Event. The host queues events with mousePosition in screen space
// (origin top-left, y down); while an event is being dispatched (ImguiHost.BeginEvent) the game
// reads mousePosition in the current GUI space: through the inverse of GUI.matrix and relative to
// the current group / scroll view, as Unity gives it.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Used = 12,
    }

    public sealed class Event
    {
        Vector2 screenPosition;

        public static Event current { get; set; }

        public EventType type { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }

        /// <summary>Set in screen space by the host; read by the game in the current GUI space while dispatched.</summary>
        public Vector2 mousePosition
        {
            get { return ImguiHost.IsDispatching(this) ? ImguiHost.ScreenToGui(screenPosition) : screenPosition; }
            set { screenPosition = value; }
        }

        internal Vector2 screenMousePosition => screenPosition;

        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;

        /// <summary>Marks the event as handled, so later controls ignore it; Repaint cannot be used up.</summary>
        public void Use()
        {
            if (type == EventType.Repaint) return;
            type = EventType.Used;
        }
    }
}
