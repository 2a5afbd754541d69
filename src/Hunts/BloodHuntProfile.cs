/*
 * Defines the hunt catalogue and the JSON-serialized records used by hunt state: a snapshot of one
 * hunt, round data with its targets and trail, and the per-character profile. A hunt's type is its
 * index in HuntDefinition.All, so snapshots, results and unlock progress all depend on that order.
 * HuntProfile folds a finished hunt into its stored results only when ConfirmResult is called,
 * while GetResult previews the merge beforehand.
 */
namespace Vampirizm.Hunts;

using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Items;

internal sealed class HuntDefinition
{
    internal readonly string Key, Prefab, Essence, Trophy;
    /// <summary>
    /// Count also caps EssenceReward; Seconds is given to the constructor in minutes and stored
    /// times 60.
    /// </summary>
    internal readonly int Count, Seconds;
    internal readonly Heightmap.Biome Biome;
    internal readonly int MinRadius, MaxRadius;
    internal static int ActivationCost(int type) => 50 + 5 * type;
    internal bool Sea => Biome == Heightmap.Biome.Ocean;

    private HuntDefinition(string key, string prefab, BloodEssenceKind essence, string trophy,
        int count, int minutes, Heightmap.Biome biome, int minRadius, int maxRadius)
    {
        Key = key; Prefab = prefab; Essence = BloodEssences.PrefabName(essence); Trophy = trophy;
        Count = count; Seconds = minutes * 60; Biome = biome; MinRadius = minRadius; MaxRadius = maxRadius;
    }

    /// <summary>
    /// Index order is the type number used for unlocking and costs, so entries must not be
    /// reordered.
    /// </summary>
    internal static readonly HuntDefinition[] All =
    {
        new("bear", "Bjorn", BloodEssenceKind.Bear, "TrophyBjorn", 5, 15, Heightmap.Biome.BlackForest, 0, 1000),
        new("serpent", "Serpent", BloodEssenceKind.Serpent, "TrophySerpent", 3, 20, Heightmap.Biome.Ocean, 0, 2000),
        new("ulv", "Ulv", BloodEssenceKind.Ulv, "TrophyUlv", 10, 15, Heightmap.Biome.Mountain, 0, 4000),
        new("berserker", "GoblinBrute", BloodEssenceKind.Berserker, "TrophyGoblinBrute", 5, 15, Heightmap.Biome.Plains, 3000, 7000),
        new("asksvin", "Asksvin", BloodEssenceKind.Asksvin, "TrophyAsksvin", 7, 20, Heightmap.Biome.AshLands, 0, 0),
        new("moose", "Moose", BloodEssenceKind.Moose, "TrophyMoose", 7, 20, Heightmap.Biome.DeepNorth, 0, 0),
    };
}

internal sealed class HuntSnapshot
{
    public string Id;
    public long World;
    public int Type;
    public HuntPhase Phase;
    /// <summary>
    /// Position is stored as three floats because the Vector3 Center is excluded from JSON.
    /// </summary>
    public float X, Y, Z, Remaining;
    public int Kills;
    public bool EssenceOnClaim;
    [JsonIgnore] internal Vector3 Center
    {
        get => new(X, Y, Z);
        set { X = value.x; Y = value.y; Z = value.z; }
    }
    [JsonIgnore] internal HuntDefinition Definition => HuntDefinition.All[Type];
    /// <summary>
    /// One essence per kill up to Count, e.g. 7 kills on the bear hunt with Count 5 give 5; zero
    /// when EssenceOnClaim is false.
    /// </summary>
    [JsonIgnore] internal int EssenceReward => EssenceOnClaim ? Mathf.Clamp(Kills, 0, Definition.Count) : 0;
}

internal sealed class HuntRound
{
    public long Hunter;
    public HuntSnapshot State;
    public List<HuntTarget> Targets = new();
    public bool Claimed, AwaitingPayment;
    public List<HuntTrailPoint> DeferredTrail = new();
    /// <summary>
    /// Not serialized, so it starts at zero after the round is read back.
    /// </summary>
    [JsonIgnore] internal float NextSpawnAt;
}

internal struct HuntTrailPoint
{
    /// <summary>
    /// Only horizontal coordinates are kept.
    /// </summary>
    public float X, Z;
    internal HuntTrailPoint(Vector3 position) { X = position.x; Z = position.z; }
}

internal sealed class HuntTarget
{
    public bool Killed;
    /// <summary>
    /// Internal, so Json.NET skips it by default and only Killed is serialized.
    /// </summary>
    internal ZDOID Id;
}

internal sealed class HuntProfile
{
    public HuntSnapshot Current;
    public string PaidAttempt;
    /// <summary>
    /// Unlocked is the highest type that can be assigned; EssenceDelivered counts essence handed
    /// out for Current.
    /// </summary>
    public int Unlocked, EssenceDelivered;
    public Dictionary<int, HuntResult> Results = new();
    /// <summary>
    /// Per world id, the id of the last claimed hunt.
    /// </summary>
    public Dictionary<long, string> Receipts = new();

    /// <summary>
    /// Previews the stored result merged with an unconfirmed finished hunt of that type. E.g.
    /// stored Best 4 and Attempts 2 with 3 kills now give Best 4, Last 3, Attempts 3.
    /// </summary>
    internal HuntResult GetResult(int type)
    {
        Results.TryGetValue(type, out var item);
        if (Current?.Phase != HuntPhase.Finished || Current.Type != type) return item;
        return new HuntResult { Best = Mathf.Max(Current.Kills, item?.Best ?? 0),
            Last = Current.Kills, Attempts = (item?.Attempts ?? 0) + 1 };
    }

    /// <summary>
    /// Commits the finished Current, which must not be null. Unlocked rises to the next type but
    /// stops at the last index, so finishing type 5 leaves it at 5.
    /// </summary>
    internal void ConfirmResult()
    {
        var hunt = Current;
        Results[hunt.Type] = GetResult(hunt.Type);
        Unlocked = Mathf.Min(HuntDefinition.All.Length - 1, Mathf.Max(Unlocked, hunt.Type + 1));
        Receipts[hunt.World] = hunt.Id;
        PaidAttempt = null;
        EssenceDelivered = 0;
        Current = null;
    }
}

internal sealed class HuntResult
{
    public int Best, Last, Attempts;
}
