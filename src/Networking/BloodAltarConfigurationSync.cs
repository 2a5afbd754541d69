/*
 * Sends the server's altar settings to each joining client and keeps them limited to one
 * connection. Harmony patches call RestoreLocal when ZNet wakes and after it is destroyed, and
 * call ResolvePrefabs once ZNetScene exists. Register adds an RPC whose initial-sync payload is
 * the server's Snapshot string. Clients apply that string, and any failure puts local settings
 * back and disconnects.
 */
using System;
using System.Collections;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;

namespace Vampirizm.Networking;
[HarmonyPatch]
internal static class BloodAltarConfigSessionPatches
{
    /// <summary>
    /// Runs before the network starts and after it is torn down, so one server's settings never
    /// carry into the next session.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "Awake")]
    private static void Start() => Plugin.Instance?.AltarSettings?.RestoreLocal();
    [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static void End() => Plugin.Instance?.AltarSettings?.RestoreLocal();
    [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static void Resolve() => Plugin.Instance?.AltarSettings?.ResolvePrefabs();
}
internal static class BloodAltarConfigurationSync
{
    internal static void Register()
    {
        Jotunn.Entities.CustomRPC rpc = NetworkManager.Instance.AddRPC("Vampirizm_BloodAltarConfigV1",
            IgnoreUpload,
            ReceiveServerConfiguration);
        // Jotunn sends this package during the initial synchronization with a joining client.
        SynchronizationManager.Instance.AddInitialSynchronization(rpc, () =>
        {
            ZPackage package = new ZPackage();
            package.Write(Plugin.Instance.AltarSettings.Snapshot);
            return package;
        });
    }

    /// <summary>
    /// Anything a client sends on this RPC is discarded.
    /// </summary>
    private static IEnumerator IgnoreUpload(long sender, ZPackage package)
    {
        yield break;
    }

    private static IEnumerator ReceiveServerConfiguration(long sender, ZPackage package)
    {
        ZNet network = ZNet.instance;
        ZNetPeer peer = network != null ? network.GetPeer(sender) : null;
        // Only a client accepts the settings, and only when the sender is its server peer.
        if (network == null || network.IsServer() || peer == null || !peer.m_server)
        {
            yield break;
        }
        try
        {
            // The size is capped before the string is read.
            if (package.Size() > 262160)
            {
                throw new InvalidDataException("Oversized server altar YAML.");
            }
            Plugin.Instance.AltarSettings.ApplyServerSnapshot(package.ReadString());
        }
        catch (Exception ex)
        {
            // On any error the client rolls back to local settings, reports a version error and
            // drops the server connection.
            Plugin.Warn("Server altar configuration rejected; disconnecting: " + ex.Message);
            Plugin.Instance.AltarSettings.RestoreLocal();
            ZNet.SetExternalError(ZNet.ConnectionStatus.ErrorVersion);
            network.Disconnect(peer);
        }
    }
}
