/*
 * Handles the horizontal wrap of a 2200×1110 map and turns finger contacts into map gestures.
 * MapTopology treats any step wider than half the map between consecutive points as a crossing of
 * the wrap seam. It unwraps such routes into continuous x values and splits them into segments
 * clipped to the map bounds for each wrapped copy. MapTouchGesture is a per-frame state machine:
 * Step receives the current contacts each frame and returns pan, zoom or tap results, keeping its
 * session until no fingers remain or Cancel is called.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace BraleMex
{
    public struct MapSegment { public Vector2 from, to; public MapSegment(Vector2 from, Vector2 to) { this.from=from; this.to=to; } }
    public static class MapTopology
    {
        public const float Width = 2200f, Height = 1110f;
        public static bool CrossesSeam(Vector2[] points)
        { for (int i=1;i<points.Length;i++) if (Mathf.Abs(points[i].x-points[i-1].x) > Width/2) return true; return false; }
        public static Vector2[] Unwrap(Vector2[] points)
        {
            Vector2[] result=(Vector2[])points.Clone();
            // Each point is shifted by whole widths relative to the already shifted point before
            // it, so no step exceeds half a width: x 2150 then 50 becomes 2150 then 2250. The
            // input array is cloned, not modified.
            for (int i=1;i<result.Length;i++) { while (result[i].x-result[i-1].x>Width/2) result[i].x-=Width; while (result[i-1].x-result[i].x>Width/2) result[i].x+=Width; }
            return result;
        }
        public static Vector2 Wrap(Vector2 point) => new Vector2(Mathf.Repeat(point.x,Width),point.y);
        public static MapSegment[] Segments(Vector2[] points)
        {
            Vector2[] unwrapped=Unwrap(points); List<MapSegment> result=new List<MapSegment>();
            Rect bounds=new Rect(0,0,Width,Height);
            for (int i=1;i<unwrapped.Length;i++)
            {
                Vector2 a=unwrapped[i-1],b=unwrapped[i];
                // The copy range covers each shift that could bring the segment into 0..Width. For
                // x 2150 to 2250, start is −2 and end is 1; copy 0 yields 2150–2200 and copy −1
                // yields 0–50 after clipping.
                int start=Mathf.FloorToInt((-Mathf.Max(a.x,b.x))/Width),
                    end=Mathf.CeilToInt((Width-Mathf.Min(a.x,b.x))/Width);
                for (int copy=start;copy<=end;copy++)
                {
                    Vector2 shiftedA=a+Vector2.right*(copy*Width), shiftedB=b+Vector2.right*(copy*Width);
                    // Clipping also limits y to 0..Height, and pieces 0.001 long or shorter are
                    // dropped.
                    if (MapCoordinates.ClipLine(ref shiftedA,ref shiftedB,bounds) && Vector2.Distance(shiftedA,shiftedB)>0.001f)
                        result.Add(new MapSegment(shiftedA,shiftedB));
                }
            }
            return result.ToArray();
        }
    }

    /// <summary>Pure touch policy: a contiguous stationary one-finger tap may inspect; otherwise one pan or pinch action is claimed.</summary>
    public class MapTouchGesture
    {
        /// <summary>
        /// claimed is decided once per session by canStart at the first touch; moved and multi each
        /// rule out a tap.
        /// </summary>
        private bool session,claimed,moved,multi,pinching;
        private int finger;
        private Vector2 origin,last,pinchCenter;
        private float pinchDistance;
        private int pinchFirst,pinchSecond;

        public void Cancel() { session=claimed=moved=multi=pinching=false; }
        public MapGestureChange Step(MapContact[] contacts, System.Func<Vector2,bool> canStart, float threshold=7)
        {
            // An empty contact array ends any session; a zoomFactor of 1 means no zoom.
            MapGestureChange result=new MapGestureChange{zoomFactor=1}; if (contacts==null || contacts.Length==0){Cancel();return result;}
            MapContact[] active=contacts.Where(c=>!c.ended && !c.cancelled).OrderBy(c=>c.id).ToArray();
            if (!session)
            {
                MapContact[] began=active.Where(c=>c.began).ToArray(); if (began.Length==0) return result;
                // The session follows the lowest-id finger that began this frame.
                MapContact first=began[0]; session=true; claimed=canStart(first.position); finger=first.id; origin=last=first.position; moved=multi=pinching=false;
            }
            // An unclaimed session consumes nothing and only waits until no active contacts
            // remain.
            result.consumed=claimed; if (!claimed){ if (active.Length==0) Cancel(); return result; }
            if (contacts.Any(c=>c.cancelled)) moved=true;
            if (active.Length>=2)
            {
                // A finger outside the allowed area stops the pinch for this frame and rules out a
                // tap.
                if (active.Any(c=>!canStart(c.position))){moved=multi=true;pinching=false;return result;}
                MapContact first=active[0],second=active[1];
                Vector2 center=(first.position+second.position)/2; float distance=Vector2.Distance(first.position,second.position);
                if (pinching && pinchFirst==first.id && pinchSecond==second.id)
                {
                    // Zoom is emitted only when the same two fingers were already pinching, and it
                    // is relative to the last frame: distance 100 to 120 gives 1.2. Factors clamp
                    // to 0.5..2, and distances of 10 or less give 1.
                    result.zoomFactor=pinchDistance>10 && distance>10 ? Mathf.Clamp(distance/pinchDistance,0.5f,2) : 1;
                    result.zoomAnchor=pinchCenter; result.panDelta=center-pinchCenter;
                }
                pinching=multi=moved=true; pinchFirst=first.id; pinchSecond=second.id; pinchCenter=center; pinchDistance=distance; return result;
            }
            if (active.Length==1)
            {
                MapContact contact=active[0];
                // After a pinch or a finger switch, the position is rebaselined without any pan so
                // the view does not jump.
                if (pinching || finger!=contact.id){ pinching=false; finger=contact.id; last=contact.position; moved=multi=true; return result; }
                bool wasMoving=moved; if (Vector2.Distance(origin,contact.position)>threshold) moved=true;
                // The first moving frame measures from origin so the 7-pixel dead zone is not
                // lost; later frames measure from last.
                if (moved) result.panDelta=contact.position-(wasMoving ? last : origin);
                last=contact.position; return result;
            }
            MapContact last_contact=contacts.FirstOrDefault(c=>c.id==finger);
            // A tap needs the original finger to lift rather than be cancelled, with no movement
            // past the threshold, no second finger, and a release point that canStart accepts.
            if (!moved && !multi && last_contact.ended && !last_contact.cancelled && canStart(last_contact.position)){result.tap=true;result.tapPosition=last_contact.position;}
            Cancel(); return result;
        }
    }
}
