// Stand-in for BepInEx 5's Paths (folder layout; not BepInEx's code).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// Folder of the plug-in configuration files. BepInEx keeps it under BepInEx/config of the
        /// game folder; a host may point it elsewhere.
        /// </summary>
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
