/*
 * Integer point lists in Clipper IntPoint coordinates, with in-place transforms shared by
 * polylines, single points, two-point lines and polygons. Rotate, Translate and MirrorYZ each
 * replace the Points list with a new list. PFPolygon treats its points as a closed ring, with an
 * edge from the last point back to the first, and builds its area, edges, point-in-polygon test
 * and outline distances on that ring. ExplodeToLines and the Geo segment helpers feed these tests.
 */
using ClipperLib;
using Geometry.Float;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Geometry
{
    public abstract class PFMultiPoint
    {
        protected PFMultiPoint()
        {
        }

        protected PFMultiPoint(IEnumerable<IntPoint> points)
        {
            Points = points.ToList();
        }

        public List<IntPoint> Points { get; set; } = new List<IntPoint>();

        public void Rotate(IntPoint anchor, double angle)
        {
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            Points = Points.Select(p =>
            {
                double dx = p.X - anchor.X;
                double dy = p.Y - anchor.Y;
                // Each result is rounded to whole units. Rotating (10,0) about the origin by π/2
                // gives cos ≈ 6e-17, which rounds to (0,10); an off-grid angle can move a point by
                // up to half a unit on each axis.
                return new IntPoint((long)Math.Round(anchor.X + dx * cos - dy * sin), (long)Math.Round(anchor.Y + dx * sin + dy * cos));
            }).ToList();
        }

        public void Translate(IntPoint vector)
        {
            Points = Points.Select(p => new IntPoint(p.X + vector.X, p.Y + vector.Y)).ToList();
        }

        public void MirrorYZ()
        {
            // Negating x mirrors across the y axis, which reverses the winding of a polygon.
            Points = Points.Select(p => new IntPoint(-p.X, p.Y)).ToList();
        }
    }

    public class PFPolyline : PFMultiPoint
    {
        public PFPolyline()
        {
        }

        public PFPolyline(IEnumerable<IntPoint> points) : base(points)
        {
        }
    }

    public class PFPoint : PFMultiPoint
    {
        public PFPoint()
        {
        }

        public PFPoint(IntPoint point) : base(new[] { point })
        {
        }

        /// <summary>
        /// Point is derived from Points[0], so it is left out of JSON, and it throws when Points is
        /// empty.
        /// </summary>
        [JsonIgnore]
        public IntPoint Point => Points[0];
    }

    public class PFLine : PFMultiPoint
    {
        public PFLine()
        {
        }

        public PFLine(IntPoint start, IntPoint end) : base(new[] { start, end })
        {
        }

        public IntPoint Start()
        {
            return Points[0];
        }

        public IntPoint End()
        {
            return Points[1];
        }

        public double Length()
        {
            // Start and End are Points[0] and Points[1], so a PFLine needs at least two points.
            return Math.Sqrt(Math.Pow(End().X - Start().X, 2) + Math.Pow(End().Y - Start().Y, 2));
        }

        public PFPolyline ToPolyline()
        {
            return new PFPolyline(Points);
        }
    }

    public class PFPolygon : PFMultiPoint
    {
        public PFPolygon()
        {
        }

        public PFPolygon(IEnumerable<IntPoint> points) : base(points)
        {
        }

        public double Area()
        {
            var twiceArea = 0.0;
            for (var i = 0; i < Points.Count; i++)
            {
                var a = Points[i];
                var b = Points[(i + 1) % Points.Count];
                // Each term is cast to double before multiplying, so products of large coordinates
                // are not computed in long. Shoelace example: the square (0,0), (1000,0),
                // (1000,1000), (0,1000) sums 0 + 1e6 + 1e6 + 0 = 2e6, giving 1e6.
                twiceArea += (double)a.X * b.Y - (double)b.X * a.Y;
            }

            // Abs makes the result the same for clockwise and counter-clockwise rings.
            return Math.Abs(twiceArea) / 2;
        }

        public PFLine[] ExplodeToLines()
        {
            // The modulo adds the closing edge from the last point back to the first; n points
            // give n lines, and none give an empty array.
            return Points.Select((p, i) => new PFLine(p, Points[(i + 1) % Points.Count])).ToArray();
        }

        /// <summary>
        /// Keeps the lines whose interior lies strictly inside: points at a quarter, half and
        /// three quarters of the line must be inside and more than 1 mm from the outline.
        /// </summary>
        public IEnumerable<PFLine> FilterOnFullContainment(IEnumerable<PFLine> lines)
        {
            return lines.Where(l => new[] { 0.25, 0.5, 0.75 }.All(t =>
            {
                var point = new Point2D(l.Start().X + t * (l.End().X - l.Start().X), l.Start().Y + t * (l.End().Y - l.Start().Y));
                // The end points are never tested, so a line that runs between two outline points
                // can still pass.
                return Contains(point) && DistanceToOutline(point) > 1;
            }));
        }

        public bool OnOutline(IntPoint point)
        {
            // A point counts as on the outline if it is within 1 unit of it, on either side.
            return DistanceToOutline(point.ToPoint2D()) <= 1;
        }

        public Point2D ClosestOutlinePoint(Point2D point)
        {
            // Every edge is checked; First throws on a polygon with no points.
            return ExplodeToLines().Select(l => Geo.ClosestOnSegment(point, l.Start(), l.End()))
                .OrderBy(c => Geo.Distance(c, point)).First();
        }

        private double DistanceToOutline(Point2D point)
        {
            return Geo.Distance(ClosestOutlinePoint(point), point);
        }

        public bool Contains(Point2D point)
        {
            var inside = false;
            foreach (var line in ExplodeToLines())
            {
                var a = line.Start();
                var b = line.End();
                // This is an even-odd ray cast to the right. The division only runs when a.Y and
                // b.Y lie on opposite sides of point.Y, so b.Y - a.Y is never zero; horizontal
                // edges never toggle. A point lying exactly on the outline may come out either
                // way.
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < a.X + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                {
                    inside = !inside;
                }
            }

            return inside;
        }
    }
}
