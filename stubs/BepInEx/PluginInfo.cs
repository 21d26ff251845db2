// Stand-in for BepInEx 5's PluginInfo (what the chain loader knows of a loaded plug-in; not BepInEx's code).
namespace BepInEx
{
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        /// <summary>Path of the plug-in's DLL.</summary>
        public string Location { get; set; }

        public override string ToString() => Metadata == null ? "<unnamed plug-in>" : Metadata.Name + " " + Metadata.Version;
    }
}
