/*
 * Appends each error, with a local timestamp and the version, to error.log in the product's
 * app-data folder.
 */
using System;
using System.IO;

namespace PluginUtils.ErrorLogging
{
    public static class Logger
    {
        public static void LogError(Exception ex, string product, string version)
        {
            // The folder is created first because AppendAllText creates the file but not missing
            // folders.
            Utilities.EnsureAppDataFolderExistence(product);
            var path = Path.Combine(Utilities.GetAppDataFolder(product), "error.log");
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {version} {ex}{Environment.NewLine}");
        }
    }
}
