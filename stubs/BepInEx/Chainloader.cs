// Stand-in for BepInEx's Chainloader (sets the loader's folders and loads plug-in components, Jotunn first).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Points Paths at bepInExRoot (config in root/config) and loads Jotunn's own plug-in, which
        /// hooks the game's start. Calling it again only moves the folders.
        /// </summary>
        public static void Initialize(string bepInExRoot)
        {
            Paths.BepInExRootPath = Path.GetFullPath(bepInExRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            if (!IsLoaded(Jotunn.Main.ModGuid)) LoadPlugin(typeof(Jotunn.Main));
        }

        /// <summary>
        /// Adds the plug-in component to a new persistent GameObject, so its Awake runs, and records
        /// it. A missing hard dependency is logged, as the loader reports it.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin))
                ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.");
            foreach (BepInDependency dependency in Attribute.GetCustomAttributes(pluginType, typeof(BepInDependency)))
            {
                if (!PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo found) || found.Metadata.Version < dependency.MinimumVersion)
                {
                    Log.LogError($"{metadata.Name} needs {dependency.DependencyGUID} {dependency.MinimumVersion} or newer.");
                }
            }
            Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            var holder = new GameObject(metadata.GUID);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            var plugin = (BaseUnityPlugin)holder.AddComponent(pluginType);
            PluginInfos[metadata.GUID] = plugin.Info;
            return plugin;
        }

        private static bool IsLoaded(string guid) => PluginInfos.TryGetValue(guid, out PluginInfo info) && info.Instance != null;
    }
}
