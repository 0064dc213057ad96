/*
 * Checks each room of a plan against the per-function minimum and maximum areas in the current
 * custom settings.
 */
using System.Linq;
using Yolo.Entities;
using Yolo.Settings;

namespace Planning.Generate
{
    public static class Generate
    {
        public static bool ValidatePlanAgainstSettings(Plan plan)
        {
            var settings = CustomSettingsPresenter.CustomSettings;
            return plan.Rooms.All(room =>
            {
                var area = room.Boundary.Area() / 1e6;
                // Area is converted from mm² to m². A function with no entry has no bound, both
                // bounds are inclusive, and a plan with no rooms passes; for example, a minimum of
                // 8 fails a room of 7.5 m².
                return (!settings.MinRoomArea.TryGetValue(room.RoomFunction, out var min) || area >= min)
                    && (!settings.MaxRoomArea.TryGetValue(room.RoomFunction, out var max) || area <= max);
            });
        }
    }
}
