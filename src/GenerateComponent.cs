/*
 * Turns one or more room boundaries, each with an entrance point and facade curves, into generated
 * floor plans, with one data-tree branch per boundary. Each branch is checked, rotated so its
 * walls line up with the X/Y axes, and turned into a request plus a float copy used for
 * clustering. Branches whose geometry and room program match are grouped in a graph. Only one root
 * branch per group is sent to the remote service, several tries at once, and the license limits
 * how many groups are generated. The resulting plans are copied to every group member by applying
 * the stored reflection, rotation and translation. Each copy is then rotated back to its branch's
 * original orientation, converted to Rhino units and written to the output tree under the branch's
 * path.
 */
using ClipperLib;
using Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using PluginUtils;
using PluginUtils.ErrorLogging;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using RhinoUtils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Utils.Graph;
using Yolo;
using Yolo.DrawingPlan;
using Yolo.Entities;
using Yolo.Furnishing.Entities;
using Yolo.PlanLibrary.Meta;
using Yolo.Settings;
using Yolo.Utils;

namespace PlanFinderGH.Components
{
    /// <summary>
    /// Grasshopper component that runs the whole generation in SolveInstance; all other members are
    /// static helpers except the two output methods and TryCreateInputForBranch, which go through
    /// instance members.
    /// </summary>
    public class GenerateComponent : GH_Component
    {
        /// <summary>
        /// Read once per process: a GENERATE_ENDPOINT environment variable overrides the built-in
        /// service address for every request.
        /// </summary>
        private static readonly string GenerateEndpoint = Environment.GetEnvironmentVariable("GENERATE_ENDPOINT") ?? "https://generate-service.example/deploystage/myresource/";
        /// <summary>
        /// Countries offered as named values on the Country input. The UnitedKingdom alias in
        /// CountryNames is absent here, so only United_Kingdom appears in the input's value list.
        /// </summary>
        private static readonly Country[] SupportedCountries =
        {
            Country.Netherlands,
            Country.Germany,
            Country.United_Kingdom,
            Country.Sweden,
            Country.Austria,
            Country.Belgium,
            Country.Switzerland,
            Country.Denmark,
            Country.Norway,
            Country.Spain,
            Country.France,
            Country.Other
        };

        /// <summary>
        /// Maps countries to the display names sent in the request preferences. Both United Kingdom
        /// enum members map to the same string; CountryEnumToString falls back to the Other entry
        /// for any country not listed.
        /// </summary>
        private static readonly Dictionary<Country, string> CountryNames = new Dictionary<Country, string>
        {
            { Country.Netherlands, "Netherlands" },
            { Country.Germany, "Germany" },
            { Country.United_Kingdom, "United Kingdom" },
            { Country.UnitedKingdom, "United Kingdom" },
            { Country.Sweden, "Sweden" },
            { Country.Austria, "Austria" },
            { Country.Belgium, "Belgium" },
            { Country.Switzerland, "Switzerland" },
            { Country.Denmark, "Denmark" },
            { Country.Norway, "Norway" },
            { Country.Spain, "Spain" },
            { Country.France, "France" },
            { Country.Other, "Other" }
        };

        /// <summary>
        /// One shared client serves all parallel requests of all solves. Its 30-second timeout
        /// makes a slow request end in a TaskCanceledException, which TryGenerateSingleAsync turns
        /// into failure feedback.
        /// </summary>
        private static readonly HttpClient GenerateHttpClient = CreateGenerateHttpClient();
        /// <summary>
        /// Sentinel feedback for a result with no plans. UpdateFirstFailureFeedback compares
        /// against this exact string to decide whether a failure message may still replace it.
        /// </summary>
        private const string DefaultNoPlansFeedback = "Generation did not return any plans.";
        /// <summary>
        /// Caps on how many distinct geometry clusters one solve generates; clusters beyond the cap
        /// get skip feedback instead of plans.
        /// </summary>
        private const int FreeTrialUniqueGeometryLimit = 8;
        private const int LicensedUniqueGeometryLimit = 16;
        /// <summary>
        /// Caps the concurrent GeneratePlans calls in Parallel.For. Each of those calls opens as
        /// many concurrent requests as there are tries.
        /// </summary>
        private const int MaxInFlightGenerationRequests = 4;
        /// <summary>
        /// Number of parallel service requests per cluster, chosen by license type in
        /// GenerationTriesByLicense.
        /// </summary>
        private const int MaxTriesForFree = 8;
        private const int MaxTriesForBasic = 12;
        private const int MaxTriesForUltimate = 24;

        /// <summary>
        /// Immutable per-branch outcome of input preparation. It holds either feedback for an
        /// invalid branch, or everything later steps need: the request, the float geometry and keys
        /// for clustering, the unit conversion, and the angle and anchor that undo the
        /// axis-alignment rotation.
        /// </summary>
        private sealed class BranchGenerationInput
        {
            private BranchGenerationInput(
                bool isValid,
                string feedback,
                Planning.Generate.Input.Input generateInput,
                Planning.InputGeometryFloat inputGeometryFloat,
                int clusterProgramKey,
                int clusterCountryKey,
                RhinoUtils.Conversion conversion,
                double rotateBackAngle,
                ClipperLib.IntPoint rotateBackAnchor)
            {
                IsValid = isValid;
                Feedback = feedback;
                GenerateInput = generateInput;
                InputGeometryFloat = inputGeometryFloat;
                ClusterProgramKey = clusterProgramKey;
                ClusterCountryKey = clusterCountryKey;
                Conversion = conversion;
                RotateBackAngle = rotateBackAngle;
                RotateBackAnchor = rotateBackAnchor;
            }

            public bool IsValid { get; }
            public string Feedback { get; }
            public Planning.Generate.Input.Input GenerateInput { get; }
            public Planning.InputGeometryFloat InputGeometryFloat { get; }
            public int ClusterProgramKey { get; }
            public int ClusterCountryKey { get; }
            public RhinoUtils.Conversion Conversion { get; }
            public double RotateBackAngle { get; }
            public ClipperLib.IntPoint RotateBackAnchor { get; }

            /// <summary>
            /// Blank or null feedback becomes "Invalid input." so the branch still reports a
            /// reason. Every geometric field is null or zero, and the anchor is the origin.
            /// </summary>
            public static BranchGenerationInput Invalid(string feedback)
            {
                var validFeedback = string.IsNullOrWhiteSpace(feedback) ? "Invalid input." : feedback;
                return new BranchGenerationInput(false, validFeedback, null, null, 0, 0, null, 0, Geometry.Geo.origin);
            }

            /// <summary>
            /// Feedback is fixed to "Successful"; SolveInstance only reads Conversion and the
            /// geometry fields of branches built here.
            /// </summary>
            public static BranchGenerationInput Valid(
                Planning.Generate.Input.Input generateInput,
                Planning.InputGeometryFloat inputGeometryFloat,
                int clusterProgramKey,
                int clusterCountryKey,
                RhinoUtils.Conversion conversion,
                double rotateBackAngle,
                ClipperLib.IntPoint rotateBackAnchor)
            {
                return new BranchGenerationInput(true, "Successful", generateInput, inputGeometryFloat, clusterProgramKey, clusterCountryKey, conversion, rotateBackAngle, rotateBackAnchor);
            }
        }

        /// <summary>
        /// Links one branch to the entry in uniqueResults that its plans come from, plus the
        /// transform that maps the root's geometry onto this branch's geometry.
        /// </summary>
        private sealed class ClusterAssignment
        {
            public ClusterAssignment(int branchIndex, int uniqueResultIndex, Geometry.Float.TransformFloat transformToBranch)
            {
                BranchIndex = branchIndex;
                UniqueResultIndex = uniqueResultIndex;
                TransformToBranch = transformToBranch;
            }

            public int BranchIndex { get; }
            public int UniqueResultIndex { get; }
            public Geometry.Float.TransformFloat TransformToBranch { get; }
        }

        /// <summary>
        /// Registers the component's display name, nickname, description, tab and panel.
        /// </summary>
        public GenerateComponent()
            : base("Plan Generate", "Generate", "Generate plans according to input geometry.", "PlanFinder", "Generate")
        {
        }

        public override Guid ComponentGuid => new Guid("56588D01-F990-485A-AFB9-63C0595C3784");

        /// <summary>
        /// Boundary, entrance and facades are read as whole trees, so branches are paired by
        /// position. The room counts and the country are single items, so they apply to every
        /// branch.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Boundary", "B", "Boundary as closed curve", GH_ParamAccess.tree);
            pManager.AddPointParameter("Entrance", "E", "Entrance as point", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Facade(s)", "F", "Facade(s) of the intended plan", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Beds", "Be", "Amount of bedrooms. Use -1 to auto-predict.", GH_ParamAccess.item, -1);
            // Params.Input[n] is indexed by registration order, so each Optional flag must follow
            // its own AddIntegerParameter call. Adding or reordering inputs shifts these indexes
            // and the DA.GetData indexes in SolveInstance.
            Params.Input[3].Optional = true;
            pManager.AddIntegerParameter("Baths", "Ba", "Amount of bathrooms. Use -1 to auto-predict.", GH_ParamAccess.item, -1);
            Params.Input[4].Optional = true;
            pManager.AddIntegerParameter("WC", "W", "Amount of WC rooms (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item, -1);
            Params.Input[5].Optional = true;
            pManager.AddIntegerParameter("Storage", "S", "Amount of storage rooms (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item, -1);
            Params.Input[6].Optional = true;
            pManager.AddIntegerParameter("Kitchen", "K", "Amount of kitchens (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item, -1);
            Params.Input[7].Optional = true;
            pManager.AddIntegerParameter("Walk-In Closet", "C", "Amount of walk-in closets (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item, -1);
            Params.Input[8].Optional = true;
            pManager.AddIntegerParameter("Meterbox", "M", "Amount of meter boxes (0 or 1). Use -1 to auto-predict.", GH_ParamAccess.item, -1);
            Params.Input[9].Optional = true;
            // The default is Germany's enum value. An unconnected Country input therefore produces
            // German preferences, not Other.
            pManager.AddIntegerParameter("Country", "Co", "Country used for generation preferences", GH_ParamAccess.item, (int)Country.Germany);
            Params.Input[10].Optional = true;
            // pManager[10] is cast with "as", so a non-integer parameter at that index gives null,
            // which AddCountryNamedValues ignores.
            AddCountryNamedValues(pManager[10] as Param_Integer);
        }

        /// <summary>
        /// Output tree whose branches mirror the boundary tree's paths; SetDataToOutput fills it.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Plans", "P", "Generated Plans", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Steps run in a fixed order: read inputs, check environment and tree shape, load settings
        /// and license, prepare every branch, cluster, generate roots in parallel, map results onto
        /// members, then convert and output. Any exception anywhere is only logged through the
        /// plugin logger, and no output is set for that solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            try
            {
                DA.GetDataTree(0, out GH_Structure<GH_Curve> boundaryCurveTreeGh);
                DA.GetDataTree(1, out GH_Structure<GH_Point> entranceTreeGh);
                DA.GetDataTree(2, out GH_Structure<GH_Curve> facadeTreeGh);

                // -1 means "predict"; any other value is bounded here and bounded again with the
                // same limits in ValueOrPrediction. Baths has a minimum of 1, while the other
                // counts start at 0.
                var beds = ReadOptionalIntInput(DA, 3, 0, 4);
                var baths = ReadOptionalIntInput(DA, 4, 1, 4);
                var wc = ReadOptionalIntInput(DA, 5, 0, 1);
                var storage = ReadOptionalIntInput(DA, 6, 0, 1);
                var kitchen = ReadOptionalIntInput(DA, 7, 0, 1);
                var walkInCloset = ReadOptionalIntInput(DA, 8, 0, 1);
                var meterbox = ReadOptionalIntInput(DA, 9, 0, 1); 

                // Preset to Germany so that the registered default is kept if GetData fails.
                // ParseCountry then turns undefined values and Unknown into Other.
                var countryInt = (int)Country.Germany;
                DA.GetData(10, ref countryInt);
                var country = ParseCountry(countryInt);

                // The model unit system comes from the active document. Without a document the
                // solve stops before any geometry is converted.
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No active Rhino document found. Unit system is read from the active document.");
                    return;
                }

                var unitSystem = doc.ModelUnitSystem;

                // Assets and models are looked up under the plugin's app-data folder. A missing
                // assets directory ends the solve with a reinstall hint.
                Utilities.EnsureAppDataFolderExistence("PlanFinder");
                var assetsPath = AssetPaths.GetAssetsPath();
                if (!Directory.Exists(assetsPath))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Assets directory does not exist. Expected path: " + assetsPath + ". Try installing the plugin again.");
                    return;
                }

                // All three trees must be non-empty and have the same path count, because branch i
                // of each tree is read by the same index i.
                if (!VerifyTrees(boundaryCurveTreeGh, entranceTreeGh, facadeTreeGh))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Boundary, entrance and facade trees need to match in path count.");
                    return;
                }

                // Stops when every boundary item is null, even though the path counts matched.
                if (!boundaryCurveTreeGh.NonNulls.Any())
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input boundary curves are null or empty.");
                    return;
                }

                // Global state used by the planning library: the model folder, the loaded custom
                // settings and the cleared generate filters. TryGenerateSingleAsync later
                // validates plans against these settings, so they must be set before any request
                // runs.
                HP.modelDirectory = AssetPaths.GetModelsPath();
                CustomSettingsPresenter.Load(Utilities.GetCustomSettingsPath("PlanFinder"));
                CustomSettingsPresenter.CustomSettings.ResetGenerateFilters();

                // The license is checked after the input checks, so a malformed tree reports its
                // own warning first.
                var license = CheckLic();
                if (!license.Ok)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, license.FeedBack);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Try the Activate component to start the trial version, or buy a license on layout-licenses.example");
                    return;
                }

                // The license type is stored in the shared settings and also picks the number of
                // tries, 8, 12 or 24 for types 0, 1 and other.
                CustomSettingsPresenter.CustomSettings.LicenseType = license.LicenseType;
                var tries = GenerationTriesByLicense(license.LicenseType);

                // One entry per boundary path, indexed like the trees. Invalid branches get an
                // Invalid record instead of being dropped, so indexes stay aligned with the output
                // paths.
                var branchInputs = new BranchGenerationInput[boundaryCurveTreeGh.PathCount];
                for (var i = 0; i < boundaryCurveTreeGh.PathCount; i++)
                {
                    var branchValid = TryCreateInputForBranch(
                        boundaryCurveTreeGh,
                        entranceTreeGh,
                        facadeTreeGh,
                        i,
                        unitSystem,
                        country,
                        beds,
                        baths,
                        wc,
                        storage,
                        kitchen,
                        walkInCloset,
                        meterbox,
                        out var generateInput,
                        out var inputGeometryFloat,
                        out var clusterProgramKey,
                        out var clusterCountryKey,
                        out var conversion,
                        out var rotateBackAngle,
                        out var rotateBackAnchor,
                        out var feedback
                    );

                    // The out values are only used when the branch is valid; on failure only
                    // feedback is kept.
                    branchInputs[i] = branchValid
                        ? BranchGenerationInput.Valid(
                            generateInput,
                            inputGeometryFloat,
                            clusterProgramKey,
                            clusterCountryKey,
                            conversion,
                            rotateBackAngle,
                            rotateBackAnchor)
                        : BranchGenerationInput.Invalid(feedback);
                }

                // planResults and branchConversions share the branch index. Invalid branches get
                // their feedback result now and keep a null conversion, which ToBatchResult treats
                // as "no plans to convert".
                var planResults = new Planning.Result[boundaryCurveTreeGh.PathCount];
                var branchConversions = new RhinoUtils.Conversion[boundaryCurveTreeGh.PathCount];
                var solvableBranchIndexes = new List<int>();

                // Every branch index lands in exactly one of two groups: invalid branches, which
                // get a result here, and solvable branches, whose results are filled by the
                // cluster mapping or the fallback below.
                for (var i = 0; i < branchInputs.Length; i++)
                {
                    if (!branchInputs[i].IsValid)
                    {
                        planResults[i] = new Planning.Result(new List<Plan>(), branchInputs[i].Feedback);
                        continue;
                    }

                    branchConversions[i] = branchInputs[i].Conversion;
                    solvableBranchIndexes.Add(i);
                }

                // Graph nodes cover only valid branches. Node payload Item2 is the branch index
                // used to read branchInputs and planResults.
                var graph = FindClusters(branchInputs);
                // Nodes without incoming edges are cluster roots; one generation call is made per
                // root, and its plans are reused for the root's successors.
                var uniqueNodeIndexes = graph.NodesWithoutIncomingEdges().ToArray();
                var uniqueGeometryLimit = UniqueGeometryLimitByLicense(license.LicenseType);
                // Roots are taken in the order the graph returns them. For example, 20 roots with
                // the free trial limit of 8 generate the first 8 and skip 12.
                var generationRootNodeIndexes = uniqueNodeIndexes.Take(uniqueGeometryLimit).ToArray();
                var skippedUniqueNodeIndexes = uniqueNodeIndexes.Skip(uniqueGeometryLimit).ToArray();

                // Each skipped root and all nodes reachable from it get skip feedback. Otherwise
                // their entries would fall through to the generic "could not map" fallback.
                if (skippedUniqueNodeIndexes.Length > 0)
                {
                    // CollectClusterBranchIndexes walks every outgoing edge transitively, so
                    // members several edges below a skipped root are covered too.
                    var skippedBranchIndexes = CollectClusterBranchIndexes(graph, skippedUniqueNodeIndexes);
                    const string limitSkippedFeedback = "Skipped because unique input geometry limit was exceeded for your license.";
                    foreach (var branchIndex in skippedBranchIndexes)
                    {
                        planResults[branchIndex] = new Planning.Result(new List<Plan>(), limitSkippedFeedback);
                    }

                    // Only type 0 is called a free trial; every other type is reported as
                    // licensed, matching UniqueGeometryLimitByLicense.
                    var licenseType = license.LicenseType == 0 ? "free trial" : "licensed";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Found " + uniqueNodeIndexes.Length + " unique input geometries. The " + licenseType + " limit is " + uniqueGeometryLimit + "; skipping " + skippedUniqueNodeIndexes.Length + " unique input geometries.");
                }

                // Upper bound on requests open at once: at most four roots run together, each with
                // tries parallel requests. For example, 3 roots with 12 tries gives 36. The
                // process-wide connection limit is only raised, never lowered.
                var maxConcurrentClusters = Math.Min(generationRootNodeIndexes.Length, MaxInFlightGenerationRequests);
                var totalPossibleRequests = maxConcurrentClusters * tries;
                var desiredConnectionLimit = Math.Max(1, totalPossibleRequests);
                ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, desiredConnectionLimit);

                var uniqueResults = new Planning.Result[generationRootNodeIndexes.Length];
                // Degree of parallelism is the root count capped at 4, and at least 1 even when
                // there are no roots.
                var parallelOptions = CreateBranchParallelOptions(generationRootNodeIndexes.Length);
                // Each iteration writes only its own slot of uniqueResults, so the array needs no
                // lock. GeneratePlans blocks its worker thread until all its tries finish.
                Parallel.For(0, generationRootNodeIndexes.Length, parallelOptions, i =>
                {
                    var nodeIndex = generationRootNodeIndexes[i];
                    var branchIndex = graph.Nodes[nodeIndex].Item2;
                    uniqueResults[i] = GeneratePlans(branchInputs[branchIndex].GenerateInput, tries);
                });

                // Builds the branch-to-result mapping: the root itself uses the identity
                // transform, and each successor uses the transform stored on the edge.
                var clusterAssignments = new List<ClusterAssignment>();
                for (var i = 0; i < generationRootNodeIndexes.Length; i++)
                {
                    var nodeIndex = generationRootNodeIndexes[i];
                    var branchIndex = graph.Nodes[nodeIndex].Item2;
                    clusterAssignments.Add(new ClusterAssignment(branchIndex, i, IdentityClusterTransform()));
                    // Only edges leaving a root are followed here. A solvable branch that receives
                    // no assignment is caught by the fallback loop below.
                    foreach (var edge in graph.GetOutgoingEdges(nodeIndex))
                    {
                        var targetBranchIndex = graph.Nodes[edge.To].Item2;
                        clusterAssignments.Add(new ClusterAssignment(targetBranchIndex, i, edge.Data));
                    }
                }

                // A branch that gets several assignments keeps the last one written.
                foreach (var assignment in clusterAssignments)
                {
                    var branchInput = branchInputs[assignment.BranchIndex];
                    // Each assignment gets its own deep copy of the root's plans, so moving one
                    // branch's plans never moves another branch's.
                    var transformed = TransformAndRotateResult(
                        uniqueResults[assignment.UniqueResultIndex],
                        assignment.TransformToBranch,
                        branchInput);
                    planResults[assignment.BranchIndex] = transformed;
                }

                // ??= keeps results that were already set, including skip feedback, and gives any
                // other solvable branch without plans an explanatory message. After this loop no
                // entry of planResults is null.
                foreach (var branchIndex in solvableBranchIndexes)
                {
                    planResults[branchIndex] ??= new Planning.Result(new List<Plan>(), "Could not map clustered generation result to this branch.");
                }

                // Converts each branch's plans from internal integer geometry to Grasshopper plans
                // with the branch's unit conversion and tree path.
                var planResultToOutput = ToBatchResult(planResults, branchConversions, boundaryCurveTreeGh);

                SetDataToOutput(DA, planResultToOutput, boundaryCurveTreeGh);
            }
            catch (Exception ex)
            {
                PluginUtils.ErrorLogging.Logger.LogError(ex, "PlanFinder", PluginInfo.version);
            }
        }

        /// <summary>
        /// Starts from -1, so an empty or unreadable input means "predict". For example, a user
        /// value of -5 also becomes -1, while non-negative values are bounded by Common.CapValue
        /// with min and max.
        /// </summary>
        private static int ReadOptionalIntInput(IGH_DataAccess DA, int index, int min, int max)
        {
            var value = -1;
            DA.GetData(index, ref value);
            return value < 0 ? -1 : Common.CapValue(value, min, max);
        }

        private static ParallelOptions CreateBranchParallelOptions(int branchCount)
        {
            // With 0 branches this gives 1, with 2 it gives 2, and with 10 it gives 4.
            // MaxDegreeOfParallelism must be positive or -1, hence the lower bound of 1.
            var maxDegreeOfParallelism = Math.Min(Math.Max(branchCount, 1), MaxInFlightGenerationRequests);

            return new ParallelOptions
            {
                MaxDegreeOfParallelism = maxDegreeOfParallelism
            };
        }

        /// <summary>
        /// Integers that are not enum members become Other, and the defined Unknown member is
        /// mapped to Other as well. Any other defined member, including ones missing from
        /// SupportedCountries, passes through.
        /// </summary>
        private static Country ParseCountry(int countryInt)
        {
            var parsedCountry = Enum.IsDefined(typeof(Country), countryInt) ? (Country)countryInt : Country.Other;
            return parsedCountry == Country.Unknown ? Country.Other : parsedCountry;
        }

        /// <summary>
        /// Adds a named value per supported country using the enum member name as label, so the
        /// list shows United_Kingdom with its underscore.
        /// </summary>
        private static void AddCountryNamedValues(Param_Integer paramCountry)
        {
            if (paramCountry == null)
            {
                return;
            }

            foreach (var country in SupportedCountries)
            {
                paramCountry.AddNamedValue(country.ToString(), (int)country);
            }
        }

        /// <summary>
        /// Path counts alone are compared; paths are not checked for equal names, and branch
        /// lengths may differ.
        /// </summary>
        private static bool VerifyTrees(
            GH_Structure<GH_Curve> boundaryCurveTreeGh,
            GH_Structure<GH_Point> entranceTreeGh,
            GH_Structure<GH_Curve> facadeTreeGh
        )
        {
            if (boundaryCurveTreeGh.PathCount == 0 || entranceTreeGh.PathCount == 0 || facadeTreeGh.PathCount == 0)
            {
                return false;
            }

            return boundaryCurveTreeGh.PathCount == entranceTreeGh.PathCount
                && boundaryCurveTreeGh.PathCount == facadeTreeGh.PathCount;
        }

        /// <summary>
        /// Returns the first non-null curve of the branch. feedback stays missingBranchFeedback for
        /// an absent or empty branch and becomes invalidItemFeedback when the branch has items but
        /// none are usable curves.
        /// </summary>
        private static bool TryGetFirstCurveFromBranch(
            GH_Structure<GH_Curve> tree,
            int branchIndex,
            string missingBranchFeedback,
            string invalidItemFeedback,
            out Curve curve,
            out string feedback)
        {
            curve = null;
            feedback = missingBranchFeedback;

            var branch = tree.get_Branch(branchIndex);
            if (branch == null || branch.Count == 0)
            {
                return false;
            }

            // Extra curves after the first usable one are ignored.
            foreach (var item in branch)
            {
                if (item is GH_Curve ghCurve && ghCurve.Value != null)
                {
                    curve = ghCurve.Value;
                    feedback = "Successful";
                    return true;
                }
            }

            feedback = invalidItemFeedback;
            return false;
        }

        /// <summary>
        /// Same contract as TryGetFirstCurveFromBranch, but any GH_Point item is accepted as is,
        /// because Point3d is a value type and has no null to check.
        /// </summary>
        private static bool TryGetFirstPointFromBranch(
            GH_Structure<GH_Point> tree,
            int branchIndex,
            string missingBranchFeedback,
            string invalidItemFeedback,
            out Point3d point,
            out string feedback)
        {
            point = Point3d.Unset;
            feedback = missingBranchFeedback;

            var branch = tree.get_Branch(branchIndex);
            if (branch == null || branch.Count == 0)
            {
                return false;
            }

            foreach (var item in branch)
            {
                if (item is GH_Point ghPoint)
                {
                    point = ghPoint.Value;
                    feedback = "Successful";
                    return true;
                }
            }

            feedback = invalidItemFeedback;
            return false;
        }

        /// <summary>
        /// Collects every non-null curve of the branch. The call succeeds only if at least one
        /// curve is found, and null items are skipped without failing the branch.
        /// </summary>
        private static bool TryGetCurvesFromBranch(
            GH_Structure<GH_Curve> tree,
            int branchIndex,
            string missingBranchFeedback,
            string invalidItemFeedback,
            out List<Curve> curves,
            out string feedback)
        {
            curves = new List<Curve>();
            feedback = missingBranchFeedback;

            var branch = tree.get_Branch(branchIndex);
            if (branch == null || branch.Count == 0)
            {
                return false;
            }

            foreach (var item in branch)
            {
                if (item is GH_Curve ghCurve && ghCurve.Value != null)
                {
                    curves.Add(ghCurve.Value);
                }
            }

            // A branch holding only null items fails with invalidItemFeedback rather than
            // missingBranchFeedback.
            if (curves.None())
            {
                feedback = invalidItemFeedback;
                return false;
            }

            feedback = "Successful";
            return true;
        }

        /// <summary>
        /// Checks one branch and builds its request. Every out value is reset first so failures
        /// return defaults. The geometry is rotated to the axes, validated, converted to integer
        /// units, checked against the Generate limits, paired with a room program, and also
        /// converted to float geometry for clustering. The first failing check sets feedback and
        /// returns false.
        /// </summary>
        private bool TryCreateInputForBranch(
            GH_Structure<GH_Curve> boundaryCurveTreeGh,
            GH_Structure<GH_Point> entranceTreeGh,
            GH_Structure<GH_Curve> facadeTreeGh,
            int branchIndex,
            UnitSystem unitSystem,
            Country country,
            int beds,
            int baths,
            int wc,
            int storage,
            int kitchen,
            int walkInCloset,
            int meterbox,
            out Planning.Generate.Input.Input generateInput,
            out Planning.InputGeometryFloat inputGeometryFloat,
            out int clusterProgramKey,
            out int clusterCountryKey,
            out RhinoUtils.Conversion conversion,
            out double rotateBackAngle,
            out ClipperLib.IntPoint rotateBackAnchor,
            out string feedback)
        {
            generateInput = null;
            inputGeometryFloat = null;
            clusterProgramKey = 0;
            clusterCountryKey = 0;
            conversion = null;
            rotateBackAngle = 0;
            rotateBackAnchor = Geometry.Geo.origin;
            feedback = "Invalid input.";

            // Each helper overwrites feedback, so on failure the helper's branch-specific message
            // is what the caller sees.
            if (!TryGetFirstCurveFromBranch(boundaryCurveTreeGh, branchIndex, $"No boundary in branch {branchIndex}.", $"Boundary cannot be casted to curve in branch {branchIndex}.", out var boundaryCurve, out feedback))
            {
                return false;
            }

            if (!TryGetFirstPointFromBranch(entranceTreeGh, branchIndex, $"No entrance point in branch {branchIndex}.", $"Entrance point is null in branch {branchIndex}.", out var entrancePoint, out feedback))
            {
                return false;
            }

            if (!TryGetCurvesFromBranch(facadeTreeGh, branchIndex, $"No facades in branch {branchIndex}.", $"Facade curves are null in branch {branchIndex}.", out var facadeCurves, out feedback))
            {
                return false;
            }

            // Open boundaries are rejected before the rectilinear check, which reads only segment
            // directions and cannot tell open from closed.
            if (!boundaryCurve.IsClosed)
            {
                feedback = $"Boundary should be a closed curve in branch {branchIndex}.";
                return false;
            }
            // Accepts a boundary whose edges are all near one common rotated orthogonal frame, so
            // a rectangle rotated by 30 degrees passes here.
            if (!IsRectilinearApproximately(boundaryCurve))
            {
                feedback = "For Generate, the boundary should be rectilinear (orthogonal).";
                return false;
            }

            // Rotation that brings the mean edge direction onto the nearest axis. Boundary,
            // facades and entrance all use the same angle and center, so they stay consistent with
            // each other.
            var axisAlignmentRotation = ComputeAxisAlignmentRotation(boundaryCurve);
            // The rotation center is kept and converted below as rotateBackAnchor, so that plans
            // can be turned back around the same point.
            var rotationCenter = boundaryCurve.GetBoundingBox(true).Center;
            // The rotated boundary is made straight-edged after rotating; every later step,
            // including the facade test, uses this rotated version.
            var normalizedBoundaryCurve = RotateCurveRhino(boundaryCurve, axisAlignmentRotation, rotationCenter).ToStraightEdged();
            var normalizedFacadeCurves = facadeCurves
                .Select(f => RotateCurveRhino(f, axisAlignmentRotation, rotationCenter))
                .ToList();
            var normalizedEntrancePoint = RotatePointRhino(entrancePoint, axisAlignmentRotation, rotationCenter);

            // The entrance is projected onto the rotated boundary, so a point slightly off the
            // outline still becomes a valid entrance on it.
            var closestEntrancePoint = normalizedBoundaryCurve.ClosestPoint(normalizedEntrancePoint);
            if (!closestEntrancePoint.IsValid)
            {
                feedback = $"Could not project entrance point to boundary in branch {branchIndex}.";
                return false;
            }

            // Facades are tested in model units against the document tolerance, before any
            // conversion to integer units.
            var geometryTolerance = GetGeometryTolerance(unitSystem);
            if (!AreFacadesOnBoundary(normalizedBoundaryCurve, normalizedFacadeCurves, geometryTolerance))
            {
                feedback = $"Facade curve(s) should lie on the boundary curve in branch {branchIndex}.";
                return false;
            }

            // The user input holds the rotated geometry, so every converted form built from it,
            // and every plan generated from those, lies in the rotated frame.
            var inputUser = new InputUser(false, unitSystem)
            {
                Boundary = normalizedBoundaryCurve,
                Facades = normalizedFacadeCurves,
                Entrance = closestEntrancePoint
            };
            // A false first item means the boundary failed validation, and the second item carries
            // the message shown to the user.
            var validationResult = inputUser.ValidateBoundary(false, true);

            if (!validationResult.Item1)
            {
                feedback = validationResult.Item2;
                return false;
            }

            // Converts the model-unit geometry into the integer polygon space used by the request
            // and by the plan parser.
            var convertedInput = new ConvertInput(inputUser, unitSystem);

            if (convertedInput.EntrancePoints.None())
            {
                feedback = $"Could not parse entrance point in branch {branchIndex}.";
                return false;
            }

            // Second orthogonality test, made after conversion to integers: each edge must be
            // nearly horizontal or vertical in the converted space, not just rectilinear in some
            // rotated frame.
            if (!IsAxisAlignedApproximately(convertedInput.Boundary))
            {
                feedback = "For Generate, the boundary should be rectilinear (orthogonal), but can be globally rotated.";
                return false;
            }
            // The size limit is checked on the converted polygon, whose units the message
            // describes as millimetres.
            if (!IsWithinGenerateMaxDimension(convertedInput.Boundary))
            {
                feedback = "For Generate, the boundary cannot be wider or taller than 19.000 millimeters.";
                return false;
            }

            // A null program means prediction failed, and programFeedback explains why.
            var program = BuildProgram(convertedInput, country, beds, baths, wc, storage, kitchen, walkInCloset, meterbox, out var programFeedback);
            if (program == null)
            {
                feedback = programFeedback;
                return false;
            }
            // Only the first converted entrance point is sent, and the request carries no
            // overrides.
            var geometry = new Planning.Generate.Input.Geometry(
                convertedInput.Boundary,
                convertedInput.Facades,
                convertedInput.EntrancePoints.First(),
                new List<Planning.Generate.Input.Override>()
            );

            var preferences = new Planning.Generate.Input.Preferences(program, CountryEnumToString(country));

            // A missing email in the settings is sent as an empty string.
            var emailAddress = CustomSettingsPresenter.CustomSettings.EmailAddress ?? "";

            // TryIndex in Settings is replaced per try inside GeneratePlans, so this instance
            // serves as the template for every copy.
            generateInput = new Planning.Generate.Input.Input(geometry, preferences, new Planning.Generate.Input.Settings(true, 0), emailAddress);
            conversion = convertedInput.Conversion;

            // Float version of the same rotated input for clustering. It uses the conversion's
            // unit system, so it matches the integer geometry above.
            var convertedInputFloat = new ConvertInputFloat(inputUser, conversion.UnitSystem);
            inputGeometryFloat = new Planning.InputGeometryFloat(
                convertedInputFloat.Boundary,
                convertedInputFloat.EntrancePoints,
                convertedInputFloat.EntranceLines,
                convertedInputFloat.Facades
            );
            // Simplifying before clustering lets geometries that differ only by redundant vertices
            // compare as equal.
            inputGeometryFloat.Simplify();

            // Two branches can only share a cluster when both the packed program and the country
            // value are equal.
            clusterProgramKey = PackProgramForCluster(program);
            clusterCountryKey = (int)country;
            // Negating the alignment rotation gives the angle that turns the generated plans back
            // into the user's original orientation.
            rotateBackAngle = -axisAlignmentRotation;
            // The rotation center is converted into the same integer space as the plans, because
            // RotatePlans works on integer points.
            rotateBackAnchor = conversion.RhinoPointToIntPoint(rotationCenter);
            feedback = "Successful";
            return true;
        }

        /// <summary>
        /// Picks the distance tolerance for the facade test. With an active document this is the
        /// document's absolute tolerance, but never below Rhino's zero tolerance. Without a
        /// document it is one unit divided by the unit system's scale factor if that factor is
        /// known and positive, and 0.001 otherwise.
        /// </summary>
        private static double GetGeometryTolerance(UnitSystem unitSystem)
        {
            const double rhinoZeroTolerance = RhinoMath.ZeroTolerance;
            var documentTolerance = RhinoDoc.ActiveDoc != null
                ? RhinoDoc.ActiveDoc.ModelAbsoluteTolerance
                : 0.0;

            if (RhinoDoc.ActiveDoc != null)
            {
                return Math.Max(documentTolerance, rhinoZeroTolerance);
            }

            if (RhinoUtils.Settings.rhinoScaleFactors.TryGetValue(unitSystem, out var unitScale) && unitScale > rhinoZeroTolerance)
            {
                return Math.Max(1.0 / unitScale, rhinoZeroTolerance);
            }

            return 0.001;
        }

        /// <summary>
        /// Every facade has to pass, so one stray facade fails the whole branch. A null boundary or
        /// list also fails; an empty facade list would pass, but TryGetCurvesFromBranch never
        /// produces one.
        /// </summary>
        private static bool AreFacadesOnBoundary(Curve boundary, IEnumerable<Curve> facades, double tolerance)
        {
            if (boundary == null || facades == null)
            {
                return false;
            }

            foreach (var facade in facades)
            {
                if (!IsCurveOnBoundary(boundary, facade, tolerance))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks on-boundary by sampling points rather than comparing whole curves: start, end,
        /// midpoint by length, and the length midpoint of each segment. A null curve, or one
        /// shorter than zero tolerance, is rejected outright.
        /// </summary>
        private static bool IsCurveOnBoundary(Curve boundary, Curve curve, double tolerance)
        {
            if (boundary == null || curve == null || curve.IsShort(RhinoMath.ZeroTolerance))
            {
                return false;
            }

            var samplePoints = new List<Point3d>
            {
                curve.PointAtStart,
                curve.PointAtEnd
            };

            if (curve.NormalizedLengthParameter(0.5, out var midpointParameter))
            {
                samplePoints.Add(curve.PointAt(midpointParameter));
            }

            // Segment midpoints make multi-segment facades test every segment, not just the
            // overall ends and middle.
            foreach (var segment in curve.SafeDuplicateSegments())
            {
                if (segment.NormalizedLengthParameter(0.5, out var segmentMidParameter))
                {
                    samplePoints.Add(segment.PointAt(segmentMidParameter));
                }
            }

            // CPDistance to the boundary must stay within tolerance for every sample point; the
            // first miss ends the check.
            foreach (var samplePoint in samplePoints)
            {
                if (boundary.CPDistance(samplePoint) > tolerance)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rotates plans in place around an integer anchor. A zero angle or a null list returns at
        /// once.
        /// </summary>
        private static void RotatePlans(IEnumerable<Plan> plans, double angleInRadians, ClipperLib.IntPoint anchor)
        {
            if (plans == null || angleInRadians.EqualDoubles(0))
            {
                return;
            }

            foreach (var plan in plans)
            {
                // A new reference-equality set per plan lets objects shared inside one plan move
                // only once, while separate plans never block each other.
                var visited = new HashSet<object>(new ReferenceEqualityComparer());
                RotatePlan(plan, anchor, angleInRadians, visited);
            }
        }

        /// <summary>
        /// Always returns a copy, even for a zero angle, so the user's input curves are never
        /// changed. Rotation is about the Z axis through center.
        /// </summary>
        private static Curve RotateCurveRhino(Curve curve, double angleInRadians, Point3d center)
        {
            if (curve == null)
            {
                return null;
            }

            var rotatedCurve = curve.DuplicateCurve();
            if (angleInRadians.EqualDoubles(0))
            {
                return rotatedCurve;
            }

            rotatedCurve.Rotate(angleInRadians, Vector3d.ZAxis, center);
            return rotatedCurve;
        }

        /// <summary>
        /// Point3d is a struct, so the copy is transformed and the caller's point is left
        /// unchanged.
        /// </summary>
        private static Point3d RotatePointRhino(Point3d point, double angleInRadians, Point3d center)
        {
            if (angleInRadians.EqualDoubles(0))
            {
                return point;
            }

            var rotatedPoint = point;
            var transform = Transform.Rotation(angleInRadians, Vector3d.ZAxis, center);
            rotatedPoint.Transform(transform);
            return rotatedPoint;
        }

        /// <summary>
        /// Finds the clockwise or counter-clockwise turn that best aligns the curve's edges with
        /// the axes. Each segment's direction is reduced to its deviation from the nearest axis
        /// direction, and these deviations are averaged weighted by segment length. For example, a
        /// rectangle rotated by 10 degrees has edges at 10, 100, 190 and -80 degrees, which all
        /// reduce to 10 degrees, so the method returns -10 degrees in radians.
        /// </summary>
        private static double ComputeAxisAlignmentRotation(Curve boundary)
        {
            var segments = boundary.SafeDuplicateSegments();
            if (segments.Length == 0)
            {
                return 0;
            }

            var angleSum = 0.0;
            var totalLength = 0.0;

            foreach (var segment in segments)
            {
                var start = segment.PointAtStart;
                var end = segment.PointAtEnd;
                var dx = end.X - start.X;
                var dy = end.Y - start.Y;
                var segmentLength = Math.Sqrt(dx * dx + dy * dy);

                // Segments shorter than 1e-6 have no usable direction and are left out of both
                // sums.
                if (segmentLength < 1e-6)
                {
                    continue;
                }

                // Minimal angular deviation to the nearest orthogonal (0°/90°/180°/270°).
                var angle = WrapToQuarterTurn(Math.Atan2(dy, dx));
                // Length weighting makes long walls dominate the estimate over short jogs.
                angleSum += angle * segmentLength;
                totalLength += segmentLength;
            }

            // A curve with no usable segment is treated as already aligned.
            if (totalLength < 1e-6)
            {
                return 0;
            }

            // Opposite angle to align mean segment orientation to nearest orthogonal axis.
            return -(angleSum / totalLength);
        }

        /// <summary>
        /// Reduces an angle into the range -45 to +45 degrees. C# % keeps the sign of the dividend,
        /// so 100 degrees gives 10, 80 degrees gives 80 and is then shifted to -10, and -100
        /// degrees gives -10.
        /// </summary>
        private static double WrapToQuarterTurn(double angle)
        {
            const double quarterTurn = Math.PI / 2.0;
            var wrapped = angle % quarterTurn;

            if (wrapped > quarterTurn / 2.0)
            {
                wrapped -= quarterTurn;
            }
            else if (wrapped < -quarterTurn / 2.0)
            {
                wrapped += quarterTurn;
            }

            return wrapped;
        }
        /// <summary>
        /// True when, after applying the curve's own alignment rotation, every segment that is not
        /// degenerate lies within about 0.57 degrees of an axis. A curve with no such segment is
        /// not rectilinear.
        /// </summary>
        private static bool IsRectilinearApproximately(Curve curve)
        {
            var segments = curve.SafeDuplicateSegments();
            if (segments.Length == 0)
            {
                return false;
            }

            var orientationAngle = ComputeAxisAlignmentRotation(curve);
            // atan(0.01) is the angle of a slope of 1 in 100, about 0.0100 radians.
            var axisTolerance = Math.Atan(0.01);
            var hasSegment = false;

            foreach (var segment in segments)
            {
                var start = segment.PointAtStart;
                var end = segment.PointAtEnd;
                var dx = end.X - start.X;
                var dy = end.Y - start.Y;

                if (Math.Sqrt(dx * dx + dy * dy) < 1e-6)
                {
                    continue;
                }

                hasSegment = true;
                // Adding the alignment rotation turns each segment into the aligned frame before
                // measuring its remaining deviation from an axis.
                var normalizedAngle = WrapToQuarterTurn(Math.Atan2(dy, dx) + orientationAngle);
                if (Math.Abs(normalizedAngle) > axisTolerance)
                {
                    return false;
                }
            }

            return hasSegment;
        }

        /// <summary>
        /// Per edge, the smaller absolute extent divided by the larger must not exceed 0.01. For
        /// example, an edge with dx 1000 and dy 5 gives 0.005 and passes, while dy 20 gives 0.02
        /// and fails. Zero-length edges are skipped, so a polygon made only of them passes.
        /// </summary>
        private static bool IsAxisAlignedApproximately(PFPolygon polygon)
        {
            foreach (var line in polygon.ExplodeToLines())
            {
                var deltaX = Math.Abs(line.End().X - line.Start().X);
                var deltaY = Math.Abs(line.End().Y - line.Start().Y);
                var max = Math.Max(deltaX, deltaY);

                if (max == 0)
                {
                    continue;
                }

                // The cast makes the division floating point; integer division would round every
                // ratio below 1 down to 0.
                var normalizedMin = (double)Math.Min(deltaX, deltaY) / max;

                if (normalizedMin > 1e-2)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Computes the bounding box from the exploded edges' end points and requires width and
        /// height of at most 19000 in converted units. A polygon with no edges fails.
        /// </summary>
        private static bool IsWithinGenerateMaxDimension(PFPolygon polygon)
        {
            var lines = polygon.ExplodeToLines();
            if (lines == null || lines.Length == 0)
            {
                return false;
            }

            long minX = long.MaxValue;
            long maxX = long.MinValue;
            long minY = long.MaxValue;
            long maxY = long.MinValue;

            foreach (var line in lines)
            {
                var start = line.Start();
                var end = line.End();
                minX = Math.Min(minX, Math.Min(start.X, end.X));
                maxX = Math.Max(maxX, Math.Max(start.X, end.X));
                minY = Math.Min(minY, Math.Min(start.Y, end.Y));
                maxY = Math.Max(maxY, Math.Max(start.Y, end.Y));
            }

            var width = maxX - minX;
            var height = maxY - minY;
            return width <= 19000 && height <= 19000;
        }

        /// <summary>
        /// Fills each room count from the explicit input or, for -1, from a prediction. The
        /// predictor runs once, and only when at least one count is -1. Any exception from it fails
        /// the branch with feedback, and null is returned.
        /// </summary>
        private static Planning.Generate.Input.Program BuildProgram(
            ConvertInput convertedInput,
            Country country,
            int beds,
            int baths,
            int wc,
            int storage,
            int kitchen,
            int walkInCloset,
            int meterbox,
            out string feedback)
        {
            feedback = "Successful";

            Dictionary<string, int> predictedProgram = null;
            if (beds < 0 || baths < 0 || wc < 0 || storage < 0 || kitchen < 0 || walkInCloset < 0 || meterbox < 0)
            {
                try
                {
                    predictedProgram = Planning.Generate.PredictProgram.Run(
                        convertedInput.Boundary,
                        convertedInput.Facades,
                        convertedInput.EntrancePoints.First(),
                        country
                    );
                }
                catch
                {
                    feedback = "Could not predict a room program from the input geometry.";
                    return null;
                }
            }

            // Prediction keys are looked up by name; a missing key falls back to the minimum for
            // that room type.
            var bedsValue = ValueOrPrediction(beds, predictedProgram, "Bed", 0, 4);
            var bathsValue = ValueOrPrediction(baths, predictedProgram, "Bath", 1, 4);
            var wcValue = ValueOrPrediction(wc, predictedProgram, "WC", 0, 1);
            var storageValue = ValueOrPrediction(storage, predictedProgram, "Storage", 0, 1);
            var kitchenValue = ValueOrPrediction(kitchen, predictedProgram, "Kitchen", 0, 1);
            var walkInClosetValue = ValueOrPrediction(walkInCloset, predictedProgram, "WalkInCloset", 0, 1);
            var meterboxValue = ValueOrPrediction(meterbox, predictedProgram, "FuseBox", 0, 1);

            // All counts here are already bounded to the same limits used in ReadOptionalIntInput.
            return new Planning.Generate.Input.Program(
                bedsValue,
                bathsValue,
                wcValue,
                storageValue,
                kitchenValue,
                walkInClosetValue,
                meterboxValue,
                0
            );
        }

        /// <summary>
        /// Explicit values win and are bounded. Without a prediction or key, the result is min, for
        /// example 1 bath or 0 beds. A predicted value is bounded the same way.
        /// </summary>
        private static int ValueOrPrediction(
            int explicitValue,
            IReadOnlyDictionary<string, int> predictedProgram,
            string key,
            int min,
            int max)
        {
            if (explicitValue >= 0)
            {
                return Common.CapValue(explicitValue, min, max);
            }

            if (predictedProgram == null || !predictedProgram.TryGetValue(key, out var predictedValue))
            {
                return min;
            }

            return Common.CapValue(predictedValue, min, max);
        }

        /// <summary>
        /// Called once for the static field, so the timeout applies to every generation request.
        /// </summary>
        private static HttpClient CreateGenerateHttpClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }
        /// <summary>
        /// Keeps the first non-blank failure message that arrives. The message is only replaced
        /// while latestFeedback still equals the default sentinel. The lock orders concurrent
        /// failures, so later ones are ignored.
        /// </summary>
        private static void UpdateFirstFailureFeedback(string feedback, ref string latestFeedback, object feedbackLock)
        {
            if (string.IsNullOrWhiteSpace(feedback))
            {
                return;
            }

            lock (feedbackLock)
            {
                if (latestFeedback == DefaultNoPlansFeedback)
                {
                    latestFeedback = feedback;
                }
            }
        }

        /// <summary>
        /// Sends tries concurrent requests for one cluster root and blocks until all finish. Each
        /// successful, non-duplicate plan is collected. The result is "Successful" with the plans,
        /// or, if none succeeded, the first failure message or the default sentinel. Zero or
        /// negative tries return the sentinel without any request.
        /// </summary>
        private static Planning.Result GeneratePlans(Planning.Generate.Input.Input input, int tries)
        {
            if (tries <= 0)
            {
                return new Planning.Result(new List<Plan>(), DefaultNoPlansFeedback);
            }

            var generatedPlans = new List<Plan>();
            // A separate copy used by every try for parsing the response, so per-try changes to
            // TryIndex never reach the geometry used to build the plan.
            var originalInput = input.DeepCopy();
            var latestFeedback = DefaultNoPlansFeedback;
            var hasSuccess = 0;
            var plansLock = new object();
            var feedbackLock = new object();
            // These ServicePointManager settings are process-wide and are set again by each
            // concurrent call with the same values.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            ServicePointManager.UseNagleAlgorithm = false;
            ServicePointManager.Expect100Continue = false;

            // Raises the connection limit to at least tries, so one cluster's parallel requests
            // are not held back by a lower limit.
            var desiredConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, tries);
            ServicePointManager.DefaultConnectionLimit = desiredConnectionLimit;

            // GetAwaiter().GetResult() blocks the calling worker thread. ConfigureAwait(false)
            // lets the continuations run without returning to that thread.
            Task.WhenAll(Enumerable.Range(0, tries).Select(async i =>
            {
                // Each try gets its own deep copy with its own TryIndex, so concurrent tries never
                // share a request object.
                var singleInput = input.DeepCopy();
                singleInput.Settings.TryIndex = i;

                var result = await TryGenerateSingleAsync(originalInput, singleInput).ConfigureAwait(false);
                var success = result.Item1;
                var generatedPlan = result.Item2;
                var feedback = result.Item3;

                // Failed tries only contribute feedback; they never stop the other tries.
                if (!success)
                {
                    UpdateFirstFailureFeedback(feedback, ref latestFeedback, feedbackLock);
                    return;
                }

                // The duplicate test and the add happen under one lock, so two equal plans
                // arriving together cannot both be added.
                lock (plansLock)
                {
                    if (generatedPlan == null || generatedPlans.Any(existing => Same(existing, generatedPlan)))
                    {
                        return;
                    }

                    generatedPlans.Add(generatedPlan);
                    // hasSuccess is set only when a plan is actually added. Later duplicates find
                    // it already at 1, so skipping them cannot turn a success into a failure.
                    Interlocked.Exchange(ref hasSuccess, 1);
                }
            })).GetAwaiter().GetResult();
            // hasSuccess is read after Task.WhenAll has completed, so every write to it has
            // already happened.
            var resultingFeedback = hasSuccess == 1
                ? "Successful"
                : latestFeedback;

            return new Planning.Result(generatedPlans, resultingFeedback);
        }

        /// <summary>
        /// The tuple holds success, plan and feedback; failures always carry a null plan.
        /// </summary>
        private static Tuple<bool, Plan, string> GenerateFailure(string feedback)
        {
            return Tuple.Create<bool, Plan, string>(false, null, feedback);
        }

        private static Tuple<bool, Plan, string> GenerateSuccess(Plan plan)
        {
            return Tuple.Create<bool, Plan, string>(true, plan, "Successful");
        }

        /// <summary>
        /// Runs one request and returns a (success, plan, feedback) tuple instead of throwing. The
        /// steps are: post the serialized input, check the HTTP status, parse the response, check
        /// its ok flag and geometry, require axis-aligned rooms, build internal walls from room
        /// edges, snap the entrance to the original boundary, parse into a plan, and check the plan
        /// against the active settings filters.
        /// </summary>
        private static async Task<Tuple<bool, Plan, string>> TryGenerateSingleAsync(Planning.Generate.Input.Input originalInput, Planning.Generate.Input.Input input)
        {
            try
            {
                // The request body wraps the per-try input in a Total object and serializes it
                // with IO.Serialize.
                var generateTotal = new Planning.Generate.Input.Total(input);
                var json = IO.Serialize(generateTotal, true);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                using var response = await GenerateHttpClient.PostAsync(GenerateEndpoint, content).ConfigureAwait(false);
                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // A failed status uses the response body as feedback when it has text; otherwise
                // it uses the numeric status and reason phrase.
                if (!response.IsSuccessStatusCode)
                {
                    return GenerateFailure(string.IsNullOrWhiteSpace(responseJson) ? $"Generation request failed: {(int)response.StatusCode} {response.ReasonPhrase}" : responseJson);
                }
                var ok = false;
                // Both a null result and a false ok flag count as a parse failure.
                var output = IO.SafeDeserialize<Planning.Generate.Output.Output>(responseJson, true, ref ok);
                if (output == null || !ok)
                {
                    return GenerateFailure("Could not parse response from generation service.");
                }

                // The service can answer with HTTP success but mark the result as not ok; its own
                // feedback is used when present.
                if (!output.ok)
                {
                    return GenerateFailure(string.IsNullOrWhiteSpace(output.feedback) ? "Generation service did not return a valid plan." : output.feedback);
                }

                if (output.Rooms == null || output.Entrance == null)
                {
                    return GenerateFailure("Generation service returned empty geometry.");
                }

                // Every room polygon must pass the same 1-in-100 edge test as the input boundary,
                // or the try is rejected.
                if (!AreRoomsAxisAlignedApproximately(output.Rooms))
                {
                    return GenerateFailure("Generated internal geometry is not axis aligned.");
                }

                // Walls are built against the original input boundary, not the service's, so the
                // plan keeps the user's outline.
                var internalWalls = CreateInternalWalls(originalInput.Geometry.Boundary, output.Rooms);
                // Snapping moves the returned entrance onto the original boundary before it is
                // converted to an integer point for the parser.
                output.Entrance.SnapTo(originalInput.Geometry.Boundary);
                // Parsing uses the original boundary and facades together with the walls derived
                // from the rooms.
                var parser = new ParseInput(originalInput.Geometry.Boundary, internalWalls, originalInput.Geometry.Facades, output.Entrance.ToIntPoint());
                var (rooms, roomFunctions) = output.GetFlatRooms();
                var plan = parser.MakePlan(false, rooms, roomFunctions);
                // A plan that exists but whose meta data reports a failed room parse is rejected
                // like a null plan.
                if (plan == null || !plan.Meta.ParsedInputToRoomsCorrectly)
                {
                    return GenerateFailure("Generated room layout could not be parsed into a valid plan.");
                }

                // These filters come from the custom settings loaded and reset in SolveInstance.
                if (!Planning.Generate.Generate.ValidatePlanAgainstSettings(plan))
                {
                    return GenerateFailure("Generated plan does not satisfy active PlanFinder room-size filters.");
                }

                return GenerateSuccess(plan);
            }
            catch (TaskCanceledException ex)
            {
                // The shared client's 30-second timeout ends a request with TaskCanceledException,
                // so it is reported as a timeout.
                return GenerateFailure($"Generation request timed out: {ex.Message}");
            }
            catch (HttpRequestException ex)
            {
                return GenerateFailure($"Generation request failed: {ex.Message}");
            }
            catch (Exception ex)
            {
                return GenerateFailure($"Generation request failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Treats two plans as duplicates when they have the same number of rooms and their sorted
        /// lists of per-room values match within 1e-5. Each value is the room's area plus its
        /// function's index in RoomFunctions.KnownIndexes, so room order does not matter. Two rooms
        /// whose area-plus-index sums are equal also compare as equal.
        /// </summary>
        private static bool Same(Plan a, Plan b)
        {
            // Room counts are compared first, so the lists below always have equal length.
            if (a.Rooms.Length != b.Rooms.Length)
            {
                return false;
            }

            var aRooms = a.Rooms.Select(r => r.Boundary.Area() + RoomFunctions.KnownIndexes[r.RoomFunction]).OrderBy(v => v).ToList();
            var bRooms = b.Rooms.Select(r => r.Boundary.Area() + RoomFunctions.KnownIndexes[r.RoomFunction]).OrderBy(v => v).ToList();

            // Both lists are sorted, so element-wise comparison finds equal sets of rooms in any
            // order.
            return Similarity.Same(aRooms, bRooms, Common.EqualDoubles, 1e-5);
        }

        /// <summary>
        /// Derives internal wall polylines from the room outlines: every room polygon is exploded
        /// into edges, zero-length edges are dropped, duplicates are removed, and only the edges
        /// that FilterOnFullContainment returns for the boundary are kept.
        /// </summary>
        private static IEnumerable<PFPolyline> CreateInternalWalls(
            PFPolygon boundary,
            Dictionary<string, PFPolygon[]> rooms)
        {
            // Rooms next to each other share edges, and Geo.RemoveDuplicates is applied before
            // filtering so a shared edge is not passed on twice.
            var roomLines = Geo.RemoveDuplicates(rooms
                    .GetFlattenedValues()
                    .SelectMany(roomPolygon => roomPolygon.ExplodeToLines())
                    .Where(l => l.Length() > 0)
                    .ToList());

            return boundary
                .FilterOnFullContainment(roomLines)
                .Select(l => l.ToPolyline());
        }

        /// <summary>
        /// A null room dictionary counts as not aligned. Every polygon in every room group must
        /// pass IsAxisAlignedApproximately.
        /// </summary>
        private static bool AreRoomsAxisAlignedApproximately(Dictionary<string, PFPolygon[]> rooms)
        {
            if (rooms == null)
            {
                return false;
            }

            return rooms
                .GetFlattenedValues()
                .All(IsAxisAlignedApproximately);
        }

        /// <summary>
        /// Groups valid branches whose normalized geometry and both cluster keys match; each
        /// edge carries the transform from the root's geometry to the member's. Invalid branches
        /// are filtered out here, so node payload Item2 is the original branch index, not the
        /// position in the filtered list.
        /// </summary>
        private static DAG<Tuple<Planning.InputGeometryFloat, int, int, int>, EnrichedEdge<Geometry.Float.TransformFloat>> FindClusters(BranchGenerationInput[] branchInputs)
        {
            return Planning.Cluster.ClusterInputs.Run(
                branchInputs
                    .Select((input, index) => Tuple.Create(input, index))
                    .Where(input => input.Item1 != null && input.Item1.IsValid)
                    .Select(input => Tuple.Create(
                        input.Item1.InputGeometryFloat,
                        input.Item2,
                        input.Item1.ClusterProgramKey,
                        input.Item1.ClusterCountryKey))
                    .ToList()
            );
        }

        /// <summary>
        /// Turns one root's result into a branch's result. The plans are deep-copied and their
        /// drawings dropped. Then the cluster transform is applied (reflect, rotate about the
        /// origin, translate), drawings are rebuilt, and finally the branch's own alignment
        /// rotation is undone around its anchor. The original feedback is kept, and blank feedback
        /// becomes "Successful".
        /// </summary>
        private static Planning.Result TransformAndRotateResult(
            Planning.Result uniqueResult,
            Geometry.Float.TransformFloat transformToBranch,
            BranchGenerationInput branchInput)
        {
            // A missing unique result turns into an empty result with the default no-plans
            // feedback.
            if (uniqueResult == null)
            {
                return new Planning.Result(new List<Plan>(), DefaultNoPlansFeedback);
            }

            // The same unique result feeds several branches, so only copies are transformed here.
            var plans = DeepCopyPlans(uniqueResult.Plans);
            // Drawings are cleared before the cluster transform so EnsureDrawings rebuilds them
            // from the moved geometry.
            InvalidateDrawings(plans);
            if (plans.Any() && transformToBranch != null)
            {
                // Reflection comes first, so the rotation and translation on the edge apply to the
                // mirrored geometry.
                if (transformToBranch.Reflection)
                {
                    ReflectPlans(plans);
                }

                RotatePlans(plans, transformToBranch.Rotation, Geometry.Geo.origin);
                // The float translation is cut to whole integer units by the cast. For example,
                // 1234.9 becomes 1234.
                TranslatePlans(plans, new ClipperLib.IntPoint((long)transformToBranch.Translation.X, (long)transformToBranch.Translation.Y));
            }
            // Drawings are rebuilt before the final rotation. RotatePlan rotates the drawing
            // together with the geometry, so both end in the user's orientation.
            EnsureDrawings(plans);

            // Runs for roots too, where the cluster transform is the identity. It undoes the
            // rotation applied in TryCreateInputForBranch, around the converted rotation center.
            RotatePlans(plans, branchInput.RotateBackAngle, branchInput.RotateBackAnchor);

            var feedback = string.IsNullOrWhiteSpace(uniqueResult.Feedback)
                ? "Successful"
                : uniqueResult.Feedback;
            return new Planning.Result(plans, feedback);
        }

        /// <summary>
        /// Null input or null plans give an empty list or are skipped; each remaining plan is
        /// copied with Plan.Copy.
        /// </summary>
        private static List<Plan> DeepCopyPlans(IEnumerable<Plan> plans)
        {
            var copiedPlans = new List<Plan>();
            if (plans == null)
            {
                return copiedPlans;
            }

            foreach (var plan in plans)
            {
                if (plan == null)
                {
                    continue;
                }

                copiedPlans.Add(plan.Copy());
            }

            return copiedPlans;
        }

        /// <summary>
        /// A zero translation in both X and Y does nothing. Otherwise each plan gets its own
        /// reference set, as in RotatePlans.
        /// </summary>
        private static void TranslatePlans(IEnumerable<Plan> plans, ClipperLib.IntPoint translation)
        {
            if (plans == null || (translation.X == 0 && translation.Y == 0))
            {
                return;
            }

            foreach (var plan in plans)
            {
                var visited = new HashSet<object>(new ReferenceEqualityComparer());
                TranslatePlan(plan, translation, visited);
            }
        }

        /// <summary>
        /// A plan with an AssetPlan is rotated in a single Plan.Rotate call, and the walk over its
        /// parts and drawing is skipped. Otherwise each reachable part is rotated once, and then
        /// the drawing if it is present and not yet visited.
        /// </summary>
        private static void RotatePlan(Plan plan, ClipperLib.IntPoint anchor, double angleInRadians, ISet<object> visited)
        {
            if (!MarkVisited(plan, visited))
            {
                return;
            }

            if (plan.AssetPlan != null)
            {
                plan.Rotate(anchor, angleInRadians);
                return;
            }

            // For furniture and door points the whole object is rotated, not just its point,
            // unlike TranslatePlan, which moves only the inner geometry.
            TransformPlanReferences(
                plan,
                visited,
                geometry => geometry.Rotate(anchor, angleInRadians),
                point => point.Rotate(anchor, angleInRadians),
                line => line.Rotate(anchor, angleInRadians),
                corner => corner.Rotate(anchor, angleInRadians),
                doorPoint => doorPoint.Rotate(anchor, angleInRadians)
            );

            if (MarkVisited(plan.Drawing, visited))
            {
                plan.Drawing.Rotate(anchor, angleInRadians);
            }
        }

        /// <summary>
        /// Moves the plan's parts, its drawing and its AssetPlan by the same integer offset. Each
        /// object is moved once, because it is tracked by reference in visited.
        /// </summary>
        private static void TranslatePlan(Plan plan, ClipperLib.IntPoint translation, ISet<object> visited)
        {
            if (!MarkVisited(plan, visited))
            {
                return;
            }

            // Translation only shifts the inner point or polyline of furniture and door objects;
            // null inner geometry is skipped by the ?. operator.
            TransformPlanReferences(
                plan,
                visited,
                geometry => geometry.Translate(translation),
                point => point.Point?.Translate(translation),
                line => line.Polyline?.Translate(translation),
                corner => corner.Line?.Translate(translation),
                doorPoint => doorPoint.Point?.Translate(translation)
            );

            if (MarkVisited(plan.Drawing, visited))
            {
                plan.Drawing.Translate(translation);
            }

            // AssetPlan uses a 2D point type, so the integer offset is converted with ToPoint2D.
            if (plan.AssetPlan != null && MarkVisited(plan.AssetPlan, visited))
            {
                plan.AssetPlan.Translate(translation.ToPoint2D());
            }
        }

        /// <summary>
        /// Shared walk for rotate and translate: plan boundary, facades, entrance, wall lists,
        /// virtual dividers, then every room. Each kind of object gets its own transform callback.
        /// </summary>
        private static void TransformPlanReferences(
            Plan plan,
            ISet<object> visited,
            Action<PFMultiPoint> transformGeometry,
            Action<FurniturePoint> transformFurniturePoint,
            Action<FurnitureLine> transformFurnitureLine,
            Action<FurnitureCorner> transformFurnitureCorner,
            Action<Yolo.DoorPlacing.PlacePoint.DoorPoint> transformDoorPoint)
        {
            TransformGeometry(plan.Boundary, visited, transformGeometry);
            TransformGeometryCollection(plan.Facades, visited, transformGeometry);
            TransformFurniturePoint(plan.Entrance, visited, transformFurniturePoint);
            TransformGeometryCollection(plan.BackWall, visited, transformGeometry);
            TransformGeometryCollection(plan.NonRoomWall, visited, transformGeometry);
            TransformGeometryCollection(plan.InteriorWall, visited, transformGeometry);
            TransformGeometryCollection(plan.VirtualDividers, visited, transformGeometry);

            if (plan.Rooms != null)
            {
                foreach (var room in plan.Rooms)
                {
                    TransformRoomReferences(
                        room,
                        visited,
                        transformGeometry,
                        transformFurniturePoint,
                        transformFurnitureLine,
                        transformFurnitureCorner,
                        transformDoorPoint
                    );
                }
            }
        }

        /// <summary>
        /// Walks one room: its geometry, its entrance door point, every furniture option set, and
        /// the lines of every door option. Already visited rooms are skipped.
        /// </summary>
        private static void TransformRoomReferences(
            Room room,
            ISet<object> visited,
            Action<PFMultiPoint> transformGeometry,
            Action<FurniturePoint> transformFurniturePoint,
            Action<FurnitureLine> transformFurnitureLine,
            Action<FurnitureCorner> transformFurnitureCorner,
            Action<Yolo.DoorPlacing.PlacePoint.DoorPoint> transformDoorPoint)
        {
            if (!MarkVisited(room, visited))
            {
                return;
            }

            TransformGeometry(room.Boundary, visited, transformGeometry);
            TransformGeometryCollection(room.Facade, visited, transformGeometry);
            TransformGeometryCollection(room.BackWall, visited, transformGeometry);
            TransformGeometryCollection(room.InternalWall, visited, transformGeometry);
            TransformGeometryCollection(room.NonRoomWall, visited, transformGeometry);
            // A room's entrance is a door point, unlike the plan's entrance, which is a furniture
            // point, so it uses the door-point callback.
            TransformDoorPoint(room.Entrance, visited, transformDoorPoint);

            // Null designers or option lists are skipped by the ?. checks.
            if (room.FurnitureDesigner?.FurnitureOptions != null)
            {
                foreach (var furnitureSet in room.FurnitureDesigner.FurnitureOptions)
                {
                    TransformFurnitureSetReferences(
                        furnitureSet,
                        visited,
                        transformFurniturePoint,
                        transformFurnitureLine,
                        transformFurnitureCorner
                    );
                }
            }

            if (room.DoorDesigner?.DoorOptions != null)
            {
                foreach (var door in room.DoorDesigner.DoorOptions)
                {
                    TransformDoorLine(door, visited, transformGeometry);
                }
            }
        }

        /// <summary>
        /// Applies the callbacks to the points, polylines and corners of a furniture set. Each null
        /// collection is skipped.
        /// </summary>
        private static void TransformFurnitureSetReferences(
            FurnitureSet furnitureSet,
            ISet<object> visited,
            Action<FurniturePoint> transformFurniturePoint,
            Action<FurnitureLine> transformFurnitureLine,
            Action<FurnitureCorner> transformFurnitureCorner)
        {
            if (!MarkVisited(furnitureSet, visited))
            {
                return;
            }

            if (furnitureSet.Points != null)
            {
                foreach (var point in furnitureSet.Points)
                {
                    TransformFurniturePoint(point, visited, transformFurniturePoint);
                }
            }

            if (furnitureSet.Polys != null)
            {
                foreach (var line in furnitureSet.Polys)
                {
                    TransformFurnitureLine(line, visited, transformFurnitureLine);
                }
            }

            if (furnitureSet.Corners != null)
            {
                foreach (var corner in furnitureSet.Corners)
                {
                    TransformFurnitureCorner(corner, visited, transformFurnitureCorner);
                }
            }
        }

        private static void TransformFurniturePoint(FurniturePoint furniturePoint, ISet<object> visited, Action<FurniturePoint> transform)
        {
            if (!MarkVisited(furniturePoint, visited))
            {
                return;
            }

            // The inner point is marked too, so if the same point object shows up later as plain
            // geometry, it is not moved a second time.
            MarkVisited(furniturePoint.Point, visited);
            transform(furniturePoint);
        }

        /// <summary>
        /// Only the wrapper is marked; the callback decides what inside it moves.
        /// </summary>
        private static void TransformFurnitureLine(FurnitureLine furnitureLine, ISet<object> visited, Action<FurnitureLine> transform)
        {
            if (!MarkVisited(furnitureLine, visited))
            {
                return;
            }

            transform(furnitureLine);
        }

        private static void TransformFurnitureCorner(FurnitureCorner furnitureCorner, ISet<object> visited, Action<FurnitureCorner> transform)
        {
            if (!MarkVisited(furnitureCorner, visited))
            {
                return;
            }

            transform(furnitureCorner);
        }

        /// <summary>
        /// Both the door point and its inner point must be unvisited and non-null. A door point
        /// whose Point is null or already moved is not transformed.
        /// </summary>
        private static void TransformDoorPoint(Yolo.DoorPlacing.PlacePoint.DoorPoint doorPoint, ISet<object> visited, Action<Yolo.DoorPlacing.PlacePoint.DoorPoint> transform)
        {
            if (!MarkVisited(doorPoint, visited))
            {
                return;
            }

            if (!MarkVisited(doorPoint.Point, visited))
            {
                return;
            }

            transform(doorPoint);
        }

        /// <summary>
        /// Marks the door line once and transforms its Line like any other geometry.
        /// </summary>
        private static void TransformDoorLine(Yolo.DoorPlacing.DoorLine doorLine, ISet<object> visited, Action<PFMultiPoint> transformGeometry)
        {
            if (!MarkVisited(doorLine, visited))
            {
                return;
            }

            TransformGeometry(doorLine.Line, visited, transformGeometry);
        }

        /// <summary>
        /// Generic over PFMultiPoint subclasses so that typed lists can reuse TransformGeometry; a
        /// null list does nothing.
        /// </summary>
        private static void TransformGeometryCollection<T>(IEnumerable<T> geometries, ISet<object> visited, Action<PFMultiPoint> transformGeometry)
            where T : PFMultiPoint
        {
            if (geometries == null)
            {
                return;
            }

            foreach (var geometry in geometries)
            {
                TransformGeometry(geometry, visited, transformGeometry);
            }
        }

        /// <summary>
        /// Every geometry transform goes through here, so null entries and repeated references are
        /// always filtered out.
        /// </summary>
        private static void TransformGeometry(PFMultiPoint geometry, ISet<object> visited, Action<PFMultiPoint> transform)
        {
            if (!MarkVisited(geometry, visited))
            {
                return;
            }

            transform(geometry);
        }

        /// <summary>
        /// Mirrors each plan once with its own reference set. Unlike TransformAndRotateResult, it
        /// neither resets nor mirrors the drawing, so the drawing must be rebuilt afterwards.
        /// </summary>
        private static void ReflectPlans(IEnumerable<Plan> plans)
        {
            if (plans == null)
            {
                return;
            }

            foreach (var plan in plans)
            {
                var visited = new HashSet<object>(new ReferenceEqualityComparer());
                ReflectPlan(plan, visited);
            }
        }

        /// <summary>
        /// Mirrors the plan-level geometry and entrance, then every room, with MirrorYZ calls on
        /// each object.
        /// </summary>
        private static void ReflectPlan(Plan plan, ISet<object> visited)
        {
            if (!MarkVisited(plan, visited))
            {
                return;
            }

            MirrorGeometry(plan.Boundary, visited);
            MirrorGeometryCollection(plan.Facades, visited);
            MirrorFurniturePoint(plan.Entrance, visited);
            MirrorGeometryCollection(plan.BackWall, visited);
            MirrorGeometryCollection(plan.NonRoomWall, visited);
            MirrorGeometryCollection(plan.InteriorWall, visited);
            MirrorGeometryCollection(plan.VirtualDividers, visited);

            if (plan.Rooms != null)
            {
                foreach (var room in plan.Rooms)
                {
                    ReflectRoom(room, visited);
                }
            }
        }

        /// <summary>
        /// Mirrors all of a room's geometry, its entrance and its furniture and door options, then
        /// calls RefreshCornerSnapper so it works from the mirrored outline.
        /// </summary>
        private static void ReflectRoom(Room room, ISet<object> visited)
        {
            if (!MarkVisited(room, visited))
            {
                return;
            }

            MirrorGeometry(room.Boundary, visited);
            MirrorGeometryCollection(room.Facade, visited);
            MirrorGeometryCollection(room.BackWall, visited);
            MirrorGeometryCollection(room.InternalWall, visited);
            MirrorGeometryCollection(room.NonRoomWall, visited);
            MirrorDoorPoint(room.Entrance, visited);

            if (room.FurnitureDesigner?.FurnitureOptions != null)
            {
                foreach (var furnitureSet in room.FurnitureDesigner.FurnitureOptions)
                {
                    MirrorFurnitureSet(furnitureSet, visited);
                }
            }

            if (room.DoorDesigner?.DoorOptions != null)
            {
                foreach (var door in room.DoorDesigner.DoorOptions)
                {
                    // Door options may be null here; MirrorGeometry ignores a null line.
                    MirrorGeometry(door?.Line, visited);
                }
            }

            // Called after every mirror step of this room, so it sees the final geometry.
            room.RefreshCornerSnapper();
        }

        /// <summary>
        /// Mirrors the points, polylines and corners of one furniture set; each is visited once.
        /// </summary>
        private static void MirrorFurnitureSet(FurnitureSet furnitureSet, ISet<object> visited)
        {
            if (!MarkVisited(furnitureSet, visited))
            {
                return;
            }

            if (furnitureSet.Points != null)
            {
                foreach (var point in furnitureSet.Points)
                {
                    MirrorFurniturePoint(point, visited);
                }
            }

            if (furnitureSet.Polys != null)
            {
                foreach (var line in furnitureSet.Polys)
                {
                    MirrorFurnitureLine(line, visited);
                }
            }

            if (furnitureSet.Corners != null)
            {
                foreach (var corner in furnitureSet.Corners)
                {
                    MirrorFurnitureCorner(corner, visited);
                }
            }
        }

        /// <summary>
        /// Marks the inner point before mirroring the wrapper, so the point is not mirrored again
        /// if it is reached as geometry later.
        /// </summary>
        private static void MirrorFurniturePoint(FurniturePoint furniturePoint, ISet<object> visited)
        {
            if (!MarkVisited(furniturePoint, visited))
            {
                return;
            }

            MarkVisited(furniturePoint.Point, visited);
            furniturePoint.MirrorYZ();
        }

        private static void MirrorFurnitureLine(FurnitureLine furnitureLine, ISet<object> visited)
        {
            if (!MarkVisited(furnitureLine, visited))
            {
                return;
            }

            furnitureLine.MirrorYZ();
        }

        private static void MirrorFurnitureCorner(FurnitureCorner furnitureCorner, ISet<object> visited)
        {
            if (!MarkVisited(furnitureCorner, visited))
            {
                return;
            }

            furnitureCorner.MirrorYZ();
        }

        /// <summary>
        /// Mirrors the inner point if it is new and non-null. Mirrored is toggled whenever the door
        /// point itself is newly visited, so a second reflection restores the flag.
        /// </summary>
        private static void MirrorDoorPoint(Yolo.DoorPlacing.PlacePoint.DoorPoint doorPoint, ISet<object> visited)
        {
            if (!MarkVisited(doorPoint, visited))
            {
                return;
            }

            if (MarkVisited(doorPoint.Point, visited))
            {
                doorPoint.Point?.MirrorYZ();
            }

            doorPoint.Mirrored = !doorPoint.Mirrored;
        }

        /// <summary>
        /// Generic over PFMultiPoint subclasses for the typed geometry lists; a null list does
        /// nothing.
        /// </summary>
        private static void MirrorGeometryCollection<T>(IEnumerable<T> geometries, ISet<object> visited) where T : PFMultiPoint
        {
            if (geometries == null)
            {
                return;
            }

            foreach (var geometry in geometries)
            {
                MirrorGeometry(geometry, visited);
            }
        }

        private static void MirrorGeometry(PFMultiPoint geometry, ISet<object> visited)
        {
            if (!MarkVisited(geometry, visited))
            {
                return;
            }

            geometry.MirrorYZ();
        }

        /// <summary>
        /// Returns true only the first time a non-null instance is seen. The sets use reference
        /// equality, so equal but separate objects are each visited.
        /// </summary>
        private static bool MarkVisited(object instance, ISet<object> visited)
        {
            if (instance == null)
            {
                return false;
            }

            return visited.Add(instance);
        }

        /// <summary>
        /// Clears each non-null plan's drawing so it is rebuilt from transformed geometry.
        /// </summary>
        private static void InvalidateDrawings(IEnumerable<Plan> plans)
        {
            if (plans == null)
            {
                return;
            }

            foreach (var plan in plans)
            {
                if (plan == null)
                {
                    continue;
                }

                plan.Drawing = null;
            }
        }

        /// <summary>
        /// Rebuilds drawings only where missing, so drawings created earlier are kept.
        /// </summary>
        private static void EnsureDrawings(IEnumerable<Plan> plans)
        {
            if (plans == null)
            {
                return;
            }

            foreach (var plan in plans)
            {
                if (plan == null)
                {
                    continue;
                }

                if (plan.Drawing == null)
                {
                    plan.MakeDrawing();
                }
            }
        }

        /// <summary>
        /// Packs the room program into one integer for the cluster key. Beds use bits 0 to 2, baths
        /// bits 3 to 5, and WC, storage, kitchen, walk-in closet, fuse box and shaft use one bit
        /// each from bit 6 to 11. For example, 2 beds, 1 bath, WC, kitchen and fuse box give 2 + 8
        /// + 64 + 256 + 1024 = 1354.
        /// </summary>
        private static int PackProgramForCluster(Planning.Generate.Input.Program program)
        {
            // Each value is bounded first and then masked to its bit width, so no field can spill
            // into its neighbour.
            return 0
                | ((Common.CapValue(program.Beds, 0, 7) & 0x7) << 0)
                | ((Common.CapValue(program.Baths, 0, 7) & 0x7) << 3)
                | ((Common.CapValue(program.WC, 0, 1) & 0x1) << 6)
                | ((Common.CapValue(program.Storage, 0, 1) & 0x1) << 7)
                | ((Common.CapValue(program.Kitchen, 0, 1) & 0x1) << 8)
                | ((Common.CapValue(program.WalkInCloset, 0, 1) & 0x1) << 9)
                | ((Common.CapValue(program.FuseBox, 0, 1) & 0x1) << 10)
                | ((Common.CapValue(program.Shaft, 0, 1) & 0x1) << 11);
        }

        /// <summary>
        /// No reflection, zero rotation and zero translation; RotatePlans and TranslatePlans then
        /// return at once.
        /// </summary>
        private static Geometry.Float.TransformFloat IdentityClusterTransform()
        {
            return new Geometry.Float.TransformFloat(false, 0, new Geometry.Float.Point2D(0, 0));
        }

        /// <summary>
        /// Unlisted countries are sent as the Other name.
        /// </summary>
        private static string CountryEnumToString(Country country)
        {
            return CountryNames.TryGetValue(country, out var countryName) ? countryName : CountryNames[Country.Other];
        }

        /// <summary>
        /// Type 1 gets 12 tries, type 0 gets 8, and any other value, including negative or unknown
        /// types, gets 24.
        /// </summary>
        private static int GenerationTriesByLicense(int licenseType)
        {
            switch (licenseType)
            {
                case 1:
                    return MaxTriesForBasic;
                case 0:
                    return MaxTriesForFree;
                default:
                    return MaxTriesForUltimate;
            }
        }

        /// <summary>
        /// Type 0 gets 8 clusters; every other type gets 16.
        /// </summary>
        private static int UniqueGeometryLimitByLicense(int licenseType)
        {
            return licenseType == 0 ? FreeTrialUniqueGeometryLimit : LicensedUniqueGeometryLimit;
        }

        /// <summary>
        /// Breadth-first walk from the given roots that collects the branch index of every
        /// reachable node. The visited set stops nodes reachable from several roots from being
        /// handled twice.
        /// </summary>
        private static HashSet<int> CollectClusterBranchIndexes(
            DAG<Tuple<Planning.InputGeometryFloat, int, int, int>, EnrichedEdge<Geometry.Float.TransformFloat>> graph,
            IEnumerable<int> rootNodeIndexes)
        {
            var branchIndexes = new HashSet<int>();
            var visitedNodes = new HashSet<int>();
            var queue = new Queue<int>(rootNodeIndexes);

            while (queue.Count > 0)
            {
                var nodeIndex = queue.Dequeue();
                // A node already seen is skipped, so it is never enqueued again from a second
                // parent.
                if (!visitedNodes.Add(nodeIndex))
                {
                    continue;
                }

                branchIndexes.Add(graph.Nodes[nodeIndex].Item2);
                foreach (var outgoingNodeIndex in graph.GetOutgoingNodeIndices(nodeIndex))
                {
                    queue.Enqueue(outgoingNodeIndex);
                }
            }

            return branchIndexes;
        }

        /// <summary>
        /// Creates a new license check for the plugin on every solve.
        /// </summary>
        private static CheckResult CheckLic()
        {
            return new Check("PlanFinder").CheckLicense(5);
        }

        /// <summary>
        /// Converts each branch's plans with that branch's unit conversion. Plans get the branch
        /// path plus their index as their tree path, and blank feedback becomes "Successful". Null
        /// entries stay null and are skipped in SetDataToOutput.
        /// </summary>
        private Tuple<List<GHPlan>, string>[] ToBatchResult(
            Planning.Result[] results,
            RhinoUtils.Conversion[] conversions,
            GH_Structure<GH_Curve> boundaryCurveTreeGh)
        {
            var planResults = new Tuple<List<GHPlan>, string>[boundaryCurveTreeGh.PathCount];

            for (var i = 0; i < boundaryCurveTreeGh.PathCount; i++)
            {
                if (results[i] == null)
                {
                    continue;
                }

                var plansInBranch = new List<GHPlan>();

                var innerPlanResult = results[i].Plans ?? new List<Plan>();
                var conversion = conversions[i];

                // Boundary tree paths decide the output structure, so the outputs line up with the
                // input branches.
                var dataTreePath = boundaryCurveTreeGh.Paths[i];

                // A null conversion only occurs for invalid branches, whose plan lists are empty,
                // so nothing is converted for them.
                if (innerPlanResult.Any() && conversion != null)
                {
                    for (var index = 0; index < innerPlanResult.Count; index++)
                    {
                        var plan = innerPlanResult[index];
                        if (plan.Drawing == null)
                        {
                            plan.MakeDrawing();
                        }

                        // The drawing passed here is guaranteed non-null by the step above.
                        var convertedPlan = new RhinoPlan2DGH(plan, plan.Drawing, conversion);

                        var ghPlan = Fit.RhinoPlanToGHPlan(
                            Tuple.Create(convertedPlan, plan.Drawing),
                            dataTreePath.AppendElement(index)
                        );

                        plansInBranch.Add(ghPlan);
                    }
                }

                var feedback = string.IsNullOrWhiteSpace(results[i].Feedback)
                    ? "Successful"
                    : results[i].Feedback;

                planResults[i] = Tuple.Create(plansInBranch, feedback);
            }

            return planResults;
        }

        /// <summary>
        /// Builds the output tree. Each plan is placed under its branch's path, and a branch with
        /// no plans still gets an empty path, so the output structure mirrors the boundary tree.
        /// Each branch with a non-success message adds one remark.
        /// </summary>
        private void SetDataToOutput(
            IGH_DataAccess DA,
            Tuple<List<GHPlan>, string>[] planResult,
            GH_Structure<GH_Curve> boundaryCurveTreeGh)
        {
            var resultTree = new DataTree<GHPlan>();

            for (var i = 0; i < planResult.Length; i++)
            {
                if (planResult[i] == null)
                {
                    continue;
                }

                var plan = planResult[i].Item1;

                // Empty branches keep their path so downstream components see the same branch
                // count as the input.
                if (plan.None())
                {
                    // Path i of the boundary tree is used because planResult is indexed by branch.
                    resultTree.EnsurePath(boundaryCurveTreeGh.Paths[i]);

                    if (planResult[i].Item2 != "Successful")
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, planResult[i].Item2);
                    }

                    continue;
                }

                // Every plan in the list carries the branch path plus its index, so the first
                // plan's path with the last element culled gives the branch path for all of them.
                var dataTreePath = plan.First().Path;
                var dataTreePathCulled = dataTreePath.CullElement();
                resultTree.AddRange(plan, dataTreePathCulled);
            }

            DA.SetDataTree(0, resultTree);
        }

        protected override Bitmap Icon => PluginUtils.Properties.Resources.generate_ultimate_final;
    }
}
