/*
 * Turns a parsed boundary, interior walls, facades, an entrance and room outlines with function
 * names into a Plan. Each boundary edge and room edge is sorted by whether it lies on a facade, on
 * the boundary, or neither. The room whose outline carries the entrance gets it as its door. The
 * plan's metadata records whether the rooms pass three checks: known functions, no overlap or
 * spill outside the boundary, and covered area.
 */
using ClipperLib;
using Geometry;
using Geometry.Float;
using System;
using System.Collections.Generic;
using System.Linq;
using Yolo.DoorPlacing.PlacePoint;
using Yolo.Entities;
using Yolo.Furnishing.Entities;
using Yolo.PlanLibrary.Meta;

namespace Yolo
{
    public class ParseInput
    {
        private readonly PFPolygon boundary;
        private readonly List<PFPolyline> internalWalls;
        private readonly List<PFPolyline> facades;
        private readonly IntPoint entrance;

        public ParseInput(PFPolygon boundary, IEnumerable<PFPolyline> internalWalls, List<PFPolyline> facades, IntPoint entrance)
        {
            this.boundary = boundary;
            this.internalWalls = internalWalls.ToList();
            this.facades = facades;
            this.entrance = entrance;
        }

        public Plan MakePlan(bool allowUncoveredArea, List<PFPolygon> rooms, List<string> functions)
        {
            // Each facade polyline is cut into its consecutive segments; one with a single point
            // yields none.
            var facadeLines = facades.SelectMany(f => f.Points.Zip(f.Points.Skip(1), (a, b) => new PFLine(a, b))).ToList();
            var outlineLines = boundary.ExplodeToLines().ToList();
            var plan = new Plan
            {
                Boundary = new PFPolygon(boundary.Points),
                Facades = facades.Select(f => new PFPolyline(f.Points)).ToList(),
                Entrance = new FurniturePoint { Point = new PFPoint(entrance) },
                BackWall = outlineLines.Where(l => !LiesOn(l, facadeLines)).Select(l => l.ToPolyline()).ToList(),
                InteriorWall = internalWalls,
                NonRoomWall = new List<PFPolyline>(),
                VirtualDividers = new List<PFPolyline>(),
                Rooms = rooms.Select((r, i) => MakeRoom(r, functions[i], facadeLines, outlineLines)).ToArray(),
                Meta = new PlanMeta()
            };

            // The first room whose outline passes through the entrance takes it; if none does, no
            // room gets one, while Plan.Entrance is set either way.
            var doorRoom = plan.Rooms.FirstOrDefault(r => r.Boundary.OnOutline(entrance));
            if (doorRoom != null)
            {
                doorRoom.Entrance = new DoorPoint { Point = new PFPoint(entrance) };
            }

            var boundaryArea = boundary.Area();
            // Names must match the dictionary keys exactly. For the area check, a boundary of
            // 10,000 and rooms summing to 9,950 differ by 50, within the 1% limit of 100, so it
            // passes; a sum of 9,800 fails.
            plan.Meta.ParsedInputToRoomsCorrectly = functions.All(RoomFunctions.KnownIndexes.ContainsKey)
                && RoomsFitInBoundary(rooms)
                && (allowUncoveredArea || Math.Abs(rooms.Sum(r => r.Area()) - boundaryArea) <= 0.01 * boundaryArea);
            return plan;
        }

        private static Room MakeRoom(PFPolygon outline, string function, List<PFLine> facadeLines, List<PFLine> outlineLines)
        {
            var room = new Room
            {
                Boundary = outline,
                RoomFunction = function,
                Facade = new List<PFPolyline>(),
                BackWall = new List<PFPolyline>(),
                InternalWall = new List<PFPolyline>(),
                NonRoomWall = new List<PFPolyline>()
            };
            // Zero-length edges are skipped; an edge on a facade is filed as Facade even if it
            // also lies on the boundary.
            foreach (var line in outline.ExplodeToLines().Where(l => l.Length() > 0))
            {
                var walls = LiesOn(line, facadeLines) ? room.Facade : LiesOn(line, outlineLines) ? room.BackWall : room.InternalWall;
                walls.Add(line.ToPolyline());
            }

            room.RefreshCornerSnapper();
            return room;
        }

        // Both ends and the midpoint within 1 mm of the segments.
        private static bool LiesOn(PFLine line, List<PFLine> segments)
        {
            var middle = new IntPoint((line.Start().X + line.End().X) / 2, (line.Start().Y + line.End().Y) / 2);
            // Each of the three points may sit on a different segment, so a wall spanning two
            // collinear facade pieces still counts; the midpoint is truncated toward zero.
            return new[] { line.Start(), middle, line.End() }
                .All(p => segments.Any(s => Geo.DistanceToSegment(p, s.Start(), s.End()) <= 1));
        }

        // Exact for rectilinear shapes: the grid through every vertex cuts the plane into cells that
        // lie wholly inside or outside each shape, so testing each cell's centre suffices.
        private bool RoomsFitInBoundary(List<PFPolygon> rooms)
        {
            var points = rooms.SelectMany(r => r.Points).Concat(boundary.Points).ToList();
            var xs = points.Select(p => p.X).Distinct().OrderBy(v => v).ToList();
            var ys = points.Select(p => p.Y).Distinct().OrderBy(v => v).ToList();
            for (var i = 0; i + 1 < xs.Count; i++)
            {
                for (var j = 0; j + 1 < ys.Count; j++)
                {
                    // A cell inside two rooms means overlap, and a room cell outside the boundary
                    // means spill; cells in no room pass here. Example: a boundary square from 0
                    // to 10 with rooms 0–5 and 5–10 wide gives xs 0,5,10 and ys 0,10, so the
                    // centres are (2.5,5) and (7.5,5), each in one room and inside.
                    var centre = new Point2D((xs[i] + xs[i + 1]) / 2.0, (ys[j] + ys[j + 1]) / 2.0);
                    var count = rooms.Count(r => r.Contains(centre));
                    if (count > 1 || (count == 1 && !boundary.Contains(centre)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
