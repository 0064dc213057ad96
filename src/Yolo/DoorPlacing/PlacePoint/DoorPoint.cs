/*
 * A room's entrance point with a mirror flag; rotating skips a null point.
 */
using ClipperLib;
using Geometry;

namespace Yolo.DoorPlacing.PlacePoint
{
    public class DoorPoint
    {
        public PFPoint Point { get; set; }
        public bool Mirrored { get; set; }

        public void Rotate(IntPoint anchor, double angle) => Point?.Rotate(anchor, angle);
    }
}
