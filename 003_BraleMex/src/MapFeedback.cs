/*
 * Holds one animated map event and computes where its marker is drawn over time. The timer starts
 * once started is set to a time at or above zero. Active and Progress read that time against the
 * same clock, and both position methods ease progress with SmoothStep over the 1.6-second
 * duration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BraleMex
{
    public class MapFeedback
    {
        public const float Duration = 1.6f;
        public readonly int source;
        public readonly int target;
        public readonly int count;
        public readonly int owner;
        public readonly int previousOwner;
        public readonly FeedbackKind kind;
        private readonly int[] route;
        public IReadOnlyList<int> Route { get; }
        public float started = -1f;

        public MapFeedback(int source, int target, int count, int owner, int previousOwner, FeedbackKind kind, int[] path = null)
        {
            this.source = source;
            this.target = target;
            this.count = count;
            this.owner = owner;
            this.previousOwner = previousOwner;
            this.kind = kind;
            // The path is copied so later changes to the caller's array cannot alter Route; with
            // no path, an event whose source equals its target gets a one-point route.
            route = path != null ? (int[])path.Clone() : source == target ? new[] { source } : new[] { source, target };
            Route = Array.AsReadOnly(route);
        }

        public bool Active(float now) => started >= 0f && now - started < Duration;
        /// <summary>
        /// 0 before started is set, rising to 1 once Duration has passed.
        /// </summary>
        public float Progress(float now) => started < 0f ? 0f : Mathf.Clamp01((now - started) / Duration);

        public Vector2 Position(Vector2 from, Vector2 to, float now)
        {
            float t = Mathf.SmoothStep(0f, 1f, Progress(now));
            // Subtracts up to 16 from y, peaking mid-flight where sin(π/2) = 1.
            return Vector2.Lerp(from, to, t) + Vector2.up * (-Mathf.Sin(t * Mathf.PI) * 16f);
        }

        /// <summary>Moves the marker continuously along an unwrapped route.</summary>
        public Vector2 PositionOnPath(Vector2[] points, float now, float arcHeight = 12f)
        {
            if (points == null || points.Length == 0) return Vector2.zero;
            if (points.Length == 1) return points[0];
            float total = 0f;
            for (int i = 1; i < points.Length; i++) total += Vector2.Distance(points[i - 1], points[i]);
            if (total < 0.001f) return points[points.Length - 1];
            // Distance is spread over the whole route, and each segment gets its own hop. Points
            // (0,0), (100,0), (100,100) at eased progress 0.75 reach (100,50), lifted 12 to
            // (100,38).
            float travelled = total * Mathf.SmoothStep(0f, 1f, Progress(now));
            for (int i = 1; i < points.Length; i++)
            {
                float length = Vector2.Distance(points[i - 1], points[i]);
                // Zero-length segments are skipped, so a repeated point never causes a division by
                // zero.
                if (length < 0.001f) continue;
                if (travelled <= length) { float t = Mathf.Clamp01(travelled / length); return Vector2.Lerp(points[i - 1], points[i], t) + Vector2.up * (-Mathf.Sin(t * Mathf.PI) * arcHeight); }
                travelled -= length;
            }
            return points[points.Length - 1];
        }
    }
}
