// Stand-in for the game's Game (world rates, the player profile, sleeping through the night) and PlayerProfile.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class PlayerProfile
{
    /// <summary>Saved profiles by name: the stand-in's profile files, kept for the life of the process.</summary>
    private static readonly Dictionary<string, byte[]> s_files = new Dictionary<string, byte[]>();

    public string m_playerName;
    public long m_playerID;
    private byte[] m_playerData;
    private Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_playerID = name.GetStableHashCode() & 0x7FFFFFFFL;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    /// <summary>Serialises the player (Player.Save) and keeps a copy of its custom data.</summary>
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
        m_customData = new Dictionary<string, string>(player.m_customData);
    }

    /// <summary>Restores the custom data, then the rest of the player (Player.Load).</summary>
    public void LoadPlayerData(Player player)
    {
        player.m_customData = new Dictionary<string, string>(m_customData);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    /// <summary>Writes the profile to its "file".</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerID);
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        s_files[m_playerName] = pkg.GetArray();
        return true;
    }

    /// <summary>Reads the profile saved under this name; false when there is none.</summary>
    public bool Load()
    {
        if (!s_files.TryGetValue(m_playerName, out byte[] data)) return false;
        var pkg = new ZPackage(data);
        m_playerID = pkg.ReadLong();
        m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
        m_customData = new Dictionary<string, string>();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
        return true;
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_foodRate = 1f;
    public static float m_durabilityRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static int m_worldLevel;

    private PlayerProfile m_playerProfile = new PlayerProfile("Tester");
    private bool m_sleeping;
    private double m_lastSleepTime;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Registers the sleep RPCs that put the local player to sleep and wake it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start()
    {
        ZRoutedRpc.instance.Register("SleepStart", RPC_SleepStart);
        ZRoutedRpc.instance.Register("SleepStop", RPC_SleepStop);
    }

    private void Update() => UpdateSleeping();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    internal void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;

    /// <summary>Copies the local player into the profile and saves it.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    /// <summary>Harder worlds scale damage to players; the stand-in world has the default difficulty.</summary>
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f;

    /// <summary>The server sleeps when every player is in bed at night, and wakes everybody once
    /// the skip to morning is done.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateSleeping()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || EnvMan.instance == null) return;
        if (m_sleeping)
        {
            if (EnvMan.instance.IsTimeSkipping()) return;
            m_sleeping = false;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStop");
            return;
        }
        if (!EverybodyIsTryingToSleep() || EnvMan.IsDay()) return;
        EnvMan.instance.SkipToMorning();
        m_sleeping = true;
        m_lastSleepTime = ZNet.instance.GetTimeSeconds();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStart");
    }

    private static bool EverybodyIsTryingToSleep()
    {
        List<ZDO> players = ZNet.instance.GetAllCharacterZDOS();
        return players.Count > 0 && players.All(zdo => zdo.GetBool(ZDOVars.s_inBed));
    }

    private void RPC_SleepStart(long sender)
    {
        Player player = Player.m_localPlayer;
        ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_inBed)) player.SetSleeping(true);
    }

    private void RPC_SleepStop(long sender)
    {
        if (Player.m_localPlayer != null && Player.m_localPlayer.IsSleeping()) Player.m_localPlayer.SetSleeping(false);
    }
}
