/*
 * Gives fixed pixel rectangles for the mobile game screen, anchored to the screen width w or
 * height h. The board fills the middle, the amount and action controls sit in a 92-pixel row 20
 * pixels above the bottom, and the zoom and fit controls sit at the top right.
 */
using UnityEngine;

namespace BraleMex
{
    public static class AtlasMobileLayout
    {
        public static Rect Board(float w, float h)
        { return new Rect(132, 112, w - 148, h - 304); }

        public static Rect Action(float w, float h)
        { return new Rect(w - 352, h - 112, 332, 92); }

        public static Rect Next(float w, float h)
        { return new Rect(w - 652, h - 112, 280, 92); }

        public static Rect Minus(float h)
        { return new Rect(152, h - 112, 92, 92); }

        public static Rect Amount(float h)
        { return new Rect(254, h - 112, 120, 92); }

        public static Rect Plus(float h)
        { return new Rect(384, h - 112, 92, 92); }

        public static Rect All(float h)
        { return new Rect(488, h - 112, 132, 92); }

        public static Rect ZoomOut(float w)
        { return new Rect(w - 228, 120, 92, 92); }

        public static Rect ZoomIn(float w)
        { return new Rect(w - 120, 120, 92, 92); }

        public static Rect Fit(float w)
        { return new Rect(w - 426, 120, 180, 92); }

        public static bool MapControlContains(float w, Vector2 point)
        {
            return ZoomOut(w).Contains(point) || ZoomIn(w).Contains(point) || Fit(w).Contains(point);
        }
    }
}
