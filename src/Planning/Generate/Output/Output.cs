/*
 * Holds a generation reply: a success flag, feedback text, rooms grouped by function name, and the
 * entrance. GetFlatRooms turns the grouped rooms into two lists that line up by index.
 */
using Geometry;
using Geometry.Float;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Planning.Generate.Output
{
    public class Output
    {
        public bool ok { get; set; }
        public string feedback { get; set; }
        public Dictionary<string, PFPolygon[]> Rooms { get; set; }
        public Point2D Entrance { get; set; }

        public Tuple<List<PFPolygon>, List<string>> GetFlatRooms()
        {
            // Example: {"bed": [A, B], "bath": [C]} gives ([A, B, C], ["bed", "bed", "bath"]), in
            // the dictionary's enumeration order; a null Rooms throws.
            var pairs = Rooms.SelectMany(r => r.Value.Select(room => Tuple.Create(room, r.Key))).ToList();
            return Tuple.Create(pairs.Select(p => p.Item1).ToList(), pairs.Select(p => p.Item2).ToList());
        }
    }
}
