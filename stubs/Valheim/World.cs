// Stand-in for the game's world: ZoneSystem (flat ground, locations, global keys), WorldGenerator, Heightmap, GlobalKeys, Floating and Pathfinding.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Imitates the game's world as flat ground at m_groundHeight: ZoneSystem builds one large terrain
/// collider in Awake and keeps it at that height, and the height, biome, lava, water and path
/// queries all answer from these shared fields and the WorldGenerator delegates.
/// </summary>
public enum GlobalKeys { NoBossSpawn, NoMap }

public enum LiquidType { Water, Tar, All }

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    /// <summary>
    /// Ignores lavaValue and answers only from WorldGenerator.m_lavaAt, unlike the game, where that
    /// threshold is used.
    /// </summary>
    public bool IsLava(Vector3 point, float lavaValue = 0.6f) => WorldGenerator.instance != null && WorldGenerator.instance.m_lavaAt(point.x, point.z);
}

public partial class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>The biome at a point of the map; Meadows everywhere unless set.</summary>
    public Func<float, float, Heightmap.Biome> m_biomeAt = (x, z) => Heightmap.Biome.Meadows;
    /// <summary>Whether a point of the map is lava; nowhere unless set.</summary>
    public Func<float, float, bool> m_lavaAt = (x, z) => false;

    public WorldGenerator() => instance = this;

    public Heightmap.Biome GetBiome(float wx, float wy) => m_biomeAt(wx, wy);
    public float GetHeight(Vector3 point) => ZoneSystem.instance != null ? ZoneSystem.instance.m_groundHeight : 0f;
}

public partial class ZoneSystem : MonoBehaviour
{
    public partial struct LocationInstance
    {
        public string m_name;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>The height of the flat stand-in ground; the terrain collider follows it.</summary>
    public float m_groundHeight = 35f;
    public List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private Heightmap m_terrain;

    /// <summary>Makes the ground: a large flat collider with a Heightmap at m_groundHeight.</summary>
    private void Awake()
    {
        instance = this;
        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.SetParent(transform, false);
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(40000f, 2f, 40000f);
        box.center = new Vector3(0f, -1f, 0f);
        m_terrain = ground.AddComponent<Heightmap>();
        Update();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Places the world's locations: the start temple at the centre.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (!m_locationInstances.Exists(l => l.m_name == "StartTemple"))
            m_locationInstances.Add(new LocationInstance { m_name = "StartTemple", m_position = Vector3.zero });
    }

    private void Update()
    {
        if (m_terrain != null) m_terrain.transform.position = new Vector3(0f, m_groundHeight, 0f);
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        // Every point gets the flat height, an upward normal, BiomeArea.Median and the one shared
        // terrain, unlike the game, which reads these from the terrain at that point.
        p.y = m_groundHeight;
        normal = Vector3.up;
        biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p.x, p.z) : Heightmap.Biome.Meadows;
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = m_terrain;
    }

    /// <summary>Blocked where something other than the ground stands at the point.</summary>
    public bool IsBlocked(Vector3 p)
    {
        foreach (Collider collider in Physics.OverlapSphere(new Vector3(p.x, m_groundHeight + 1f, p.z), 0.5f))
            if (collider.GetComponent<Heightmap>() == null) return true;
        return false;
    }

    public bool IsLava(Vector3 p) => m_terrain != null && m_terrain.IsLava(p);

    public bool IsZoneLoaded(Vector3 point) => ZNet.instance != null && ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition());

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        var found = m_locationInstances.Where(l => l.m_name == name).OrderBy(l => Vector3.Distance(l.m_position, point)).ToList();
        if (found.Count == 0) return false;
        closest = found[0];
        return true;
    }

    /// <summary>Global keys are stored as "name" or "name value".</summary>
    public bool GetGlobalKey(string name) => GetGlobalKey(name, out _);
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString().ToLowerInvariant());

    public bool GetGlobalKey(string name, out string value)
    {
        name = name.ToLowerInvariant();
        foreach (string key in m_globalKeys)
        {
            string[] parts = key.Split(new[] { ' ' }, 2);
            if (parts[0] != name) continue;
            value = parts.Length > 1 ? parts[1] : "";
            return true;
        }
        value = null;
        return false;
    }

    public void SetGlobalKey(string name)
    {
        string keyName = name.ToLowerInvariant().Split(' ')[0];
        RemoveGlobalKey(keyName);
        m_globalKeys.Add(keyName + name.Substring(keyName.Length));
    }

    public void RemoveGlobalKey(string name) => m_globalKeys.RemoveWhere(key => key.Split(' ')[0] == name.ToLowerInvariant());
}

public partial class WaterVolume : MonoBehaviour
{
}

public partial class Floating : MonoBehaviour
{
    /// <summary>The sea level everywhere; the stand-in world has no other water volumes.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        previousAndOut = null;
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        if (type == LiquidType.Tar) return -10000f;
        WaterVolume volume = null;
        return GetWaterLevel(p, ref volume);
    }
}

public partial class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, Fish, BigFish, GoblinBruteSize, Wolf, Serpent }

    public static Pathfinding instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The stand-in ground is open and flat: the path is the straight line to the goal.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        // Always succeeds with the straight two-point path and ignores agentType and
        // requireFullPath, unlike the game, which searches a navigation mesh and can return false.
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }
}
