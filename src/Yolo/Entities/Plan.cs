/*
 * A whole floor plan: outer boundary, entrance and wall polylines by kind. It also holds rooms
 * with their own walls, door and furniture options, plus a derived Drawing, metadata and library
 * placement. Copy deep-copies the plan through a JSON round trip. Rotate gathers every piece of
 * geometry from the plan and its rooms and turns each once. It then rebuilds room corners and
 * turns the drawing and asset placement, which hold geometry of their own.
 */
using ClipperLib;
using Geometry;
using System.Collections.Generic;
using System.Linq;
using Yolo.DoorPlacing;
using Yolo.DoorPlacing.PlacePoint;
using Yolo.DrawingPlan;
using Yolo.Furnishing.Entities;
using Yolo.PlanLibrary.Meta;
using Yolo.Utils;

namespace Yolo.Entities
{
    public class Plan
    {
        public PFPolygon Boundary { get; set; }
        public List<PFPolyline> Facades { get; set; }
        public FurniturePoint Entrance { get; set; }
        public List<PFPolyline> BackWall { get; set; }
        public List<PFPolyline> InteriorWall { get; set; }
        public List<PFPolyline> NonRoomWall { get; set; }
        public List<PFPolyline> VirtualDividers { get; set; }
        public Room[] Rooms { get; set; }
        public Drawing Drawing { get; set; }
        public PlanMeta Meta { get; set; }
        public AssetPlan AssetPlan { get; set; }

        public void MakeDrawing()
        {
            // Replaces any earlier drawing; the drawing holds its own outlines, so Rotate has to
            // turn it separately.
            Drawing = new Drawing(this);
        }

        public Plan Copy()
        {
            var ok = false;
            // Nulls are written to the JSON so null members stay null in the copy; if reading back
            // fails the result is null and the ok flag is not checked.
            return IO.SafeDeserialize<Plan>(IO.Serialize(this, false), false, ref ok);
        }

        public void Rotate(IntPoint anchor, double angle)
        {
            var none = Enumerable.Empty<PFMultiPoint>();
            // Null Rooms act as empty; null wall lists are dropped in Lists, and null door or
            // furniture option lists fall back to the empty sequence.
            var rooms = Rooms ?? new Room[0];
            var shapes = new PFMultiPoint[] { Boundary, Entrance?.Point }
                .Concat(Lists(Facades, BackWall, InteriorWall, NonRoomWall, VirtualDividers))
                .Concat(rooms.SelectMany(r => new PFMultiPoint[] { r.Boundary, r.Entrance?.Point }
                    .Concat(Lists(r.Facade, r.BackWall, r.InternalWall, r.NonRoomWall))
                    .Concat(r.DoorDesigner?.DoorOptions?.Select(d => d.Line) ?? none)
                    .Concat(r.FurnitureDesigner?.FurnitureOptions?.SelectMany(f =>
                        f.Points.Select(p => (PFMultiPoint)p.Point).Concat(f.Polys.Select(p => p.Polyline)).Concat(f.Corners.Select(c => c.Line))) ?? none)));
            // Distinct is by reference, so shared geometry turns once.
            foreach (var shape in shapes.Where(s => s != null).Distinct())
            {
                shape.Rotate(anchor, angle);
            }

            foreach (var room in rooms)
            {
                // Corners are recomputed from the turned outlines rather than turned themselves.
                room.RefreshCornerSnapper();
            }

            Drawing?.Rotate(anchor, angle);
            AssetPlan?.Rotate(anchor, angle);
        }

        private static IEnumerable<PFMultiPoint> Lists(params List<PFPolyline>[] lists)
        {
            return lists.Where(l => l != null).SelectMany(l => l);
        }
    }

    public class Room
    {
        public PFPolygon Boundary { get; set; }
        public string RoomFunction { get; set; }
        public List<PFPolyline> Facade { get; set; }
        public List<PFPolyline> BackWall { get; set; }
        public List<PFPolyline> InternalWall { get; set; }
        public List<PFPolyline> NonRoomWall { get; set; }
        public DoorPoint Entrance { get; set; }
        public FurnitureDesigner FurnitureDesigner { get; set; }
        public DoorDesigner DoorDesigner { get; set; }
        public List<IntPoint> Corners { get; set; }

        // The outline's vertices where it turns; collinear ones are no corners.
        public void RefreshCornerSnapper()
        {
            var points = Boundary.Points;
            // The cross product of the edge into a vertex and the edge out of it is zero when they
            // are collinear or a neighbour repeats the vertex. With a=(0,0), c=(10,0), b=(20,0) it
            // gives 10·0 − 0·10 = 0, so c is dropped; with b=(10,10) it gives 10·10 − 0·0 = 100,
            // so c is kept. An empty outline gives no corners, and a null Boundary throws.
            Corners = points.Where((c, i) =>
            {
                var a = points[(i + points.Count - 1) % points.Count];
                var b = points[(i + 1) % points.Count];
                return (c.X - a.X) * (b.Y - c.Y) - (c.Y - a.Y) * (b.X - c.X) != 0;
            }).ToList();
        }
    }
}
