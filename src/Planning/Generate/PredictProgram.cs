/*
 * Estimates how many rooms of each function fit a boundary, using per-country ratios read from
 * program.json in the model directory.
 */
using ClipperLib;
using Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Yolo;

namespace Planning.Generate
{
    public static class PredictProgram
    {
        // The model holds, per country, the m² of boundary per room of each function.
        public static Dictionary<string, int> Run(PFPolygon boundary, List<PFPolyline> facades, IntPoint entrance, Country country)
        {
            // The file is read and parsed again on every call.
            var model = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(Path.Combine(HP.modelDirectory, "program.json")));
            // A country with no entry uses the "Other" entry, which must exist, or the lookup
            // throws.
            var areaPerRoom = model.TryGetValue(country.ToString(), out var entry) ? entry : model["Other"];
            var area = boundary.Area() / 1e6;
            // Counts round down: an 85 m² boundary with 30 m² per bedroom gives floor(2.83) = 2.
            return areaPerRoom.ToDictionary(f => f.Key, f => (int)Math.Floor(area / f.Value));
        }
    }
}
