// Stand-in for Jotunn's NetworkManager and SynchronizationManager (custom RPCs delivered in process; initial data sent to joining peers).
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();

        internal readonly Dictionary<string, CustomRPC> Rpcs = new Dictionary<string, CustomRPC>();

        /// <summary>A new RPC of that name; adding a name again (a reloaded plug-in) replaces its handlers.</summary>
        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            Rpcs[name] = rpc;
            return rpc;
        }

        /// <summary>
        /// Delivered in process, as a coroutine of Jotunn's plug-in on a copy of the package. On the
        /// server a package for itself runs the server handler, one for a listed peer goes onto that
        /// peer's connection (m_rpcData), one for everybody runs the client handler; a client's
        /// packages go to the server handler. The sender is this process.
        /// </summary>
        internal void Send(CustomRPC rpc, long target, ZPackage package)
        {
            long self = ZNet.GetUID();
            bool server = ZNet.instance == null || ZNet.instance.IsServer();
            ZNetPeer peer = server && target != self ? ZNet.instance?.GetPeer(target) : null;
            if (peer != null)
            {
                peer.m_rpcData.Add(new KeyValuePair<string, ZPackage>(rpc.Name, new ZPackage(package.GetArray())));
                return;
            }
            Deliver(server && target != self ? rpc.OnClientReceive : rpc.OnServerReceive, self, package);
        }

        internal static void Deliver(Func<long, ZPackage, IEnumerator> handler, long sender, ZPackage package)
        {
            IEnumerator routine = handler?.Invoke(sender, new ZPackage(package.GetArray()));
            if (routine != null) Main.Instance.StartCoroutine(routine);
        }
    }

    public partial class SynchronizationManager
    {
        private readonly List<KeyValuePair<CustomRPC, Func<ZPackage>>> _initial = new List<KeyValuePair<CustomRPC, Func<ZPackage>>>();

        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        /// <summary>Each peer that joins the server gets a fresh package from the factory through the RPC (one per RPC name).</summary>
        public void AddInitialSynchronization(CustomRPC rpc, Func<ZPackage> packageFactory)
        {
            _initial.RemoveAll(x => x.Key.Name == rpc.Name);
            _initial.Add(new KeyValuePair<CustomRPC, Func<ZPackage>>(rpc, packageFactory));
        }

        /// <summary>
        /// On the server each joining peer is sent the packages; on a client, the server peer joining
        /// (the connection) delivers the data it brings (m_rpcData) to the client handlers with the
        /// server as sender.
        /// </summary>
        internal void OnPeerJoined(ZNetPeer peer)
        {
            bool server = ZNet.instance == null || ZNet.instance.IsServer();
            if (!server && !peer.m_server) return;
            if (!server)
            {
                foreach (KeyValuePair<string, ZPackage> data in peer.m_rpcData)
                    if (NetworkManager.Instance.Rpcs.TryGetValue(data.Key, out CustomRPC rpc))
                        NetworkManager.Deliver(rpc.OnClientReceive, peer.m_uid, data.Value);
                return;
            }
            foreach (KeyValuePair<CustomRPC, Func<ZPackage>> sync in _initial)
            {
                try
                {
                    sync.Key.SendPackage(peer.m_uid, sync.Value());
                }
                catch (Exception error) { Main.Log.LogError($"Initial synchronization {sync.Key.Name} failed: {error}"); }
            }
        }
    }
}
