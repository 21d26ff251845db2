// Stand-in for BepInEx 5's Chainloader (the plug-in loader's registry; not BepInEx's code).
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID. Each BaseUnityPlugin adds itself when it is created.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
