/*
 * Converts pointer positions to map coordinates, fits and pans the map view inside its drawing
 * area, and picks the region nearest a pointer. MapNavigation.View returns the map's rectangle in
 * area-local pixels for a given zoom and pan; ClampPan, ZoomAt and Focus all build on it. Pixel
 * and MapPicking take such a view rectangle and derive their scale from its width. ClipLine is a
 * Liang–Barsky clipper that cuts a segment to a rectangle.
 */
using System.Linq;
using UnityEngine;

namespace BraleMex
{
    public static class MapCoordinates
    {
        private static bool Edge(float p, float q, ref float start, ref float end)
        {
            // Narrows the [start, end] parameter range for one boundary. When p is near zero the
            // segment runs parallel to that boundary and is kept only if q ≥ 0, that is, if it
            // lies on the inner side.
            if (Mathf.Abs(p) < 0.00001f) return q >= 0; float r = q / p;
            if (p < 0) { if (r > end) return false; start = Mathf.Max(start, r); }
            else { if (r < start) return false; end = Mathf.Min(end, r); }
            return true;
        }
        public static bool ClipLine(ref Vector2 from, ref Vector2 to, Rect bounds)
        {
            Vector2 d = to - from; float a = 0, b = 1;
            if (!Edge(-d.x, from.x - bounds.xMin, ref a, ref b) || !Edge(d.x, bounds.xMax - from.x, ref a, ref b) ||
                !Edge(-d.y, from.y - bounds.yMin, ref a, ref b) || !Edge(d.y, bounds.yMax - from.y, ref a, ref b)) return false;
            // to is computed first because it needs the original from; on a false return neither
            // endpoint changes.
            to = from + d * b; from += d * a; return true;
        }
        public static Vector2 Pixel(Rect area, Rect view, Vector2 pointer)
        {
            // Scale is the view width over the 2200-unit map width: a 1100-wide view gives 0.5, so
            // a pointer 300 pixels right of the view's left edge maps to x 600. An empty view
            // returns (−1, −1).
            if (view.width <= 0) return new Vector2(-1, -1); float scale = view.width / MapTopology.Width;
            return (pointer - area.position - view.position) / scale;
        }
    }

    public static class MapNavigation
    {
        public static Rect View(Rect area, float zoom, Vector2 pan)
        {
            // Fits the map into the area minus 25 and 30 pixels of margin, then centers it and
            // adds pan. An area of 1125×585 gives scale 0.5, and at zoom 2 a 2200×1110 view at x
            // −537.5.
            float baseScale = Mathf.Min(Mathf.Max(1,area.width-25)/MapTopology.Width, Mathf.Max(1,area.height-30)/MapTopology.Height), width = MapTopology.Width*baseScale*zoom, height = MapTopology.Height*baseScale*zoom;
            return new Rect((area.width-width)/2+pan.x,(area.height-height)/2+pan.y,width,height);
        }
        public static Vector2 ClampPan(Rect area, float zoom, Vector2 pan)
        {
            Rect view = View(area,zoom,Vector2.zero);
            // Pan may move at most half the overflow each way, 537.5 and 262.5 in that example;
            // when the view is smaller than the area the limit is 0 and the map stays centered.
            float x = Mathf.Max(0,(view.width-area.width)/2), y = Mathf.Max(0,(view.height-area.height)/2);
            return new Vector2(Mathf.Clamp(pan.x,-x,x), Mathf.Clamp(pan.y,-y,y));
        }
        public static void ZoomAt(Rect area, Vector2 localAnchor, float requestedZoom, ref float zoom, ref Vector2 pan)
        {
            // Keeps the anchor over the same map point by reapplying its fraction within the old
            // view to the new view and letting pan absorb the difference. Zoom clamps to 1..5, and
            // the final ClampPan can let the anchor drift near the edges.
            Rect before = View(area,zoom,pan); Vector2 point = new Vector2((localAnchor.x-before.x)/before.width,(localAnchor.y-before.y)/before.height);
            zoom = Mathf.Clamp(requestedZoom,1,5); Rect after = View(area,zoom,pan);
            pan += localAnchor-new Vector2(after.x+point.x*after.width,after.y+point.y*after.height); pan = ClampPan(area,zoom,pan);
        }
        public static void Focus(Rect area, Vector2[] points, ref float zoom, ref Vector2 pan)
        {
            if (points == null || points.Length == 0) return;
            float left=points.Min(p=>p.x),right=points.Max(p=>p.x),top=points.Min(p=>p.y),bottom=points.Max(p=>p.y);
            // Zoom fits the points' bounding box (at least 120×100 map units, plus 80 pixels) into
            // the area less 100 and 200 pixels, capped at 2.4 and clamped to 1..5.
            float baseScale=View(area,1,Vector2.zero).width/MapTopology.Width; zoom=Mathf.Clamp(Mathf.Min(2.4f,(area.width-100)/(Mathf.Max(120,right-left)*baseScale+80),(area.height-200)/(Mathf.Max(100,bottom-top)*baseScale+80)),1,5);
            Vector2 center=new Vector2((left+right)/2,(top+bottom)/2); float final=View(area,zoom,Vector2.zero).width/MapTopology.Width;
            // 1100 and 555 are half the map size, so this moves the box center to the view center,
            // offset 20 pixels downward.
            pan=ClampPan(area,zoom,new Vector2((1100-center.x)*final,(555-center.y)*final+20));
        }
    }

    /// <summary>Picks the nearest visible region center within a zoom-dependent radius.</summary>
    public static class MapPicking
    {
        public static int Counter(WorldMap map, Rect view, Vector2 areaSize, float zoom, Vector2 point, bool touchFallback = false)
        {
            float s = view.width / MapTopology.Width;
            // Touch uses a fixed 32-pixel radius; otherwise the radius grows with zoom, from 17 at
            // zoom 1 to a cap of 27 reached near zoom 1.77.
            float maxDistance = touchFallback
                ? 32f
                : Mathf.Clamp(13f * zoom, 11f, 23f) + 4f;
            // Centers within 16 pixels of the area's edge cannot be picked.
            Rect viewport = new Rect(16f, 16f, areaSize.x - 32f, areaSize.y - 32f);
            int best = -1;
            float bestD = maxDistance * maxDistance;
            foreach (Region r in map.regions)
            {
                Vector2 center = view.position + new Vector2(r.cx, r.cy) * s;
                if (!viewport.Contains(center)) continue;
                float d = (point - center).sqrMagnitude;
                // Squared distances avoid square roots; on a near tie the higher id wins, and −1
                // is returned when no center is in range.
                if (d < bestD || (Mathf.Approximately(d, bestD) && r.id > best)) { best = r.id; bestD = d; }
            }
            return best;
        }
    }
}
