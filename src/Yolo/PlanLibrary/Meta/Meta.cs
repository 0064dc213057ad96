using ClipperLib;
using Geometry.Float;
using System;

namespace Yolo.PlanLibrary.Meta
{
    public class PlanMeta
    {
        public bool ParsedInputToRoomsCorrectly { get; set; }
    }

    // Where a plan taken from the library sits: its position in mm and its rotation in radians.
    public class AssetPlan
    {
        public Point2D Position { get; set; } = new Point2D();
        public double Rotation { get; set; }

        public void Translate(Point2D vector)
        {
            Position = new Point2D(Position.X + vector.X, Position.Y + vector.Y);
        }

        public void Rotate(IntPoint anchor, double angle)
        {
            var dx = Position.X - anchor.X;
            var dy = Position.Y - anchor.Y;
            Position = new Point2D(anchor.X + dx * Math.Cos(angle) - dy * Math.Sin(angle), anchor.Y + dx * Math.Sin(angle) + dy * Math.Cos(angle));
            Rotation += angle;
        }
    }
}
