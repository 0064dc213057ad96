/*
 * Checks, one rule at a time, the library behaviour the component's jobs rest on: integer geometry
 * and transforms, boundary validation, plan parsing, settings loading and filters, deep copies and
 * cluster roots. Each test builds its own inputs, mostly millimetre-scale rectangles from the
 * helper below. The settings test loads the static CustomSettingsPresenter from a temporary file
 * and leaves it loaded from a deleted path.
 */
using ClipperLib;
using Geometry;
using Geometry.Float;
using Planning;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Yolo;
using Yolo.Settings;
using Yolo.Utils;

namespace Tests
{
    // The rules of the libraries that the component's jobs rest on.
    public class RuleTests
    {
        private static PFPolygon Rectangle(long x0, long y0, long x1, long y1)
        {
            // Corners run counterclockwise when x1 > x0 and y1 > y0.
            return new PFPolygon(new[] { new IntPoint(x0, y0), new IntPoint(x1, y0), new IntPoint(x1, y1), new IntPoint(x0, y1) });
        }

        [Fact]
        public void GeometryTurnsCounterClockwiseReflectsFirstAndKeepsOnlyInteriorLines()
        {
            var line = new PFLine(new IntPoint(1000, 0), new IntPoint(2000, 0));
            // (2000, 0) turned a quarter about (1000, 0) lands at (1000, 1000), so positive angles
            // turn counterclockwise.
            line.Rotate(new IntPoint(1000, 0), Math.PI / 2);
            Assert.Equal(new[] { (1000L, 0L), (1000L, 1000L) }, line.Points.Select(p => (p.X, p.Y)));
            // Mirroring negates x: the end moves from (1000, 1000) to (-1000, 1000).
            line.MirrorYZ();
            Assert.Equal(-1000, line.End().X);

            var square = Rectangle(0, 0, 4000, 4000);
            Assert.Equal(16e6, square.Area());
            var lines = new[] { new PFLine(new IntPoint(2000, 0), new IntPoint(2000, 4000)), new PFLine(new IntPoint(0, 0), new IntPoint(4000, 0)), new PFLine(new IntPoint(0, 4000), new IntPoint(0, 2000)) };
            // Only the line across the middle is kept; the second lies on the bottom edge and the
            // third on the left edge, so lines along the outline are left out.
            Assert.Same(lines[0], square.FilterOnFullContainment(lines).Single());

            // The reflection comes first: (1, 0) becomes (-1, 0), the quarter turn gives (0, -1),
            // and moving by (10, 0) gives (10, -1).
            var moved = new TransformFloat(true, Math.PI / 2, new Point2D(10, 0)).Apply(new Point2D(1, 0));
            // Rounding to nine places removes the floating-point noise of cos(π/2).
            Assert.Equal((10.0, -1.0), (Math.Round(moved.X, 9), Math.Round(moved.Y, 9)));

            var ok = true;
            // Malformed JSON gives null and clears the ok flag instead of throwing.
            Assert.Null(IO.SafeDeserialize<Planning.Generate.Output.Output>("{ not json", true, ref ok));
            Assert.False(ok);
        }

        [Fact]
        public void BoundaryValidationAndPlanParsingFollowTheirRules()
        {
            var facade = new LineCurve(new Point3d(0, 0, 0), new Point3d(4, 0, 0));
            InputUser User(Curve boundary, params Curve[] facades) => new InputUser(false, UnitSystem.Meters) { Boundary = boundary, Facades = facades.ToList() };
            // A circle has no corners and is rejected.
            Assert.False(User(new ArcCurve(new Circle(2)), facade).ValidateBoundary(false, true).Item1);
            // The edges from (4, 0) to (0, 4) and from (4, 4) back to (0, 0) cross, a bow tie; it
            // fails unless the first flag is true.
            var bowTie = User(GenerateComponentTests.Curve(0, 0, 4, 0, 0, 4, 4, 4, 0, 0), facade);
            Assert.False(bowTie.ValidateBoundary(false, true).Item1);
            Assert.True(bowTie.ValidateBoundary(true, true).Item1);
            // A valid square with no facade still fails.
            Assert.False(User(GenerateComponentTests.Curve(0, 0, 4, 0, 4, 4, 0, 4, 0, 0)).ValidateBoundary(false, true).Item1);

            // A 4 m square split by an inner line at x = 2000, with the bottom edge as facade and
            // the entrance at (1000, 0), inside the left room's facade.
            var parser = new ParseInput(Rectangle(0, 0, 4000, 4000), new[] { new PFPolyline(new[] { new IntPoint(2000, 0), new IntPoint(2000, 4000) }) },
                new List<PFPolyline> { new PFPolyline(new[] { new IntPoint(0, 0), new IntPoint(4000, 0) }) }, new IntPoint(1000, 0));
            var rooms = new List<PFPolygon> { Rectangle(0, 0, 2000, 4000), Rectangle(2000, 0, 4000, 4000) };
            var plan = parser.MakePlan(false, rooms, new List<string> { "Living", "Bed" });
            Assert.True(plan.Meta.ParsedInputToRoomsCorrectly);
            // The left room has one facade piece (bottom), two back walls (left and top) and one
            // internal wall (x = 2000).
            Assert.Equal((1, 2, 1), (plan.Rooms[0].Facade.Count, plan.Rooms[0].BackWall.Count, plan.Rooms[0].InternalWall.Count));
            Assert.Equal((3, 1), (plan.BackWall.Count, plan.InteriorWall.Count));
            Assert.NotNull(plan.Rooms[0].Entrance);
            Assert.Null(plan.Rooms[1].Entrance);

            Assert.False(parser.MakePlan(false, rooms, new List<string> { "Living", "Garage" }).Meta.ParsedInputToRoomsCorrectly);
            // Half the boundary left uncovered fails with false but passes with true.
            Assert.False(parser.MakePlan(false, rooms.Take(1).ToList(), new List<string> { "Living" }).Meta.ParsedInputToRoomsCorrectly);
            Assert.True(parser.MakePlan(true, rooms.Take(1).ToList(), new List<string> { "Living" }).Meta.ParsedInputToRoomsCorrectly);
            // Rooms from 0 to 3000 and from 2000 to 4000 overlap, which fails even with true.
            Assert.False(parser.MakePlan(true, new List<PFPolygon> { Rectangle(0, 0, 3000, 4000), rooms[1] }, new List<string> { "Living", "Bed" }).Meta.ParsedInputToRoomsCorrectly);
            // A room reaching x = 5000 goes past the boundary.
            Assert.False(parser.MakePlan(true, new List<PFPolygon> { Rectangle(0, 0, 5000, 4000) }, new List<string> { "Living" }).Meta.ParsedInputToRoomsCorrectly);

            var copy = plan.Copy();
            copy.Rotate(Geo.origin, 1);
            // Turning the copy leaves the original's corner where it was.
            Assert.Equal(new IntPoint(4000, 4000), plan.Rooms[1].Boundary.Points[2]);
        }

        [Fact]
        public void SettingsFiltersCopiesAndClusterKeysFollowTheirRules()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "{ \"EmailAddress\": \"a@b.c\", \"MinRoomArea\": { \"Living\": 50 } }");
            CustomSettingsPresenter.Load(path);
            Assert.Equal(("a@b.c", 50.0), (CustomSettingsPresenter.CustomSettings.EmailAddress, CustomSettingsPresenter.CustomSettings.MinRoomArea["Living"]));
            CustomSettingsPresenter.CustomSettings.ResetGenerateFilters();
            // Resetting replaces the loaded Living minimum of 50 with 8; Bed's maximum is 200.
            Assert.Equal((8.0, 200.0), (CustomSettingsPresenter.CustomSettings.MinRoomArea["Living"], CustomSettingsPresenter.CustomSettings.MaxRoomArea["Bed"]));
            File.Delete(path);
            // Loading from a path that no longer exists gives settings with no email address.
            CustomSettingsPresenter.Load(path);
            Assert.Null(CustomSettingsPresenter.CustomSettings.EmailAddress);

            var parser = new ParseInput(Rectangle(0, 0, 4000, 4000), new PFPolyline[0], new List<PFPolyline>(), Geo.origin);
            Assert.True(Planning.Generate.Generate.ValidatePlanAgainstSettings(parser.MakePlan(false, new List<PFPolygon> { Rectangle(0, 0, 4000, 4000) }, new List<string> { "Living" })));
            // A 4 m² room that leaves three quarters of the square uncovered fails, while the full
            // 16 m² room above passes.
            Assert.False(Planning.Generate.Generate.ValidatePlanAgainstSettings(parser.MakePlan(true, new List<PFPolygon> { Rectangle(0, 0, 2000, 2000) }, new List<string> { "Living" })));

            var input = new Planning.Generate.Input.Input(new Planning.Generate.Input.Geometry(Rectangle(0, 0, 1, 1), new List<PFPolyline>(), Geo.origin, null), null, new Planning.Generate.Input.Settings(true, 0), "");
            // Changing the deep copy does not reach the original's settings.
            input.DeepCopy().Settings.TryIndex = 3;
            Assert.Equal(0, input.Settings.TryIndex);

            var points = new List<Point2D> { new Point2D(0, 0), new Point2D(4, 0), new Point2D(4, 2), new Point2D(0, 2) };
            var geometry = new InputGeometryFloat(points, new List<Point2D>(), new List<Point2D[]>(), new List<List<Point2D>>());
            // Three inputs with the same geometry, whose third tuple items are 1, 1 and 2; the
            // first two share a value and cluster under input 0, so 0 and 2 are the roots.
            var graph = Planning.Cluster.ClusterInputs.Run(new[] { 1, 1, 2 }.Select((a, i) => Tuple.Create(geometry, i, a, 0)).ToList());
            Assert.Equal(new[] { 0, 2 }, graph.NodesWithoutIncomingEdges());
        }
    }
}
