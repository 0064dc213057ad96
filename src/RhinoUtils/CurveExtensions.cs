/*
 * Curve helpers that work only on straight-edged curves. TryGetPolylinePoints is the shared step:
 * the other methods call it first and fall back to null, an empty array, Point3d.Unset or
 * double.MaxValue when a curve is not made of straight pieces.
 */
using Rhino.Geometry;
using System.Linq;

namespace RhinoUtils
{
    public static class CurveExtensions
    {
        /// <summary>
        /// The polyline form of a line, a polyline or a polycurve of those; false for curved ones.
        /// </summary>
        public static bool TryGetPolylinePoints(this Curve curve, out Polyline polyline)
        {
            if (curve is LineCurve)
            {
                polyline = new Polyline { curve.PointAtStart, curve.PointAtEnd };
                return true;
            }

            if (!(curve is PolyCurve polyCurve))
            {
                return curve.TryGetPolyline(out polyline);
            }

            var joined = new Polyline();
            polyline = joined;
            foreach (var segment in polyCurve.Explode())
            {
                // Nested polycurves are handled by recursion; a curved segment fails the whole
                // curve and leaves a partial polyline in the out value.
                if (!segment.TryGetPolylinePoints(out var part))
                {
                    return false;
                }

                // A segment's start point that equals the last joined point is skipped, so shared
                // joints appear once.
                joined.AddRange(part.Where(p => joined.Count == 0 || joined.Last != p));
            }

            return joined.Count > 1;
        }

        /// <summary>
        /// A polyline curve through the corners, with collinear points dropped.
        /// </summary>
        public static PolylineCurve ToStraightEdged(this Curve curve)
        {
            if (!curve.TryGetPolylinePoints(out var polyline))
            {
                return null;
            }

            var closed = polyline.IsClosed;
            // Distinct removes every repeated point, not only neighbours, so a closed polyline
            // loses its closing point here and gets it back at the end.
            var points = polyline.Distinct().ToList();
            var changed = true;
            while (changed && points.Count > 2)
            {
                changed = false;
                for (var i = closed ? 0 : 1; i < (closed ? points.Count : points.Count - 1); i++)
                {
                    var previous = points[(i + points.Count - 1) % points.Count];
                    var next = points[(i + 1) % points.Count];
                    var cross = Vector3d.CrossProduct(points[i] - previous, next - points[i]);
                    // The test is relative: it removes the point when the sine of the turn is at
                    // most 1e-9. A straight reversal also has zero cross product and is removed.
                    if (cross.Length <= 1e-9 * (points[i] - previous).Length * (next - points[i]).Length)
                    {
                        points.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }

            if (closed)
            {
                points.Add(points[0]);
            }

            return new PolylineCurve(points);
        }

        public static Curve[] SafeDuplicateSegments(this Curve curve)
        {
            if (curve == null || !curve.TryGetPolylinePoints(out var polyline))
            {
                return new Curve[0];
            }

            // Zero-length segments are dropped, and each remaining segment becomes its own
            // LineCurve.
            return polyline.GetSegments().Where(s => s.Length > 0).Select(s => (Curve)new LineCurve(s)).ToArray();
        }

        public static Point3d ClosestPoint(this Curve curve, Point3d point)
        {
            return curve.TryGetPolylinePoints(out var polyline) ? polyline.ClosestPoint(point) : Point3d.Unset;
        }

        public static double CPDistance(this Curve curve, Point3d point)
        {
            var closest = curve.ClosestPoint(point);
            // Point3d.Unset is not valid, so a curve that is not a polyline reports
            // double.MaxValue.
            return closest.IsValid ? closest.DistanceTo(point) : double.MaxValue;
        }
    }
}
