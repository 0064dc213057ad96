/*
 * Shared definitions: a country list, room function names with their indices, and a static model
 * directory path.
 */
using System.Collections.Generic;

namespace Yolo
{
    public enum Country
    {
        /// <summary>
        /// Members number from 0 in order, so Unknown is the default and inserting one renumbers
        /// all later members.
        /// </summary>
        Unknown,
        Netherlands,
        Germany,
        United_Kingdom,
        UnitedKingdom,
        Sweden,
        Austria,
        Belgium,
        Switzerland,
        Denmark,
        Norway,
        Spain,
        France,
        Other
    }

    public static class RoomFunctions
    {
        /// <summary>
        /// Keys match exactly; ParseInput checks room names against them, and CustomSettings gives
        /// each one default area limits.
        /// </summary>
        public static readonly Dictionary<string, int> KnownIndexes = new Dictionary<string, int>
        {
            { "Living", 0 },
            { "Bed", 1 },
            { "Bath", 2 },
            { "WC", 3 },
            { "Storage", 4 },
            { "Kitchen", 5 },
            { "WalkInCloset", 6 },
            { "FuseBox", 7 },
            { "Shaft", 8 }
        };
    }

    public static class HP
    {
        public static string modelDirectory;
    }
}
