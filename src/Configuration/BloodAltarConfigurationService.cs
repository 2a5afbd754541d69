/*
 * Holds the altar configuration in force and the set of trophy recipes the loaded game can
 * actually honour. Load reads or creates the local YAML file, falls back to embedded defaults on
 * any error, then makes it current through RestoreLocal; ApplyServerSnapshot replaces it with
 * server-sent YAML. Each switch stores the raw text and a SHA-256 revision, then rebuilds the
 * available set from ObjectDB and ZNetScene prefabs. IsRecipeAvailable repeats that resolution
 * lazily when it has not succeeded yet or the game databases were replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Vampirizm.Core;

namespace Vampirizm.Configuration
{
    internal sealed class BloodAltarConfigurationService
    {
        private BloodAltarConfig _local;
        private string _localYaml;
        private readonly HashSet<string> _available = new HashSet<string>(StringComparer.Ordinal);
        private ObjectDB _resolvedDb;
        private ZNetScene _resolvedScene;
        private bool _resolved;

        internal BloodAltarConfig Current { get; private set; }
        internal string Snapshot { get; private set; }
        internal string Revision { get; private set; }

        internal bool IsRecipeAvailable(string id)
        {
            // The databases are compared by reference, so new ObjectDB or ZNetScene instances
            // trigger a rebuild. While resolution keeps failing, _resolved stays false and each
            // call retries.
            if (!_resolved || _resolvedDb != ObjectDB.instance || _resolvedScene != ZNetScene.instance) ResolvePrefabs();
            return _available.Contains(id);
        }

        internal void Load(string file)
        {
            // Set first so that any failure below leaves the embedded text in use.
            _localYaml = BloodAltarConfigLoader.DefaultYaml;
            try
            {
                if (!File.Exists(file))
                {
                    // CreateNew throws if the file appears between the check and the write; the
                    // catch then keeps the defaults.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write))
                    using (var writer = new StreamWriter(stream)) writer.Write(_localYaml);
                }
                else
                {
                    // The size check runs before reading the file. The Parse result is discarded,
                    // because here the call only validates, so a bad file throws before _localYaml
                    // changes.
                    if (new FileInfo(file).Length > BloodAltarConfigLoader.MaxYamlBytes) throw new InvalidDataException("YAML exceeds 256 KiB.");
                    string text = File.ReadAllText(file);
                    BloodAltarConfigLoader.Parse(text);
                    _localYaml = text;
                }
            }
            catch (Exception ex)
            {
                // The file on disk is left as it was; only the in-memory text falls back.
                Plugin.Warn("Blood altar YAML preserved; using defaults: " + ex.Message);
            }
            // If the embedded defaults fail validation, this throws out of Load, since it is
            // outside the try.
            _local = BloodAltarConfigLoader.Parse(_localYaml);
            RestoreLocal();
        }

        internal void ApplyServerSnapshot(string yaml)
        {
            // Parsing first means invalid server YAML throws and leaves Current, Snapshot and
            // Revision unchanged.
            Current = BloodAltarConfigLoader.Parse(yaml);
            SetSnapshot(yaml);
            ResolvePrefabs();
        }

        internal void RestoreLocal()
        {
            Current = _local;
            SetSnapshot(_localYaml);
            ResolvePrefabs();
        }

        private void SetSnapshot(string yaml)
        {
            Snapshot = yaml;
            // BitConverter yields pairs such as "AB-CD"; removing the dashes gives a 64-character
            // uppercase hex string.
            using (var sha = SHA256.Create()) Revision = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(yaml))).Replace("-", "");
        }

        internal void ResolvePrefabs()
        {
            // Cleared first so that every early return leaves no recipe available.
            _available.Clear();
            _resolved = false;
            if (Current == null || ObjectDB.instance == null || ZNetScene.instance == null) return;
            // A missing currency returns with _resolved false, so offerings stay off and
            // IsRecipeAvailable retries later.
            if (Item(Current.CurrencyPrefab) == null) { Plugin.Warn("Blood altar currency is unavailable; offerings disabled."); return; }
            _resolvedDb = ObjectDB.instance;
            _resolvedScene = ZNetScene.instance;
            _resolved = true;

            // Seeded with the configured exclusions, then extended with every item any boss
            // character can drop.
            var boss = new HashSet<string>(Current.ExcludedTrophies, StringComparer.Ordinal);
            var knownDrops = new HashSet<string>(StringComparer.Ordinal);
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var character = prefab != null ? prefab.GetComponent<Character>() : null;
                var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
                if (character == null || drop == null) continue;
                foreach (var dropped in drop.m_drops)
                {
                    if (dropped.m_prefab == null) continue;
                    string id = Utils.GetPrefabName(dropped.m_prefab);
                    knownDrops.Add(id);
                    if (character.IsBoss()) boss.Add(id);
                }
            }

            foreach (var id in Current.Recipes.Keys)
            {
                var item = Item(id);
                if (item == null) Plugin.Warn("Blood altar optional trophy unavailable: " + id);
                else
                {
                    // Checks run in order and the first match wins: a trophy that only a boss
                    // drops is reported as "boss drop", and a trophy no character drops is
                    // reported as unverified.
                    string reason = item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy ? "item is not a trophy" : boss.Contains(id) ? "boss drop" : !knownDrops.Contains(id) ? "unverified drop source" : null;
                    if (reason != null) { Plugin.Warn("Blood altar trophy disabled (" + reason + "): " + id); continue; }
                    _available.Add(id);
                }
            }
            Plugin.LogInfo($"Blood altar recipes enabled: {_available.Count}/{Current.Recipes.Count}.");

            // This pass only warns about trophies that are neither boss drops nor recipes; it does
            // not change availability.
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                string id = Utils.GetPrefabName(prefab);
                if (!boss.Contains(id) && !Current.Recipes.ContainsKey(id)) Plugin.Warn("Blood altar uncovered non-boss trophy (add an explicit recipe): " + id);
            }
        }

        /// <summary>
        /// Returns null when the id is unknown or the prefab has no ItemDrop.
        /// </summary>
        private static ItemDrop Item(string id)
        {
            return ObjectDB.instance.GetItemPrefab(id)?.GetComponent<ItemDrop>();
        }
    }
}
