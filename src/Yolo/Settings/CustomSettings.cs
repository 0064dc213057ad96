/*
 * The current user settings live in a static holder. Load replaces them from a JSON file, falling
 * back to defaults when the file is missing or holds null. Room area limits default per known
 * function.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Yolo.Settings
{
    public static class CustomSettingsPresenter
    {
        public static CustomSettings CustomSettings { get; set; } = new CustomSettings();

        public static void Load(string path)
        {
            // Malformed JSON throws from DeserializeObject. Json.NET by default fills the
            // dictionaries the constructor made, so keys absent from the file keep their defaults.
            CustomSettings = (File.Exists(path) ? JsonConvert.DeserializeObject<CustomSettings>(File.ReadAllText(path)) : null) ?? new CustomSettings();
        }
    }

    public class CustomSettings
    {
        public CustomSettings()
        {
            ResetGenerateFilters();
        }

        public string EmailAddress { get; set; }
        public int LicenseType { get; set; }
        // m² per room function.
        public Dictionary<string, double> MinRoomArea { get; set; }
        public Dictionary<string, double> MaxRoomArea { get; set; }

        public void ResetGenerateFilters()
        {
            var minimums = new Dictionary<string, double> { { "Living", 8 }, { "Bed", 5 }, { "Kitchen", 3 }, { "Bath", 2 } };
            // Every known function gets a minimum: listed ones their value, others 1, so "WC" gets
            // 1 and "Bed" 5; every maximum is 200.
            MinRoomArea = RoomFunctions.KnownIndexes.Keys.ToDictionary(f => f, f => minimums.TryGetValue(f, out var area) ? area : 1);
            MaxRoomArea = RoomFunctions.KnownIndexes.Keys.ToDictionary(f => f, f => 200.0);
        }
    }
}
