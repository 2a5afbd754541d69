// Stand-in for the game's server-side peer handshake (a joining peer is listed, and listeners such as the mod library's initial sync are told).
using System;
using System.Collections.Generic;

public partial class ZNetPeer
{
    /// <summary>The mod library's RPC data on this connection (RPC name, package): what the server sent to
    /// this peer, or, for a client's server peer, what the server sends on joining.</summary>
    public readonly List<KeyValuePair<string, ZPackage>> m_rpcData = new List<KeyValuePair<string, ZPackage>>();
}

public partial class ZNet
{
    /// <summary>Raised on the server once a peer has joined.</summary>
    public static event Action<ZNetPeer> PeerJoined;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        PeerJoined?.Invoke(peer);
    }
}
