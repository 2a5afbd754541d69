/*
 * Registers the routed RPCs used by blood hunts and wraps each outgoing call. Requests from
 * players go to the server peer and are handled by BloodHuntServer. Each server-to-client handler
 * first checks FromServer against the sender. Snapshots and payment requests travel as JSON
 * strings capped at 4096 characters; trails travel as ZPackage batches of up to 128 X/Z pairs.
 * Register reads ZRoutedRpc.instance directly, so it must run after that instance exists.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Vampirizm.Hunts
{
    internal static class BloodHuntNetwork
    {
        private const string AssignRpc = "Vampirizm_HuntAssignWithPayment";
        private const string SyncRpc = "Vampirizm_HuntSync";
        private const string SnapshotRpc = "Vampirizm_HuntState";
        private const string MessageRpc = "Vampirizm_HuntMessage";
        private const string RequestPaymentRpc = "Vampirizm_HuntRequestAssignmentPayment";
        private const string ConfirmPaymentRpc = "Vampirizm_HuntAssignmentPaymentResult";
        private const string DeathRpc = "Vampirizm_HuntDeath";
        private const string TrackRpc = "Vampirizm_HuntTrack";
        private const string ShowTrackRpc = "Vampirizm_HuntShowTrack";
        private const string RequestTrailRpc = "Vampirizm_HuntRequestTrail";
        private const string DeferredTrailRpc = "Vampirizm_HuntDeferredTrail";
        /// <summary>
        /// The largest number of trail points sent in one DeferredTrail batch.
        /// </summary>
        internal const int TrailBatchSize = 128;

        internal static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            rpc.Register<ZDOID, int, int, string>(AssignRpc, BloodHuntServer.Assign);
            rpc.Register<string>(SyncRpc, BloodHuntServer.Sync);
            rpc.Register<string, bool>(ConfirmPaymentRpc, BloodHuntServer.ConfirmPayment);
            rpc.Register<string>(RequestPaymentRpc, (sender, data) =>
            {
                // Ignores senders other than the server and payloads over 4096 characters;
                // malformed JSON is logged, not thrown.
                if (!FromServer(sender) || data.Length > 4096) return;
                try { BloodHuntClient.PayForAssignment(JsonConvert.DeserializeObject<HuntSnapshot>(data)); }
                catch (JsonException exception) { Plugin.Warn("Invalid blood hunt payment request: " + exception.Message); }
            });
            rpc.Register<string, int>(RequestTrailRpc, BloodHuntServer.RequestTrail);
            rpc.Register<ZDOID, string>(DeathRpc, BloodHuntServer.Death);
            rpc.Register<ZDOID, string, Vector3>(TrackRpc, BloodHuntServer.Track);
            rpc.Register<string, bool>(SnapshotRpc, ReceiveSnapshot);
            rpc.Register<string>(MessageRpc, (sender, message) =>
            {
                if (FromServer(sender)) BloodHuntClient.Notify(message);
            });
            rpc.Register<string, Vector3>(ShowTrackRpc, (sender, attempt, surface) =>
            {
                if (FromServer(sender)) BloodHuntPresentation.Track(attempt, surface);
            });
            rpc.Register<string, ZPackage>(DeferredTrailRpc, (sender, attempt, points) =>
            {
                if (FromServer(sender)) BloodHuntPresentation.ReceiveTrail(attempt, points);
            });
        }
        internal static void Assign(ZDOID altar, int type, int unlocked, string attempt)
        {
            // Calls without a peer argument go to the server peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(AssignRpc, altar, type, unlocked, attempt);
        }
        internal static void Sync(string receipt)
        {
            // A null receipt is sent as an empty string.
            ZRoutedRpc.instance.InvokeRoutedRPC(SyncRpc, receipt ?? "");
        }
        internal static void RequestPayment(long peer, HuntSnapshot state)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RequestPaymentRpc, JsonConvert.SerializeObject(state));
        }
        internal static void ConfirmPayment(string attempt, bool paid)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ConfirmPaymentRpc, attempt, paid);
        }
        internal static void RequestTrail(string attempt, int offset)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestTrailRpc, attempt, offset);
        }
        internal static void Snapshot(long peer, HuntSnapshot state)
        {
            // A null state is sent as an empty string, which ReceiveSnapshot turns back into null.
            // The server's hunts-enabled setting rides along with it.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, SnapshotRpc,
                state != null ? JsonConvert.SerializeObject(state) : "",
                Plugin.Instance.Settings.BloodHuntsEnabled.Value);
        }
        internal static void Message(long peer, string key) { ZRoutedRpc.instance.InvokeRoutedRPC(peer, MessageRpc, key); }
        internal static void Death(ZDO data)
        {
            // The creature's hunt id goes with its ZDO id; it is empty if the creature has none.
            ZRoutedRpc.instance.InvokeRoutedRPC(DeathRpc, data.m_uid, data.GetString("vampirizm_hunt_id", ""));
        }
        internal static void Track(ZDO data, Vector3 surface)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(TrackRpc, data.m_uid,
                data.GetString("vampirizm_hunt_id", ""), surface);
        }
        internal static void TrackToHunter(long peer, string attempt, Vector3 surface)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ShowTrackRpc, attempt, surface);
        }
        internal static void DeferredTrail(long peer, string attempt,
            List<HuntTrailPoint> trail, int offset)
        {
            var batch = new ZPackage();
            // Sends at most 128 points starting at offset. With 300 points and offset 256, the
            // count is 44. The layout is offset, count, then X and Z for each point, with no
            // height.
            var count = Mathf.Min(TrailBatchSize, trail.Count - offset);
            batch.Write(offset);
            batch.Write(count);
            for (var index = offset; index < offset + count; index++)
            {
                batch.Write(trail[index].X);
                batch.Write(trail[index].Z);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, DeferredTrailRpc, attempt, batch);
        }
        private static bool FromServer(long sender)
        {
            var network = ZNet.instance;
            // On a host the local UID counts as the server. On a client it is the server peer's
            // UID; with no server peer the comparison fails and the message is dropped.
            return network != null && sender == (network.IsServer() ? ZNet.GetUID() : network.GetServerPeer()?.m_uid);
        }
        private static void ReceiveSnapshot(long sender, string data, bool enabled)
        {
            if (!FromServer(sender) || data.Length > 4096) return;
            try
            {
                // An empty payload means no current hunt. Unlike the payment request handler,
                // every exception is caught here, not only JSON ones.
                BloodHuntClient.Receive(data.Length == 0 ? null : JsonConvert.DeserializeObject<HuntSnapshot>(data),
                    enabled);
            }
            catch (System.Exception exception) { Plugin.Warn("Invalid blood hunt snapshot: " + exception.Message); }
        }
    }
}
