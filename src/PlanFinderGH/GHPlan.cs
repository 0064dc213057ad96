/*
 * Wraps a converted plan as Grasshopper goo tagged with the tree path it came from, and prints
 * each room's function and area.
 */
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Linq;
using Yolo.DrawingPlan;

namespace PlanFinderGH
{
    public class GHPlan : GH_Goo<RhinoPlan2DGH>
    {
        public GH_Path Path { get; set; }

        public GHPlan(RhinoPlan2DGH plan) : base(plan)
        {
        }

        public override string ToString()
        {
            // RoomAreas is read by the same index as RoomFunctions; areas show one decimal, with
            // invariant formatting.
            var rooms = Value.RoomFunctions.Select((f, i) => FormattableString.Invariant($"{f} {Value.RoomAreas[i]:0.0} m²"));
            return $"Plan {Path}: {string.Join(", ", rooms)}";
        }
    }

    public static class Fit
    {
        public static GHPlan RhinoPlanToGHPlan(Tuple<RhinoPlan2DGH, Drawing> plan, GH_Path path)
        {
            // Only the plan part of the tuple is kept; the Drawing is dropped.
            return new GHPlan(plan.Item1) { Path = path };
        }
    }
}
