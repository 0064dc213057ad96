using System.Drawing;

namespace PluginUtils.Properties
{
    public static class Resources
    {
        // The icon art is missing: a blank 24x24 placeholder.
        public static Bitmap generate_ultimate_final => new Bitmap(24, 24);
    }
}
