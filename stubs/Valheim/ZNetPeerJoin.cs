// Stand-in for the game's server-side peer handshake (a joining peer is listed, and listeners such as the mod library's initial sync are told).
using System;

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
