/*
 * Floating-point input geometry: a closed boundary ring, entrance points and lines, and open
 * facade polylines. Simplify cleans the boundary as a closed ring and each facade as an open line.
 * It drops near-duplicate points and then points that add no corner, with all tolerances in the
 * same units as the points.
 */
using Geometry;
using Geometry.Float;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Planning
{
    public class InputGeometryFloat
    {
        private const double Tolerance = 1e-3;

        public InputGeometryFloat(List<Point2D> boundary, List<Point2D> entrancePoints, List<Point2D[]> entranceLines, List<List<Point2D>> facades)
        {
            Boundary = boundary;
            EntrancePoints = entrancePoints;
            EntranceLines = entranceLines;
            Facades = facades;
        }

        public List<Point2D> Boundary { get; set; }
        public List<Point2D> EntrancePoints { get; set; }
        public List<Point2D[]> EntranceLines { get; set; }
        public List<List<Point2D>> Facades { get; set; }

        public void Simplify()
        {
            Boundary = Clean(Boundary, true);
            Facades = Facades.Select(f => Clean(f, false)).ToList();
        }

        private static List<Point2D> Clean(List<Point2D> points, bool closed)
        {
            var result = new List<Point2D>();
            foreach (var p in points)
            {
                // A point within the tolerance of the last kept point is skipped, so runs of
                // repeated points collapse to one.
                if (result.Count == 0 || Geo.Distance(result[result.Count - 1], p) > Tolerance)
                {
                    result.Add(p);
                }
            }
            // For a ring, trailing points that repeat the start are removed, as the ring is closed
            // implicitly.
            while (closed && result.Count > 1 && Geo.Distance(result[0], result[result.Count - 1]) <= Tolerance)
            {
                result.RemoveAt(result.Count - 1);
            }

            // Removes one point at a time whose distance to the line through its neighbours is negligible.
            var changed = true;
            while (changed && result.Count > (closed ? 3 : 2))
            {
                changed = false;
                var n = result.Count;
                // For an open line the first and last points are never tested, so its ends
                // survive; a ring keeps at least 3 points and a line at least 2.
                for (var i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
                {
                    var a = result[(i + n - 1) % n];
                    var b = result[i];
                    var c = result[(i + 1) % n];
                    var length = Geo.Distance(a, c);
                    // offset is b's perpendicular distance from the line through a and c. Example:
                    // a(0,0), b(5,0.0005), c(10,0) gives |10·0.0005| / 10 = 0.0005, within 1e-3,
                    // so b is removed.
                    var offset = Math.Abs((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / length;
                    // Requiring length > Tolerance skips triples whose outer points coincide.
                    if (length > Tolerance && offset <= Tolerance)
                    {
                        result.RemoveAt(i);
                        changed = true;
                        // After each removal the scan restarts, because the neighbours have
                        // shifted.
                        break;
                    }
                }
            }
            return result;
        }
    }
}
