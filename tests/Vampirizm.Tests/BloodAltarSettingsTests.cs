/*
 * Tests how the plug-in's blood altar service loads its YAML file and shares it over the network.
 * When the file is missing, the service writes the defaults to it. An edited file is read and
 * applied, and a broken one is left untouched while the defaults are used. A server sends its text
 * to joining clients through one RPC, and a client that receives text it cannot parse goes back to
 * its own settings and drops that server. Both tests use the service from the shared plug-in
 * instance and call Restore at the end, so later tests get the settings from the normal config
 * path.
 */
using System;
using System.IO;
using Vampirizm.Configuration;
using Xunit;

namespace Vampirizm.Tests
{
    public class BloodAltarSettingsTests
    {
        /// <summary>
        /// The RPC name that carries the server's altar YAML to clients.
        /// </summary>
        private const string SyncRpc = "Vampirizm_BloodAltarConfigV1";

        [Fact]
        public void SettingsFileIsWrittenWhenMissingKeptWhenBrokenAndReadWhenEdited()
        {
            BloodAltarConfigurationService service = Start();
            // A new GUID folder for each run, which does not exist yet, so the first Load has to
            // create both the folder and the file.
            string file = Path.Combine(Path.GetTempPath(), "vampirizm-altar-" + Guid.NewGuid().ToString("N"), Plugin.PluginGuid + ".blood_altar.yaml");
            try
            {
                service.Load(file);
                // The missing file is created with the embedded defaults, unchanged.
                Assert.Equal(BloodAltarConfigLoader.DefaultYaml, File.ReadAllText(file));
                File.WriteAllText(file, Edited());
                service.Load(file);
                Assert.Equal("Ruby", service.Current.CurrencyPrefab);
                Assert.Equal(3, service.Current.Recipes["TrophyUlv"].GoldPerTrophy);
                Assert.True(service.IsRecipeAvailable("TrophyUlv"));
                // Two broken files: one with an unsupported version, and one that is valid YAML
                // pushed over MaxYamlBytes by a leading comment line.
                foreach (string broken in new[] { "version: 9\n", "# " + new string('x', BloodAltarConfigLoader.MaxYamlBytes) + "\n" + Edited() })
                {
                    File.WriteAllText(file, broken);
                    string shown = TestGame.Shown(() => service.Load(file));
                    Assert.Contains("Blood altar YAML preserved; using defaults", shown);
                    // The broken file is kept as it was, while the live settings fall back to
                    // Coins.
                    Assert.Equal(broken, File.ReadAllText(file));
                    Assert.Equal("Coins", service.Current.CurrencyPrefab);
                }
            }
            finally { Restore(service); Directory.Delete(Path.GetDirectoryName(file), true); }
        }

        [Fact]
        public void ServerSettingsReachAJoiningClientAndBadOnesDisconnectIt()
        {
            BloodAltarConfigurationService service = Start();
            ZNet net = ZNet.instance;
            string file = Path.Combine(Path.GetTempPath(), "vampirizm-altar-" + Guid.NewGuid().ToString("N") + ".yaml");
            // Fake peers with distinct uids. Only the client lacks m_server.
            var client = new ZNetPeer { m_uid = 7702 };
            var server = new ZNetPeer { m_uid = 7703, m_server = true };
            var bad = new ZNetPeer { m_uid = 7704, m_server = true };
            try
            {
                // The server (its settings edited) sends them to a client that joins.
                File.WriteAllText(file, Edited());
                service.Load(file);
                net.AddPeer(client);
                // As the server, adding a peer queues exactly one RPC for it, the altar sync.
                Assert.Equal(SyncRpc, Assert.Single(client.m_rpcData).Key);
                // This process as a client with its own settings: the server's text arrives on joining.
                Restore(service);
                net.m_isServer = false;
                // The RPC captured for the client is copied into a server peer, so joining it
                // replays the edited text as if the server had sent it.
                server.m_rpcData.AddRange(client.m_rpcData);
                net.AddPeer(server);
                UnityEngine.Engine.Step(1);
                // Snapshot holds the received text exactly, and Current is parsed from it.
                Assert.Equal(Edited(), service.Snapshot);
                Assert.Equal("Ruby", service.Current.CurrencyPrefab);
                // A server whose text does not parse: own settings back, disconnected.
                var package = new ZPackage();
                package.Write("version: 9\n");
                bad.m_rpcData.Add(new System.Collections.Generic.KeyValuePair<string, ZPackage>(SyncRpc, package));
                string shown = TestGame.Shown(() => { net.AddPeer(bad); UnityEngine.Engine.Step(1); });
                Assert.Contains("Server altar configuration rejected; disconnecting", shown);
                Assert.Equal("Coins", service.Current.CurrencyPrefab);
                // The bad server is removed from the peer list.
                Assert.Null(net.GetPeer(bad.m_uid));
                // The session ends: the local settings come back.
                service.ApplyServerSnapshot(Edited());
                net.m_isServer = true;
                net.m_peers.Clear();
                // With the world stopped, the settings applied from the server are dropped and the
                // local defaults return.
                ValheimGame.StopWorld();
                Assert.Equal("Coins", service.Current.CurrencyPrefab);
                // The world and local player are restarted for the tests that follow.
                ValheimGame.StartWorld();
                ValheimGame.SpawnLocalPlayer();
                UnityEngine.Engine.Step(2);
            }
            finally
            {
                // ZNet.instance can be null if a failure happened between StopWorld and
                // StartWorld.
                if (ZNet.instance != null) { ZNet.instance.m_isServer = true; ZNet.instance.m_peers.Clear(); }
                Restore(service);
                File.Delete(file);
            }
        }

        private static BloodAltarConfigurationService Start()
        {
            TestGame.Start();
            return Plugin.Instance.AltarSettings;
        }

        /// <summary>The defaults with Ruby as the currency and three gold per trophy.</summary>
        private static string Edited()
            => BloodAltarConfigLoader.DefaultYaml.Replace("currency_prefab: Coins", "currency_prefab: Ruby").Replace("gold_per_trophy: 10", "gold_per_trophy: 3");

        /// <summary>
        /// Reloads the settings from the plug-in's normal config file, which undoes any test file
        /// or server snapshot.
        /// </summary>
        private static void Restore(BloodAltarConfigurationService service)
            => service.Load(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.PluginGuid + ".blood_altar.yaml"));

    }
}
