// Stand-in for BepInEx 5's BaseUnityPlugin (the plug-in base MonoBehaviour; not BepInEx's code).
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Base of every plug-in. Built when the component is added: reads the class's BepInPlugin
    /// attribute, names its log source after the plug-in, opens "&lt;GUID&gt;.cfg" in
    /// <see cref="Paths.ConfigPath"/> and lists itself in <see cref="Chainloader.PluginInfos"/>.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
