/*
 * Checks user input from Rhino (a boundary curve, facade curves and an optional entrance point)
 * and turns it into plan coordinates. InputUser holds the raw input and validates the boundary
 * with a 1 mm tolerance. ConvertInput then builds integer geometry with the entrance snapped to
 * the boundary. ConvertInputFloat builds float points with the entrance placed on the nearest
 * boundary edge. Both read the boundary through InputUser.Corners, which drops the repeated
 * closing point.
 */
using ClipperLib;
using Geometry;
using Geometry.Float;
using Rhino;
using Rhino.Geometry;
using RhinoUtils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Yolo
{
    public class InputUser
    {
        private readonly bool allowCurved;
        private readonly double tolerance;

        public InputUser(bool allowCurved, UnitSystem unitSystem)
        {
            this.allowCurved = allowCurved;
            // 1 mm in model units.
            tolerance = 1 / RhinoMath.UnitScale(unitSystem, UnitSystem.Millimeters);
        }

        public Curve Boundary { get; set; }
        public List<Curve> Facades { get; set; } = new List<Curve>();
        public Point3d Entrance { get; set; } = Point3d.Unset;

        /// <summary>
        /// Checks run in order and the first failure returns its message; Item1 is true only when
        /// all pass. An allowed curved boundary skips the self-intersection test, since it yields
        /// no polyline to test. Boundary must be set.
        /// </summary>
        public Tuple<bool, string> ValidateBoundary(bool allowSelfIntersection, bool requireFacade)
        {
            var straight = Boundary.TryGetPolylinePoints(out var polyline);
            if (!straight && !allowCurved)
            {
                return Tuple.Create(false, "The boundary should consist of straight segments only.");
            }

            if (straight && !allowSelfIntersection && SelfIntersects(polyline))
            {
                return Tuple.Create(false, "The boundary should not intersect itself.");
            }

            if (requireFacade && (Facades == null || Facades.Count == 0))
            {
                return Tuple.Create(false, "At least one facade is required.");
            }

            return Tuple.Create(true, "Successful");
        }

        private bool SelfIntersects(Polyline polyline)
        {
            var count = polyline.SegmentCount;
            for (var i = 0; i < count; i++)
            {
                // Starting at i + 2 skips the next segment, which shares a vertex with segment i
                // and would always touch it.
                for (var j = i + 2; j < count; j++)
                {
                    // On a closed polyline the last segment also shares the first vertex; for a
                    // square with segments 0 to 3 only the pairs (0,2) and (1,3) are tested.
                    var adjacent = polyline.IsClosed && i == 0 && j == count - 1;
                    // Segments closer than the tolerance count as crossing, so near touches also
                    // fail.
                    if (!adjacent && polyline.SegmentAt(i).MinimumDistanceTo(polyline.SegmentAt(j)) <= tolerance)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // The polyline points of a straight-edged curve, without the closing duplicate when closed.
        internal static List<Point3d> Corners(Curve curve, bool dropClosing)
        {
            curve.TryGetPolylinePoints(out var polyline);
            var points = polyline.ToList();
            // A closed square's polyline has five points with the last equal to the first; with
            // dropClosing it becomes four. The comparison is exact equality.
            if (dropClosing && points.Count > 1 && points[0] == points[points.Count - 1])
            {
                points.RemoveAt(points.Count - 1);
            }

            return points;
        }
    }

    public class ConvertInput
    {
        public ConvertInput(InputUser input, UnitSystem unitSystem)
        {
            Conversion = new Conversion(unitSystem);
            Boundary = new PFPolygon(InputUser.Corners(input.Boundary, true).Select(Conversion.RhinoPointToIntPoint));
            // Facades stay open polylines, so their last point is kept.
            Facades = input.Facades.Select(f => new PFPolyline(InputUser.Corners(f, false).Select(Conversion.RhinoPointToIntPoint))).ToList();
            EntrancePoints = new List<IntPoint>();
            // Point3d.Unset is not valid, so without an entrance the list stays empty.
            if (input.Entrance.IsValid)
            {
                var entrance = Conversion.RhinoPointToPoint2D(input.Entrance);
                entrance.SnapTo(Boundary);
                EntrancePoints.Add(entrance.ToIntPoint());
            }
        }

        public Conversion Conversion { get; }
        public PFPolygon Boundary { get; }
        public List<PFPolyline> Facades { get; }
        public List<IntPoint> EntrancePoints { get; }
    }

    public class ConvertInputFloat
    {
        public ConvertInputFloat(InputUser input, UnitSystem unitSystem)
        {
            var conversion = new Conversion(unitSystem);
            var corners = InputUser.Corners(input.Boundary, true);
            Boundary = corners.Select(conversion.RhinoPointToPoint2D).ToList();
            Facades = input.Facades.Select(f => InputUser.Corners(f, false).Select(conversion.RhinoPointToPoint2D).ToList()).ToList();
            EntrancePoints = new List<Point2D>();
            EntranceLines = new List<Point2D[]>();
            if (input.Entrance.IsValid)
            {
                // Each corner pairs with the next, wrapping so the closing edge is included.
                // OrderBy is stable, so on a tie the earlier edge wins, and an empty boundary
                // throws at First.
                var segment = corners
                    .Select((c, i) => new Line(c, corners[(i + 1) % corners.Count]))
                    .OrderBy(l => l.DistanceTo(input.Entrance, true))
                    .First();
                // The nearest point on the finite segment is found in model units and converted
                // afterwards; the edge's two ends go to EntranceLines.
                EntrancePoints.Add(conversion.RhinoPointToPoint2D(segment.ClosestPoint(input.Entrance, true)));
                EntranceLines.Add(new[] { conversion.RhinoPointToPoint2D(segment.From), conversion.RhinoPointToPoint2D(segment.To) });
            }
        }

        public List<Point2D> Boundary { get; }
        public List<Point2D> EntrancePoints { get; }
        public List<Point2D[]> EntranceLines { get; }
        public List<List<Point2D>> Facades { get; }
    }
}
