/*
 * Converts between Rhino model-unit points and millimetre coordinates: doubles for Point2D and
 * rounded integers for IntPoint. The scale table gives millimetres per unit.
 */
using ClipperLib;
using Geometry.Float;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace RhinoUtils
{
    public static class Settings
    {
        public static readonly Dictionary<UnitSystem, double> rhinoScaleFactors = new Dictionary<UnitSystem, double>
        {
            { UnitSystem.Millimeters, 1 },
            { UnitSystem.Centimeters, 10 },
            { UnitSystem.Meters, 1000 },
            { UnitSystem.Inches, 25.4 },
            { UnitSystem.Feet, 304.8 }
        };
    }

    public class Conversion
    {
        public Conversion(UnitSystem unitSystem)
        {
            UnitSystem = unitSystem;
            // Unit systems not in the table, such as kilometres, make the constructor throw
            // KeyNotFoundException.
            ScaleFactor = Settings.rhinoScaleFactors[unitSystem];
        }

        public UnitSystem UnitSystem { get; }

        // Millimetres per model unit.
        public double ScaleFactor { get; }

        public IntPoint RhinoPointToIntPoint(Point3d point)
        {
            // Round trip example in inches: 1 in becomes 25.4 mm, rounds to 25, and converts back
            // to 25 / 25.4 ≈ 0.984 in, so up to half a millimetre is lost.
            return RhinoPointToPoint2D(point).ToIntPoint();
        }

        public Point2D RhinoPointToPoint2D(Point3d point)
        {
            return new Point2D(point.X * ScaleFactor, point.Y * ScaleFactor);
        }

        public Point3d IntPointToRhinoPoint(IntPoint point)
        {
            // z is always 0 on the way back, and any z is dropped on the way in.
            return new Point3d(point.X / ScaleFactor, point.Y / ScaleFactor, 0);
        }
    }
}
