// Stand-in for other game clients joined to this server: each peer's own character runs here, and calls for that peer run as on its machine.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet
{
    /// <summary>Each machine's local player by peer id (the server's own under LocalUID).</summary>
    private static readonly Dictionary<long, Player> s_localPlayers = new Dictionary<long, Player>();

    /// <summary>A client joins: a peer whose character spawns, becomes its local player and loads from its profile
    /// on its own machine, which then runs its first frame.</summary>
    public static Player JoinClient(long uid, string name, Vector3 position)
    {
        var peer = new ZNetPeer { m_uid = uid, m_refPos = position };
        instance.AddPeer(peer);
        s_localPlayers[uid] = null;
        Player player = null;
        RunOnPeer(uid, () =>
        {
            player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
            var profile = new PlayerProfile(name);
            profile.Load();
            player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
            player.SetLocalPlayer();
            profile.LoadPlayerData(player);
            Engine.Step(1);
        });
        peer.m_characterID = player.GetZDOID();
        return player;
    }

    /// <summary>The client leaves: its character goes and the peer is dropped.</summary>
    public static void LeaveClient(long uid)
    {
        if (s_localPlayers.TryGetValue(uid, out Player player) && player != null) UnityEngine.Object.DestroyImmediate(player.gameObject);
        s_localPlayers.Remove(uid);
        instance?.Disconnect(instance.GetPeer(uid));
    }

    /// <summary>Runs code as on that peer's machine: its id is the session id and its character the local player.</summary>
    public static void RunOnPeer(long uid, Action action)
    {
        long current = GetUID();
        if (uid == current)
        {
            action();
            return;
        }
        s_localPlayers[current] = Player.m_localPlayer;
        ZDOMan.SetSessionID(uid);
        Player.m_localPlayer = s_localPlayers.TryGetValue(uid, out Player player) ? player : null;
        try { action(); }
        finally
        {
            s_localPlayers[uid] = Player.m_localPlayer;
            ZDOMan.SetSessionID(current);
            Player.m_localPlayer = s_localPlayers[current];
        }
    }

    /// <summary>The machines a call to this target reaches: the calling one first for Everybody, then every other.</summary>
    public static List<long> Machines(long target)
    {
        long current = GetUID();
        var machines = new List<long>();
        if (target == ZRoutedRpc.Everybody || target == current) machines.Add(current);
        foreach (long uid in new List<long>(s_localPlayers.Keys))
            if (uid != current && (target == ZRoutedRpc.Everybody || target == uid) && (uid == LocalUID || instance?.GetPeer(uid) != null)) machines.Add(uid);
        return machines;
    }
}

public partial class ZDOMan
{
    /// <summary>The session id of the machine the code runs on.</summary>
    public static void SetSessionID(long sessionID) => s_sessionID = sessionID;
}

public partial class ZNetView
{
    /// <summary>The owner keeps the object's ZDO at its position and rotation (the game's transform sync).</summary>
    private void LateUpdate()
    {
        if (!IsOwner()) return;
        if (m_zdo.GetPosition() != transform.position) m_zdo.SetPosition(transform.position);
        if (m_zdo.GetRotation() != transform.rotation) m_zdo.SetRotation(transform.rotation);
    }
}
