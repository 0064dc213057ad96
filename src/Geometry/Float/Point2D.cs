/*
 * Mutable double-precision 2D points and a rigid transform over them, linked to Clipper's integer
 * IntPoint. Point2D can snap itself in place onto a PFPolygon outline or round itself to an
 * IntPoint; TransformFloat mirrors x if asked, then rotates by an angle in radians, then
 * translates.
 */
using ClipperLib;
using System;

namespace Geometry.Float
{
    public class Point2D
    {
        public Point2D()
        {
        }

        public Point2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public void SnapTo(PFPolygon polygon)
        {
            var closest = polygon.ClosestOutlinePoint(this);
            X = closest.X;
            Y = closest.Y;
        }

        public IntPoint ToIntPoint()
        {
            // Math.Round rounds halves to the even neighbour, so 2.5 becomes 2 and 3.5 becomes 4.
            return new IntPoint((long)Math.Round(X), (long)Math.Round(Y));
        }
    }

    public class TransformFloat
    {
        public TransformFloat(bool reflection, double rotation, Point2D translation)
        {
            Reflection = reflection;
            Rotation = rotation;
            Translation = translation;
        }

        public bool Reflection { get; }
        public double Rotation { get; }
        public Point2D Translation { get; }

        /// <summary>
        /// Reflects (x to -x), then rotates counter-clockwise about the origin, then translates.
        /// </summary>
        public Point2D Apply(Point2D point)
        {
            var x = Reflection ? -point.X : point.X;
            var cos = Math.Cos(Rotation);
            var sin = Math.Sin(Rotation);
            // Example: with reflection, a rotation of π/2 and a translation of (10,0), the point
            // (1,2) gives x = -1, then (-1·0 - 2·1 + 10, -1·1 + 2·0) = (8,-1).
            return new Point2D(x * cos - point.Y * sin + Translation.X, x * sin + point.Y * cos + Translation.Y);
        }
    }
}
