/*
 * Builds a labelled picture of a plan: one outline for the plan boundary, then one per room. Each
 * room also gets a text label with its function and area, and a point to place it. Rotate and
 * Translate move outlines and label points together, while label text stays fixed.
 */
using ClipperLib;
using Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Yolo.Entities;

namespace Yolo.DrawingPlan
{
    public class Drawing
    {
        public Drawing()
        {
        }

        // Copies of the outlines, so turning the plan and its drawing never turns one shape twice.
        public Drawing(Plan plan)
        {
            Outlines = new[] { plan.Boundary }.Concat(plan.Rooms.Select(r => r.Boundary)).Select(p => new PFPolygon(p.Points)).ToList();
            // Area is divided by 1e6 and shown with one decimal in invariant culture: an area of
            // 12,345,678 gives "Bed 12.3 m²". A plan with null Rooms or Boundary throws here.
            Labels = plan.Rooms.Select(r => FormattableString.Invariant($"{r.RoomFunction} {r.Boundary.Area() / 1e6:0.0} m²")).ToList();
            // The label point is the centre of the room's bounding box, truncated to integers; for
            // an L-shaped room it can lie outside the room.
            LabelPoints = plan.Rooms.Select(r => new PFPoint(new IntPoint(
                (r.Boundary.Points.Min(p => p.X) + r.Boundary.Points.Max(p => p.X)) / 2,
                (r.Boundary.Points.Min(p => p.Y) + r.Boundary.Points.Max(p => p.Y)) / 2))).ToList();
        }

        public List<PFPolygon> Outlines { get; set; } = new List<PFPolygon>();
        public List<string> Labels { get; set; } = new List<string>();
        public List<PFPoint> LabelPoints { get; set; } = new List<PFPoint>();

        public void Rotate(IntPoint anchor, double angle)
        {
            Outlines.ForEach(o => o.Rotate(anchor, angle));
            LabelPoints.ForEach(p => p.Rotate(anchor, angle));
        }

        public void Translate(IntPoint vector)
        {
            Outlines.ForEach(o => o.Translate(vector));
            LabelPoints.ForEach(p => p.Translate(vector));
        }
    }
}
