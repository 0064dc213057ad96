/*
 * Gives the plugin assembly's version as text, read once when the type is first used.
 */
namespace PlanFinderGH
{
    public static class PluginInfo
    {
        public static readonly string version = typeof(PluginInfo).Assembly.GetName().Version.ToString();
    }
}
