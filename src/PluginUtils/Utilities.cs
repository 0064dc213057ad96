/*
 * Builds per-product paths under the user's roaming application-data folder, and asset paths next
 * to the assembly.
 */
using System;
using System.IO;

namespace PluginUtils
{
    public static class Utilities
    {
        public static string GetAppDataFolder(string product)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), product);
        }

        public static void EnsureAppDataFolderExistence(string product)
        {
            // CreateDirectory does nothing if the folder already exists, so this can run before
            // every write.
            Directory.CreateDirectory(GetAppDataFolder(product));
        }

        public static string GetCustomSettingsPath(string product)
        {
            return Path.Combine(GetAppDataFolder(product), "settings.json");
        }
    }

    public static class AssetPaths
    {
        public static string GetAssetsPath()
        {
            // Assets are looked up next to the loaded assembly file, so they follow wherever that
            // assembly is loaded from.
            return Path.Combine(Path.GetDirectoryName(typeof(AssetPaths).Assembly.Location), "Assets");
        }

        public static string GetModelsPath()
        {
            return Path.Combine(GetAssetsPath(), "Models");
        }
    }
}
