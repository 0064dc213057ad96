/*
 * Turns an integer-millimetre Plan and its Drawing into Rhino curves, texts and points in model
 * units through a Conversion. Rooms, RoomFunctions and RoomAreas are built from the same room
 * sequence, so they line up by index.
 */
using Geometry;
using Rhino.Geometry;
using RhinoUtils;
using System.Collections.Generic;
using System.Linq;
using Yolo.DrawingPlan;
using Yolo.Entities;

namespace PlanFinderGH
{
    public class RhinoPlan2DGH
    {
        public PolylineCurve Boundary { get; set; }
        public List<PolylineCurve> Rooms { get; set; }
        public List<string> RoomFunctions { get; set; }
        public List<double> RoomAreas { get; set; }
        public List<PolylineCurve> DrawingCurves { get; set; }
        public List<string> Labels { get; set; }
        public List<Point3d> LabelPoints { get; set; }

        public RhinoPlan2DGH(Plan plan, Drawing drawing, Conversion conversion)
        {
            Boundary = ToCurve(plan.Boundary, conversion);
            Rooms = plan.Rooms.Select(r => ToCurve(r.Boundary, conversion)).ToList();
            RoomFunctions = plan.Rooms.Select(r => r.RoomFunction).ToList();
            // Plan coordinates are mm, so mm² / 1e6 gives m².
            RoomAreas = plan.Rooms.Select(r => r.Boundary.Area() / 1e6).ToList();
            DrawingCurves = drawing.Outlines.Select(o => ToCurve(o, conversion)).ToList();
            Labels = drawing.Labels.ToList();
            // Each label's position is the first point of its PFPoint, scaled back to model units.
            LabelPoints = drawing.LabelPoints.Select(p => conversion.IntPointToRhinoPoint(p.Point)).ToList();
        }

        private static PolylineCurve ToCurve(PFMultiPoint shape, Conversion conversion)
        {
            var points = shape.Points.Select(conversion.IntPointToRhinoPoint).ToList();
            // The first point is repeated so each curve is closed; a shape with no points throws
            // here.
            points.Add(points[0]);
            return new PolylineCurve(points);
        }
    }
}
