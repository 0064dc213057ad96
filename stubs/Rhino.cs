// Stand-in for the Rhino host (RhinoCommon): the document, and the two Curve members that the
// Rhino3dm package lacks, as extension methods for curves with a polyline form (lines, polylines).
namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }
        public UnitSystem ModelUnitSystem { get; set; }
        public double ModelAbsoluteTolerance { get; set; }
    }
}

namespace Rhino.Geometry
{
    public static class CurveHostExtensions
    {
        public static bool IsShort(this Curve curve, double tolerance)
        {
            // A degenerate line curve has no polyline form.
            if (curve is LineCurve line)
            {
                return line.Line.Length < tolerance;
            }

            return curve.TryGetPolyline(out var polyline) && polyline.Length < tolerance;
        }

        // Polyline segments are linear in the curve parameter, so the parameter is interpolated
        // inside the segment that holds fraction s of the length.
        public static bool NormalizedLengthParameter(this Curve curve, double s, out double t)
        {
            t = 0;
            if (!curve.TryGetPolyline(out var polyline, out var parameters))
            {
                return false;
            }

            var rest = s * polyline.Length;
            for (var i = 0; i < polyline.SegmentCount; i++)
            {
                var length = polyline.SegmentAt(i).Length;
                if (rest <= length || i == polyline.SegmentCount - 1)
                {
                    t = parameters[i] + (length > 0 ? rest / length : 0) * (parameters[i + 1] - parameters[i]);
                    return true;
                }

                rest -= length;
            }

            return false;
        }
    }
}
