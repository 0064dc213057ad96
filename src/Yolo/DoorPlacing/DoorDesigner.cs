/*
 * A room's candidate door positions, each a line that Plan.Rotate turns.
 */
using Geometry;
using System.Collections.Generic;

namespace Yolo.DoorPlacing
{
    public class DoorDesigner
    {
        public List<DoorLine> DoorOptions { get; set; } = new List<DoorLine>();
    }

    public class DoorLine
    {
        public PFLine Line { get; set; }
    }
}
