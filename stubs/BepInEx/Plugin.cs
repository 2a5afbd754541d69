// Stand-in for BepInEx's plug-in base (BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo, Paths).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public System.Version MinimumVersion { get; }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = new System.Version(MinimumDependencyVersion);
        }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>Folders of the loader; Chainloader.Initialize sets the root.</summary>
    public static partial class Paths
    {
        public static string BepInExRootPath { get; internal set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>
    /// A plug-in component. Its Config (Paths.ConfigPath/&lt;guid&gt;.cfg), Logger and Info come from its
    /// BepInPlugin attribute; they are made on first use (so also in Awake).
    /// </summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ConfigFile _config;
        private ManualLogSource _logger;

        /// <summary>
        /// In this stub a missing BepInPlugin attribute only throws on first use of Info, Config or
        /// Logger, while BepInEx's BaseUnityPlugin constructor throws at once.
        /// </summary>
        public PluginInfo Info => _info ??= new PluginInfo
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute."),
            Instance = this
        };
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata.Name);
    }
}
