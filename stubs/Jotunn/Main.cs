// Stand-in for Jotunn's own plug-in (hooks the game's start and registers custom content, raising Jotunn's events).
using System;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public partial class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.30.2";

        internal static readonly ManualLogSource Log = new ManualLogSource(ModName);

        public static Main Instance { get; private set; }

        /// <summary>True once the current world's prefabs were loaded and custom content registered; later additions register at once.</summary>
        internal static bool Started { get; private set; }

        private void Awake()
        {
            Instance = this;
            ValheimGame.PrefabsLoaded += OnPrefabsLoaded;
            ZNet.PeerJoined += SynchronizationManager.Instance.OnPeerJoined;
        }

        private void OnDestroy()
        {
            ValheimGame.PrefabsLoaded -= OnPrefabsLoaded;
            ZNet.PeerJoined -= SynchronizationManager.Instance.OnPeerJoined;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The game's order: vanilla prefabs available, then custom prefabs, items (with recipes and
        /// status effects) and pieces go to ZNetScene, ObjectDB and their piece tables, then items
        /// registered, then prefabs registered.
        /// </summary>
        private static void OnPrefabsLoaded()
        {
            Started = false;
            GUIManager.Instance.CreateGUI();
            LocalizationManager.Instance.ApplyAll();
            InputManager.Instance.RegisterAll();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PrefabManager.Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
            PieceManager.Instance.RegisterAll();
            Started = true;
            ItemManager.RaiseItemsRegistered();
            PrefabManager.RaisePrefabsRegistered();
        }

        /// <summary>Calls each handler on its own, so one failing handler is logged and the others still run.</summary>
        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception error) { Log.LogError($"Exception in {name} handler {handler.Method.DeclaringType?.Name}.{handler.Method.Name}: {error}"); }
            }
        }
    }
}
