/*
 * Checks a WorldMap before use and throws InvalidOperationException with a Turkish message at the
 * first broken rule. The map must have exactly 42 non-null regions with ids 1 to 42. Each region's
 * text fields, neighbor list, two-way links and box against MapTopology's size are then checked. A
 * walk from region 1 then proves every region can be reached.
 */
using System.Linq;
using System.Collections.Generic;
using System;

namespace BraleMex
{
    public static class MapValidation
    {
        public static void Check(WorldMap map)
        {
            if (map == null || map.regions == null || map.regions.Length != 42)
                throw new InvalidOperationException("Dünya haritası 42 bölge içermeli.");

            if (map.regions.Any(r => r == null))
                throw new InvalidOperationException("Haritada eksik bölge var.");

            var ids = new HashSet<int>(map.regions.Select(r => r.id));

            // Forty-two distinct ids with minimum 1 and maximum 42 can only be the set 1 to 42, so
            // the ToDictionary below never meets a duplicate key.
            if (ids.Count != 42 || ids.Min() != 1 || ids.Max() != 42)
                throw new InvalidOperationException("Haritanın bölge kimlikleri geçersiz.");

            var byId = map.regions.ToDictionary(r => r.id);

            foreach (var region in map.regions)
            {
                if (string.IsNullOrWhiteSpace(region.name) ||
                    string.IsNullOrWhiteSpace(region.continent) ||
                    region.neighbors == null ||
                    region.neighbors.Length == 0)
                    throw new InvalidOperationException("Bölge bilgisi eksik.");

                // Self-loop, duplicate, hayali ve tek yönlü komşular yasaktır.
                if (region.neighbors.Distinct().Count() != region.neighbors.Length ||
                    region.neighbors.Any(n => n == region.id || !ids.Contains(n)))
                    throw new InvalidOperationException("Bölge bağlantısı geçersiz.");

                // The lookup by n cannot miss, because the check above already proved n is a real
                // id. The neighbor's own list may not have been checked yet, which is why it is
                // tested for null.
                if (region.neighbors.Any(n =>
                        byId[n].neighbors == null ||
                        !byId[n].neighbors.Contains(region.id)))
                    throw new InvalidOperationException(
                        "Bölge bağlantısı çift yönlü olmalı.");

                // The box must have positive size and lie inside the map, while the centre point
                // is only held inside the map, not inside the box.
                if (!Finite(region.x)
                    || !Finite(region.y)
                    || !Finite(region.w)
                    || !Finite(region.h)
                    || !Finite(region.cx)
                    || !Finite(region.cy)
                    || region.x < 0f
                    || region.y < 0f
                    || region.w <= 0f
                    || region.h <= 0f
                    || region.x + region.w > MapTopology.Width
                    || region.y + region.h > MapTopology.Height
                    || region.cx < 0f
                    || region.cx > MapTopology.Width
                    || region.cy < 0f
                    || region.cy > MapTopology.Height)
                    throw new InvalidOperationException("Bölge konumu geçersiz.");
            }

            // Breadth-first walk from region 1. Since links are proven two-way, reaching all 42
            // regions means the map is one connected piece.
            var seen = new HashSet<int> { 1 };
            var queue = new Queue<int>();
            queue.Enqueue(1);

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();

                foreach (var next in byId[current].neighbors)
                {
                    if (seen.Add(next))
                        queue.Enqueue(next);
                }
            }

            if (seen.Count != 42)
                throw new InvalidOperationException("Haritada erişilemeyen bölge var.");
        }

        /// <summary>
        /// NaN fails every comparison, so without this test a NaN coordinate would pass all the
        /// range checks above.
        /// </summary>
        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
