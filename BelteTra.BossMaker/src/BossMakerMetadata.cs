/*
 * Compile-time constants that identify the plugin: display and assembly names, public namespace,
 * plugin identifier, version string and target framework.
 */
using System;

namespace BelteTra.BossMaker
{
    public static class BossMakerMetadata
    {
        public const string ProductName = "BossMakerAPI";
        public const string AssemblyName = "BossMakerAPI";
        public const string PublicNamespace = "BelteTra.BossMaker";
        public const string PluginGuid = "com.brarotra.beltetra.bossmakerapi";
        public const string Version = "0.10.4";
        public const string TargetFramework = "netstandard2.1";
    }
}
