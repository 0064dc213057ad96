/*
 * Furniture options for a room: each set groups placed points, polylines and corner lines. Each
 * wrapper forwards Rotate and MirrorYZ to its geometry and does nothing when that geometry is
 * null.
 */
using ClipperLib;
using Geometry;
using System.Collections.Generic;

namespace Yolo.Furnishing.Entities
{
    public class FurnitureDesigner
    {
        public List<FurnitureSet> FurnitureOptions { get; set; } = new List<FurnitureSet>();
    }

    public class FurnitureSet
    {
        /// <summary>
        /// Plan.Rotate walks these three lists with no null check on them; the initializers start
        /// them empty rather than null.
        /// </summary>
        public List<FurniturePoint> Points { get; set; } = new List<FurniturePoint>();
        public List<FurnitureLine> Polys { get; set; } = new List<FurnitureLine>();
        public List<FurnitureCorner> Corners { get; set; } = new List<FurnitureCorner>();
    }

    public class FurniturePoint
    {
        public PFPoint Point { get; set; }

        public void Rotate(IntPoint anchor, double angle) => Point?.Rotate(anchor, angle);

        public void MirrorYZ() => Point?.MirrorYZ();
    }

    public class FurnitureLine
    {
        public PFPolyline Polyline { get; set; }

        public void Rotate(IntPoint anchor, double angle) => Polyline?.Rotate(anchor, angle);

        public void MirrorYZ() => Polyline?.MirrorYZ();
    }

    public class FurnitureCorner
    {
        public PFLine Line { get; set; }

        public void Rotate(IntPoint anchor, double angle) => Line?.Rotate(anchor, angle);

        public void MirrorYZ() => Line?.MirrorYZ();
    }
}
