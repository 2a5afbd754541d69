// Stand-in for the game's ZNet and ZNetPeer (here always the server with a local player; the network clock; world saves).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZNetPeer
{
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;

    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public static ZNet instance;
    /// <summary>The local peer's id (this process is the server and its own client).</summary>
    public const long LocalUID = 1L;
    /// <summary>A new world starts at 30 % of its first day (morning).</summary>
    public const double StartTime = 1200.0 * 1.3;
    private static ConnectionStatus m_externalError = ConnectionStatus.None;
    /// <summary>The last world save (ZDOs and clock), kept for the next session in this process.</summary>
    private static byte[] s_worldSave;
    public static long s_worldUID = "World".GetStableHashCode() & 0x7FFFFFFFL;

    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>False makes this process a client: its server is the peer marked m_server.</summary>
    public bool m_isServer = true;
    private double m_netTime = StartTime;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_externalError = ConnectionStatus.None;
        m_zdoMan = new ZDOMan(LocalUID);
        m_routedRpc = new ZRoutedRpc(true);
        if (s_worldSave != null)
        {
            var pkg = new ZPackage(s_worldSave);
            m_netTime = pkg.ReadDouble();
            m_zdoMan.LoadWorld(pkg);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
    }

    /// <summary>The network clock follows the game's time.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public static long GetUID() => ZDOMan.GetSessionID();
    public long GetWorldUID() => s_worldUID;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(m_netTime).Ticks);
    public void SetNetTime(double time) => m_netTime = time;

    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    /// <summary>The server has no server peer.</summary>
    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.FirstOrDefault(peer => peer.m_server);

    public Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
        return GameCamera.instance != null ? GameCamera.instance.transform.position : Vector3.zero;
    }

    /// <summary>The ZDOs of every player's character: the local one and the peers'.</summary>
    public List<ZDO> GetAllCharacterZDOS()
    {
        var result = new List<ZDO>();
        ZNetView view = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid()) result.Add(view.GetZDO());
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
            if (zdo != null) result.Add(zdo);
        }
        return result;
    }

    /// <summary>Keeps the clock and every persistent ZDO for the next session in this process.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        var pkg = new ZPackage();
        pkg.Write(m_netTime);
        m_zdoMan.SaveWorld(pkg);
        s_worldSave = pkg.GetArray();
        Debug.Log("World saved");
    }

    public static void SetExternalError(ConnectionStatus error) => m_externalError = error;

    public void Disconnect(ZNetPeer peer)
    {
        if (peer != null) m_peers.Remove(peer);
    }
}
