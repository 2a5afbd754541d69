// Stand-in for the game's RPC argument passing: arguments go through a ZPackage and back, as on the wire.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>A registered handler: the argument types it takes and the call that runs it.</summary>
internal partial class RoutedMethod
{
    private readonly Type[] m_types;
    private readonly Action<long, object[]> m_call;

    public RoutedMethod(Type[] types, Action<long, object[]> call)
    {
        m_types = types;
        m_call = call;
    }

    /// <summary>Reads the arguments from the package in the handler's own types, then runs it. A
    /// failing handler is logged and does not reach the caller, as over a network.</summary>
    public void Invoke(long sender, ZPackage pkg)
    {
        try
        {
            var args = new object[m_types.Length];
            for (int i = 0; i < m_types.Length; i++) args[i] = RpcArgs.Read(pkg, m_types[i]);
            m_call(sender, args);
        }
        catch (Exception e)
        {
            Debug.LogException(e is TargetInvocationException inner ? inner.InnerException : e);
        }
    }

    public static RoutedMethod Of(Action<long> f) => new RoutedMethod(Type.EmptyTypes, (s, a) => f(s));
    public static RoutedMethod Of<T>(Action<long, T> f) => new RoutedMethod(new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));
    public static RoutedMethod Of<T, U>(Action<long, T, U> f)
        => new RoutedMethod(new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));
    public static RoutedMethod Of<T, U, V>(Action<long, T, U, V> f)
        => new RoutedMethod(new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));
    public static RoutedMethod Of<T, U, V, W>(Action<long, T, U, V, W> f)
        => new RoutedMethod(new[] { typeof(T), typeof(U), typeof(V), typeof(W) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (W)a[3]));
}

internal static partial class RpcArgs
{
    public static ZPackage Pack(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object p in parameters ?? Array.Empty<object>()) Write(pkg, p);
        return pkg;
    }

    public static void Write(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case string[] v: pkg.Write(v.Length); foreach (string s in v) pkg.Write(s); break;
            case Enum v: pkg.Write(Convert.ToInt32(v)); break;
            case null: throw new ArgumentNullException(nameof(p), "RPC arguments cannot be null");
            default:
                // Game types that serialize themselves (e.g. HitData) into a package.
                MethodInfo serialize = p.GetType().GetMethod("Serialize", new[] { typeof(ZPackage) })
                    ?? p.GetType().GetMethod("Serialize", new[] { typeof(ZPackage).MakeByRefType() });
                if (serialize == null) throw new NotSupportedException("RPC argument type " + p.GetType());
                serialize.Invoke(p, new object[] { pkg });
                break;
        }
    }

    public static object Read(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(string[]))
        {
            var list = new string[pkg.ReadInt()];
            for (int i = 0; i < list.Length; i++) list[i] = pkg.ReadString();
            return list;
        }
        if (t.IsEnum) return Enum.ToObject(t, pkg.ReadInt());
        object value = Activator.CreateInstance(t);
        MethodInfo deserialize = t.GetMethod("Deserialize", new[] { typeof(ZPackage) })
            ?? t.GetMethod("Deserialize", new[] { typeof(ZPackage).MakeByRefType() });
        if (deserialize == null) throw new NotSupportedException("RPC argument type " + t);
        deserialize.Invoke(value, new object[] { pkg });
        return value;
    }
}
