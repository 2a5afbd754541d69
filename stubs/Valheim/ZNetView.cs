// Stand-in for the game's ZNetView (links an object to its ZDO; its RPCs are delivered in-process).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    /// <summary>Set by ZNetScene while it instantiates the object of an existing ZDO.</summary>
    internal static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    private void Awake()
    {
        m_zdo = null;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
            transform.SetPositionAndRotation(m_zdo.GetPosition(), m_zdo.GetRotation());
        }
        else
        {
            // Without a running network (no ZDOMan) the object stays local and IsValid is false.
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.m_needsInstance = false;
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo);
        // A temporary object takes its ZDO with it; persistent ones stay in the world data.
        if (!m_zdo.Persistent && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);

    /// <summary>To the owner of the object.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    /// <summary>To one peer or to Everybody; each machine reached (this one, clients joined here) handles it as its own.</summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        long sender = ZNet.GetUID();
        ZPackage args = RpcArgs.Pack(parameters);
        foreach (long machine in ZNet.Machines(targetID))
            ZNet.RunOnPeer(machine, () => HandleRPC(sender, method.GetStableHashCode(), args));
    }

    internal void HandleRPC(long sender, int methodHash, ZPackage args)
    {
        if (m_functions.TryGetValue(methodHash, out RoutedMethod method))
            method.Invoke(sender, new ZPackage(args.GetArray()));
    }
}
