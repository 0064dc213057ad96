using ClipperLib;
using Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using PlanFinderGH.Components;
using PluginUtils;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Xunit;
using Yolo;
using Yolo.Entities;
using Yolo.Settings;
using Graph = Utils.Graph.DAG<System.Tuple<Planning.InputGeometryFloat, int, int, int>, Utils.Graph.EnrichedEdge<Geometry.Float.TransformFloat>>;

namespace Tests
{
    // The licence stand-in always refuses, so what lies behind the check is called through the
    // component's own private methods, in the order SolveInstance calls them.
    public class GenerateComponentTests : IDisposable
    {
        private const string Prefix = "http://127.0.0.1:5087/";
        private readonly HttpListener services;
        private readonly GenerateComponent component;

        public GenerateComponentTests()
        {
            // Environment variables are process-wide; they are set before the component is built,
            // and every test instance writes the same two values.
            Environment.SetEnvironmentVariable("GENERATE_ENDPOINT", Prefix + "generate/");
            Environment.SetEnvironmentVariable("LICENSE_ENDPOINT", Prefix + "license/");
            services = Services.Server.Start(Prefix);
            // Reset for every test because two tests replace the static document, one with null
            // and one whose tolerance is left at 0.
            RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };
            // Reset because the room program test points this static folder at a directory that
            // does not exist.
            HP.modelDirectory = AssetPaths.GetModelsPath();
            CustomSettingsPresenter.CustomSettings = new CustomSettings();
            component = new GenerateComponent();
        }

        public void Dispose()
        {
            // Closing makes IsListening false, which ends the serving thread's loop in
            // Server.Start; some tests close it earlier to make both services unreachable.
            services.Close();
        }

        /// <summary>
        /// x,y pairs in document units (metres), closed by repeating the first point: a 12 × 6
        /// rectangle of 72 m².
        /// </summary>
        private static readonly double[] Rectangle = { 0, 0, 12, 0, 12, 6, 0, 6, 0, 0 };
        /// <summary>
        /// An L of 96 m²: the 12 × 6 base plus an 8 × 3 block on its right-hand end, from x 4 to 12
        /// and y 6 to 9.
        /// </summary>
        private static readonly double[] LShape = { 0, 0, 12, 0, 12, 9, 4, 9, 4, 6, 0, 6, 0, 0 };

        internal static PolylineCurve Curve(params double[] xy)
        {
            // Consecutive values become one point on z = 0, and an odd trailing value is dropped
            // by the integer division; Curve(0, 0, 12, 0) gives a two-point curve.
            return new PolylineCurve(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));
        }

        private static PolylineCurve Turned(double[] xy, bool mirror, double angle, double dx, double dy)
        {
            // Mirroring negates each x (the even indexes) before anything else, so the shape is
            // reflected across the y axis first.
            var curve = Curve(xy.Select((v, i) => mirror && i % 2 == 0 ? -v : v).ToArray());
            // The right-hand factor acts first, so the curve turns about the origin and is then
            // moved: with angle 0.3, corner (12, 0) goes to about (11.46, 3.55), then to (13.46,
            // 4.55).
            curve.Transform(Transform.Translation(dx, dy, 0) * Transform.Rotation(angle, Point3d.Origin));
            return curve;
        }

        private static GH_Structure<T> Tree<T>(params T[] branches) where T : IGH_Goo
        {
            var tree = new GH_Structure<T>();
            for (var i = 0; i < branches.Length; i++)
            {
                // Each item gets path {i}, so branch i of the boundary, entrance and facade trees
                // line up.
                tree.Append(branches[i], new GH_Path(i));
            }

            return tree;
        }

        private object Call(string name, params object[] args)
        {
            // Both static and instance non-public methods are found, and the target is ignored for
            // static ones. Invoke writes out parameters back into the args array, which is how
            // CreateInput reads them.
            return typeof(GenerateComponent).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(component, args);
        }

        // TryCreateInputForBranch's result and its out values: input, float geometry, cluster keys A
        // and B, conversion, rotate-back angle and anchor, feedback.
        private (bool Ok, object[] Out) CreateInput(Curve boundary, Point3d entrance, Curve facade, int beds = 2, int baths = 1, int kitchen = 1)
        {
            // Indexes 13 to 20 are the out slots. Beds, baths and kitchen sit at 6, 7 and 10, and
            // the integers at 3, 8, 9, 11 and 12 stay fixed in every call.
            var args = new object[] { Tree(new GH_Curve(boundary)), Tree(new GH_Point(entrance)), Tree(new GH_Curve(facade)), 0, UnitSystem.Meters, Country.Germany, beds, baths, 1, 0, kitchen, 0, 0, null, null, 0, 0, null, 0.0, Geo.origin, null };
            var ok = (bool)Call("TryCreateInputForBranch", args);
            // The eight out values come back as Out[0] to Out[7] in the order listed above, so
            // Out[7] is the feedback.
            return (ok, args.Skip(13).ToArray());
        }

        private string Feedback(Curve boundary, Point3d entrance, Curve facade, int beds = 2)
        {
            return (string)CreateInput(boundary, entrance, facade, beds).Out[7];
        }

        private Planning.Generate.Input.Program Program(Curve boundary, Curve facade, int beds, int baths, int kitchen = 1)
        {
            // The ok flag is not checked here, so Out[0] is only read as an input for geometry
            // that passes.
            return ((Planning.Generate.Input.Input)CreateInput(boundary, Point3d.Origin, facade, beds, baths, kitchen).Out[0]).Preferences.Program;
        }

        /// <summary>
        /// Needed by BranchInputs, because the private methods take arrays of this nested type.
        /// </summary>
        private static Type BranchType => typeof(GenerateComponent).GetNestedType("BranchGenerationInput", BindingFlags.NonPublic);

        private object BranchInput(Curve boundary, Point3d entrance, Curve facade)
        {
            var (ok, values) = CreateInput(boundary, entrance, facade);
            Assert.True(ok, (string)values[7]);
            // Valid is invoked without a target and takes the first seven out values, input to
            // anchor, leaving out the feedback.
            return BranchType.GetMethod("Valid").Invoke(null, values.Take(7).ToArray());
        }

        private Array BranchInputs(params object[] inputs)
        {
            // An object[] would not bind to a parameter typed as an array of the nested type, so
            // the inputs are copied into an array of that exact type.
            var array = Array.CreateInstance(BranchType, inputs.Length);
            Array.Copy(inputs, array, inputs.Length);
            return array;
        }

        private static object Property(object target, string name)
        {
            return target.GetType().GetProperty(name).GetValue(target);
        }

        /// <summary>
        /// Each string is one branch, "boundary|entrance|facade", with numbers split on spaces or
        /// commas. An empty entrance part adds nothing on that path. A boundary part of only one or
        /// two numbers adds a null curve; "0" does this.
        /// </summary>
        private void Run(params string[] branches)
        {
            foreach (var (branch, i) in branches.Select((b, i) => (b.Split('|'), i)))
            {
                var numbers = branch.Select(part => part.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray()).ToArray();
                if (numbers[0].Length > 0)
                {
                    component.Params.Input[0].AddVolatileData(new GH_Path(i), 0, numbers[0].Length > 2 ? Curve(numbers[0]) : null);
                }

                if (numbers[1].Length > 0)
                {
                    component.Params.Input[1].AddVolatileData(new GH_Path(i), 0, new Point3d(numbers[1][0], numbers[1][1], 0));
                }

                component.Params.Input[2].AddVolatileData(new GH_Path(i), 0, Curve(numbers[2]));
            }

            // Solves the component from the volatile data added above.
            component.ComputeData();
        }

        private IList<string> Warnings => component.RuntimeMessages(GH_RuntimeMessageLevel.Warning);

        [Fact]
        public void LoadingRegistersInputsWithDefaultsAndCountryNames()
        {
            Assert.Equal(new[] { "Boundary", "Entrance", "Facade(s)", "Beds", "Baths", "WC", "Storage", "Kitchen", "Walk-In Closet", "Meterbox", "Country" }, component.Params.Input.Select(p => p.Name));
            Assert.Equal(GH_ParamAccess.tree, component.Params.Input[0].Access);
            var country = (Param_Integer)component.Params.Input[10];
            // The country input defaults to Germany, and Beds (input 3) defaults to -1, the value
            // the room program test sends to have the count predicted.
            Assert.Equal((int)Country.Germany, ((GH_Integer)country.PersistentData.NonNulls.Single()).Value);
            Assert.Equal(-1, ((GH_Integer)((Param_Integer)component.Params.Input[3]).PersistentData.NonNulls.Single()).Value);
            Assert.Equal(12, country.NamedValues.Count);
            Assert.Equal((int)Country.United_Kingdom, country.NamedValues["United_Kingdom"]);
            Assert.Equal(24, component.Icon_24x24.Width);
        }

        [Fact]
        public void ChecksBeforeTheLicenceWarnAndOutputNothing()
        {
            // With no document, the first check fails before anything else is read.
            RhinoDoc.ActiveDoc = null;
            Run("0,0 10,0 10,8 0,8 0,0|5,0|0,0 10,0");
            Assert.StartsWith("No active Rhino document found.", Warnings.Single());

            // A document in metres whose tolerance is left at 0.
            RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = UnitSystem.Meters };
            // The second branch has an empty entrance part, so the entrance tree holds fewer paths
            // than the boundary and facade trees.
            Run("0,0 10,0 10,8 0,8 0,0|5,0|0,0 10,0", "0,0 10,0 10,8 0,8 0,0||0,0 10,0");
            Assert.Equal("Boundary, entrance and facade trees need to match in path count.", Warnings.Single());

            // The earlier runs left data on these parameters, so it is cleared; the next branch is
            // then the only one, with a null boundary.
            component.Params.Input.ForEach(p => p.VolatileData.Clear());
            Run("0|5,0|0,0 10,0");
            Assert.Equal("Input boundary curves are null or empty.", Warnings.Single());
            Assert.Equal(0, component.Params.Output[0].VolatileData.PathCount);
        }

        [Fact]
        public void LicenceRefusalEndsTheSolveWithWarnings()
        {
            Run("0,0 10,0 10,8 0,8 0,0|5,0|0,0 10,0");
            Assert.Equal("No licence is active for this machine.", Warnings[0]);
            Assert.StartsWith("Try the Activate component", Warnings[1]);
            Assert.Equal(0, component.Params.Output[0].VolatileData.PathCount);

            services.Close();
            // With the listener closed, CheckLicense gets no answer and reports that it could not
            // be reached instead of throwing.
            var unreachable = new Check("PlanFinder").CheckLicense(2);
            Assert.False(unreachable.Ok);
            Assert.Contains("could not be reached", unreachable.FeedBack);
        }

        [Fact]
        public void BranchInputAcceptsATurnedRectilinearBoundaryAndRejectsBadOnes()
        {
            var turned = Turned(Rectangle, false, 0.3, 2, 1);
            // A polyline curve's parameter counts its points, so PointAt(0.5) is the middle of the
            // first edge, which is also the facade.
            var (ok, values) = CreateInput(turned, turned.PointAt(0.5), new LineCurve(turned.Point(0), turned.Point(1)));
            Assert.True(ok, (string)values[7]);
            var boundary = ((Planning.Generate.Input.Input)values[0]).Geometry.Boundary;
            // Every edge of the converted boundary is axis-aligned, so the 0.3 rad turn has been
            // taken out.
            Assert.True(boundary.ExplodeToLines().All(l => l.Start().X == l.End().X || l.Start().Y == l.End().Y));
            // Turning by the returned angle about the returned anchor puts the boundary back in
            // place. Coordinates are millimetres, hence the × 1000, and the 2 mm margin allows for
            // rounding to integers.
            boundary.Rotate((IntPoint)values[6], (double)values[5]);
            var corners = turned.ToPolyline().Select(p => new Point3d(p.X * 1000, p.Y * 1000, 0)).ToList();
            Assert.All(boundary.Points, p => Assert.Contains(corners, c => c.DistanceTo(new Point3d(p.X, p.Y, 0)) <= 2));

            var facade = new LineCurve(new Point3d(0, 0, 0), new Point3d(12, 0, 0));
            // Open: the last point does not repeat the first.
            Assert.Equal("Boundary should be a closed curve in branch 0.", Feedback(Curve(0, 0, 12, 0, 12, 6, 0, 6), Point3d.Origin, facade));
            // The edge from (12, 0) to (10, 6) is slanted.
            Assert.Equal("For Generate, the boundary should be rectilinear (orthogonal).", Feedback(Curve(0, 0, 12, 0, 10, 6, 0, 6, 0, 0), Point3d.Origin, facade));
            // The line at y = 1 crosses the inside of the rectangle instead of lying on an edge.
            Assert.Equal("Facade curve(s) should lie on the boundary curve in branch 0.", Feedback(Curve(Rectangle), Point3d.Origin, new LineCurve(new Point3d(0, 1, 0), new Point3d(12, 1, 0))));
            // A 20 m width is above the limit that the message names.
            Assert.Equal("For Generate, the boundary cannot be wider or taller than 19.000 millimeters.", Feedback(Curve(0, 0, 20, 0, 20, 6, 0, 6, 0, 0), Point3d.Origin, facade));
        }

        [Fact]
        public void RoomProgramCapsCountsPredictsAutoOnesAndReportsAMissingModel()
        {
            var facade = new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0));
            var boundary = Curve(0, 0, 10, 0, 10, 8, 0, 8, 0, 0);
            // Asked for 9 beds, 0 baths and 5 kitchens on 80 m², the program comes back as 4, 1
            // and 1.
            var program = Program(boundary, facade, 9, 0, 5);
            Assert.Equal((4, 1, 1), (program.Beds, program.Baths, program.Kitchen));

            // Germany in the shipped model: 30 m² a bedroom, 85 m² a bathroom; 80 m² gives 2 and 0 (capped to 1).
            program = Program(boundary, facade, -1, -1);
            Assert.Equal((2, 1), (program.Beds, program.Baths));

            // With no model in this folder, a count of -1 cannot be predicted and creation fails
            // with the message below.
            HP.modelDirectory = Path.Combine(Path.GetTempPath(), "no-model-here");
            Assert.Equal("Could not predict a room program from the input geometry.", Feedback(boundary, Point3d.Origin, facade, -1));
        }

        [Fact]
        public void ClustersShareARootAndSkippedClustersLoseAllTheirBranches()
        {
            var facade = new LineCurve(new Point3d(0, 0, 0), new Point3d(12, 0, 0));
            // A mirrored, quarter-turned and moved copy of the L-shape, congruent to branch 0's
            // boundary.
            var moved = Turned(LShape, true, Math.PI / 2, 30, 5);
            // Branch 2's entrance is a sixth of the way along a 12 m edge, 2 m from its start,
            // matching (2, 0) in branch 0. Branch 3 reuses the L-shape but puts its facade on the
            // right-hand edge.
            var inputs = BranchInputs(
                BranchInput(Curve(LShape), new Point3d(2, 0, 0), facade),
                BranchInput(Curve(Rectangle), new Point3d(2, 0, 0), facade),
                BranchInput(moved, moved.Point(0) + (moved.Point(1) - moved.Point(0)) / 6, new LineCurve(moved.Point(0), moved.Point(1))),
                BranchInput(Curve(LShape), new Point3d(2, 0, 0), new LineCurve(new Point3d(12, 0, 0), new Point3d(12, 9, 0))));
            var graph = (Graph)Call("FindClusters", inputs);
            var roots = graph.NodesWithoutIncomingEdges().ToArray();
            // Only branch 2 has an incoming edge, from branch 0, so 0, 1 and 3 are roots.
            Assert.Equal(new[] { 0, 1, 3 }, roots);
            // Collecting from the first root brings in its member 2; the other roots have no
            // members and give only themselves.
            Assert.Equal(new[] { 0, 2 }, ((HashSet<int>)Call("CollectClusterBranchIndexes", graph, roots.Take(1))).OrderBy(i => i));
            Assert.Equal(new[] { 1, 3 }, ((HashSet<int>)Call("CollectClusterBranchIndexes", graph, roots.Skip(1))).OrderBy(i => i));
        }

        private Planning.Result Generate(object branchInput, int tries = 6)
        {
            // GeneratePlans takes the GenerateInput property of the branch input and a number of
            // tries.
            return (Planning.Result)Call("GeneratePlans", Property(branchInput, "GenerateInput"), tries);
        }

        [Fact]
        public void GenerationKeepsDistinctPlansAndReportsFailures()
        {
            var facade = new LineCurve(new Point3d(0, 0, 0), new Point3d(12, 0, 0));
            var lShaped = Generate(BranchInput(Curve(LShape), new Point3d(2, 0, 0), facade));
            Assert.Equal("Successful", lShaped.Feedback);
            Assert.True(lShaped.Plans.Count > 1);
            Assert.All(lShaped.Plans, p => Assert.True(p.Meta.ParsedInputToRoomsCorrectly));

            Assert.Single(Generate(BranchInput(Curve(Rectangle), new Point3d(2, 0, 0), facade)).Plans);

            var small = Generate(BranchInput(Curve(0, 0, 2, 0, 2, 2, 0, 2, 0, 0), new Point3d(1, 0, 0), new LineCurve(new Point3d(0, 0, 0), new Point3d(2, 0, 0))));
            Assert.Empty(small.Plans);
            Assert.StartsWith("The boundary is too small", small.Feedback);

            services.Close();
            // With the services closed, two tries are enough to show the request failure in the
            // feedback.
            Assert.StartsWith("Generation request failed", Generate(BranchInput(Curve(Rectangle), new Point3d(2, 0, 0), facade), 2).Feedback);
        }

        [Fact]
        public void MemberPlansAreMappedOntoTheMemberAndTurnedBack()
        {
            var facade = new LineCurve(new Point3d(0, 0, 0), new Point3d(12, 0, 0));
            var root = BranchInput(Curve(LShape), new Point3d(2, 0, 0), facade);
            // Turned by π/2 + 0.2, not a right angle, so the member is not axis-aligned and its
            // plans need the rotate-back step.
            var turned = Turned(LShape, true, Math.PI / 2 + 0.2, 30, 5);
            var member = BranchInput(turned, turned.Point(0) + (turned.Point(1) - turned.Point(0)) / 6, new LineCurve(turned.Point(0), turned.Point(1)));
            var graph = (Graph)Call("FindClusters", BranchInputs(root, member));
            // Member 1 hangs under root 0, and that single edge carries the transform from the
            // root's geometry to the member's.
            var edge = graph.GetOutgoingEdges(0).Single();

            var result = (Planning.Result)Call("TransformAndRotateResult", Generate(root), edge.Data, member);
            // The member outline in millimetres. Skip(1) drops the first point, which the closed
            // polyline repeats at its end, so each corner appears once.
            var outline = new PFPolygon(turned.ToPolyline().Skip(1).Select(p => new IntPoint((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000))));
            Assert.NotEmpty(result.Plans);
            // Each room corner must lie inside the outline or within 2 mm of it.
            Assert.All(result.Plans.SelectMany(p => p.Rooms).SelectMany(r => r.Boundary.Points), p => Assert.True(outline.Contains(p.ToPoint2D()) || Geo.Distance(outline.ClosestOutlinePoint(p.ToPoint2D()), p.ToPoint2D()) <= 2, p.X + "," + p.Y));
            // The rooms must cover the member's area to within 1 %.
            Assert.InRange(result.Plans[0].Rooms.Sum(r => r.Boundary.Area()) / outline.Area(), 0.99, 1.01);
        }

        [Fact]
        public void OutputHasOneBranchPerInputPathAndRemarksForEmptyOnes()
        {
            var root = BranchInput(Curve(Rectangle), new Point3d(2, 0, 0), new LineCurve(new Point3d(0, 0, 0), new Point3d(12, 0, 0)));
            var tree = Tree(new GH_Curve(Curve(Rectangle)), new GH_Curve(Curve(Rectangle)));
            // The second result stands for a branch with no plans and its feedback, paired with a
            // null conversion below.
            var results = new[] { Generate(root), new Planning.Result(new List<Plan>(), "Skipped.") };
            var conversions = new[] { (RhinoUtils.Conversion)Property(root, "Conversion"), null };
            var batch = Call("ToBatchResult", results, conversions, tree);
            Call("SetDataToOutput", new GH_DataAccess(component.Params), batch, tree);

            var output = component.Params.Output[0].VolatileData;
            Assert.Equal(new[] { new GH_Path(0), new GH_Path(1) }, output.Paths);
            var plan = Assert.IsType<PlanFinderGH.GHPlan>(Assert.Single(output.get_Branch(0)));
            Assert.Contains("Living 12.0 m²", plan.ToString());
            Assert.Empty(output.get_Branch(1));
            // The empty branch's feedback becomes a remark, not a warning.
            Assert.Equal("Skipped.", component.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
        }

        [Fact]
        public void AnExceptionInsideASolveIsLogged()
        {
            var settingsPath = Utilities.GetCustomSettingsPath("PlanFinder");
            var logPath = Path.Combine(Utilities.GetAppDataFolder("PlanFinder"), "error.log");
            Utilities.EnsureAppDataFolderExistence("PlanFinder");
            // Deleting the log first means the assertion below only sees what this run writes.
            File.Delete(logPath);
            // Malformed settings make the solve throw while it reads them.
            File.WriteAllText(settingsPath, "{ not json");
            try
            {
                Run("0,0 10,0 10,8 0,8 0,0|5,0|0,0 10,0");
            }
            finally
            {
                // Removing the file in finally lets later tests read no broken settings, even if
                // Run throws.
                File.Delete(settingsPath);
            }

            Assert.Contains("JsonReaderException", File.ReadAllText(logPath));
            // The exception goes into the log and adds no warning.
            Assert.Empty(Warnings);
        }
    }
}
