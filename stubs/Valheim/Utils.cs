// Stand-in for the game's Utils and Version helpers.
using System;
using System.Linq;
using UnityEngine;

public static partial class Utils
{
    /// <summary>The prefab name of an instance: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    /// <summary>Distance on the ground plane, ignoring height.</summary>
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    /// <summary>The attribute of type T on an enum value's field, or null.</summary>
    public static T GetAttributeOfType<T>(Enum enumVal) where T : Attribute
    {
        var member = enumVal.GetType().GetMember(enumVal.ToString()).FirstOrDefault();
        return member?.GetCustomAttributes(typeof(T), false).OfType<T>().FirstOrDefault();
    }
}

public static partial class Version
{
    /// <summary>Versions of the item save format.</summary>
    public enum Item { Current = 110 }

    public static string GetVersionString() => "stand-in 1.0";
}
