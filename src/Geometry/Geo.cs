/*
 * Static helpers for lines and points: dropping duplicate lines, turning an IntPoint into a
 * Point2D, and measuring distances. The distance to a segment is found by first projecting the
 * point with ClosestOnSegment and then measuring with Distance.
 */
using ClipperLib;
using Geometry.Float;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry
{
    public static class Geo
    {
        public static readonly IntPoint origin = new IntPoint(0, 0);

        /// <summary>
        /// Lines with the same ends, in either direction, count once.
        /// </summary>
        public static List<PFLine> RemoveDuplicates(IEnumerable<PFLine> lines)
        {
            // Each incoming line is checked against every line kept so far, so the cost grows with
            // the square of the count; the first occurrence wins and input order is kept.
            var result = new List<PFLine>();
            foreach (var line in lines)
            {
                if (!result.Any(r => SameEnds(r, line)))
                {
                    result.Add(line);
                }
            }

            return result;
        }

        public static Point2D ToPoint2D(this IntPoint point)
        {
            return new Point2D(point.X, point.Y);
        }

        public static double Distance(Point2D a, Point2D b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        public static double DistanceToSegment(IntPoint point, IntPoint a, IntPoint b)
        {
            return Distance(ClosestOnSegment(point.ToPoint2D(), a, b), point.ToPoint2D());
        }

        public static Point2D ClosestOnSegment(Point2D point, IntPoint a, IntPoint b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            var lengthSquared = dx * dx + dy * dy;
            // t is the projection clamped to [0,1]. For a(0,0), b(10,0) and point (5,5), t =
            // 50/100 = 0.5, giving (5,0); for point (-3,2), t = -0.3 is clamped to 0, giving a. A
            // zero-length segment gives a.
            var t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / lengthSquared));
            return new Point2D(a.X + t * dx, a.Y + t * dy);
        }

        private static bool SameEnds(PFLine a, PFLine b)
        {
            // Ends are compared for exact integer equality, with no tolerance.
            return (a.Start().Equals(b.Start()) && a.End().Equals(b.End())) || (a.Start().Equals(b.End()) && a.End().Equals(b.Start()));
        }
    }
}
