// Stand-in for the game's ZRoutedRpc (routed RPCs; here delivered in-process with the local peer as sender).
using System;
using System.Collections.Generic;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();
    private readonly bool m_server;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f);

    /// <summary>To the server, which is this process (its session id is ZNet.LocalUID).</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(ZNet.LocalUID, methodName, parameters);

    /// <summary>To one peer or to Everybody; the only peer here is the local one.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>With a target object, the call goes to that object's ZNetView handlers; each machine reached
    /// (this one, clients joined here) handles it as its own.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        ZPackage args = RpcArgs.Pack(parameters);
        long sender = ZNet.GetUID();
        foreach (long machine in ZNet.Machines(targetPeerID))
            ZNet.RunOnPeer(machine, () => Deliver(sender, targetZDO, methodName, args));
    }

    private void Deliver(long sender, ZDOID targetZDO, string methodName, ZPackage args)
    {
        if (!targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO)?.GetComponent<ZNetView>() : null;
            view?.HandleRPC(sender, methodName.GetStableHashCode(), new ZPackage(args.GetArray()));
            return;
        }
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RoutedMethod method))
            method.Invoke(sender, new ZPackage(args.GetArray()));
    }
}
