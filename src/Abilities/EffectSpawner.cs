/*
 * Spawns named effect prefabs, looked up through Jotunn's PrefabManager and cached by trimmed
 * name, including names that were not found. Networked prefabs are spawned only by the local
 * caller, while plain prefabs are spawned on every client; both are removed after ten seconds.
 * LocalCopy builds cached templates under one inactive root, with network views and optionally
 * matching particle children removed. Local-only splashes and sounds are cloned from those
 * templates rather than from the original prefab.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Abilities
{
    internal static class EffectSpawner
    {
        private const float EffectLifetime = 10f;
        /// <summary>
        /// Keyed by trimmed prefab name; a stored null marks a name that was not found.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs =
            new Dictionary<string, GameObject>();
        /// <summary>
        /// Keyed by trimmed name plus excluded material, e.g. name "fx" with "slime" gives
        /// "fx|slime", and "fx|" when nothing is excluded.
        /// </summary>
        private static readonly Dictionary<string, GameObject> LocalCopies =
            new Dictionary<string, GameObject>();
        private static GameObject _templateRoot;

        internal static void Spawn(string name, Vector3 point, Quaternion rotation,
            float scale, bool local)
        {
            var prefab = Find(name);
            if (prefab == null) return;
            var networked = prefab.GetComponent<ZNetView>() != null;
            // Networked effects replicate themselves, so only the local
            // caller spawns them.
            if (networked && !local) return;
            Instantiate(prefab, point, rotation, scale, networked);
        }

        internal static void SpawnLocalCopy(string name, string excludedMaterial,
            Vector3 point, Quaternion rotation, float scale)
        {
            var copy = LocalCopy(name, excludedMaterial);
            if (copy != null) Instantiate(copy, point, rotation, scale, false);
        }

        internal static void SpawnLocalSound(string name, Vector3 point, float volume,
            AudioClip clip = null)
        {
            var copy = LocalCopy(name, null);
            if (copy == null) return;
            // The clone starts under the inactive template root, so its components stay dormant
            // while volumes and clips are changed. They only start once it is detached at the
            // target point.
            var sound = UnityEngine.Object.Instantiate(copy, _templateRoot.transform);
            var clips = clip != null ? new[] { clip } : null;
            foreach (var sfx in sound.GetComponentsInChildren<ZSFX>(true))
            {
                // Volume scales both the ZSFX range and each AudioSource; e.g. 0.5 turns a 0.8 to
                // 1.0 range into 0.4 to 0.5.
                sfx.m_minVol *= volume;
                sfx.m_maxVol *= volume;
                if (clips != null) sfx.m_audioClips = clips;
            }
            foreach (var source in sound.GetComponentsInChildren<AudioSource>(true))
            {
                source.volume *= volume;
                if (clip != null) source.clip = clip;
            }
            sound.transform.position = point;
            sound.transform.SetParent(null, true);
            UnityEngine.Object.Destroy(sound, EffectLifetime);
        }

        private static void Instantiate(GameObject prefab, Vector3 point,
            Quaternion rotation, float scale, bool networked)
        {
            var effect = UnityEngine.Object.Instantiate(prefab, point, rotation);
            // Scaling is skipped at exactly 1; e.g. 0.5 halves the instance's local scale.
            if (scale != 1f)
            {
                effect.transform.localScale *= scale;
                // Let the particles scale with the smaller impact transform.
                foreach (var particles in effect.GetComponentsInChildren<ParticleSystem>())
                {
                    var main = particles.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
            }
            // Networked instances go through the game's TimedDestruction component; local ones use
            // Unity's delayed Destroy.
            if (networked)
            {
                EnsureTimedDestruction(effect);
            }
            else
            {
                UnityEngine.Object.Destroy(effect, EffectLifetime);
            }
        }

        private static void EnsureTimedDestruction(GameObject effect)
        {
            var timed = effect.GetComponent<TimedDestruction>();
            // A prefab whose TimedDestruction already fires on Awake keeps its own timer.
            // Otherwise a component is added if missing and triggered for ten seconds.
            if (timed != null && timed.m_triggerOnAwake) return;
            if (timed == null) timed = effect.AddComponent<TimedDestruction>();
            timed.Trigger(EffectLifetime);
        }

        internal static void SpawnAll(string names, Vector3 point, bool local)
        {
            if (string.IsNullOrEmpty(names)) return;
            // Each comma-separated name is spawned on its own. Find trims entries, and empty ones
            // such as in "a,,b" spawn nothing.
            foreach (var raw in names.Split(','))
            {
                Spawn(raw, point, Quaternion.identity, 1f, local);
            }
        }

        internal static void SpawnRandom(string names, Vector3 point, bool local)
        {
            if (string.IsNullOrEmpty(names)) return;
            var choices = names.Split(',');
            // Range with int bounds excludes the maximum, so "a,b,c" picks index 0, 1 or 2 with
            // equal chance.
            var chosen = choices[UnityEngine.Random.Range(0, choices.Length)];
            Spawn(chosen, point, Quaternion.identity, 1f, local);
        }

        private static GameObject LocalCopy(string name, string excludedMaterial)
        {
            var key = name?.Trim() + "|" + excludedMaterial;
            // The else binds to the inner if. A live cached template is returned, and a stored
            // null returns null without a new search. A template that Unity has since destroyed
            // compares equal to null but is not a real null, so it falls through and is rebuilt.
            if (LocalCopies.TryGetValue(key, out var cached))
                if (cached != null) return cached;
                else if (ReferenceEquals(cached, null)) return null;
            var original = Find(name);
            GameObject copy = null;
            if (original != null)
            {
                // Inactive templates can be copied safely below without
                // activating the original prefab.
                if (_templateRoot == null)
                {
                    _templateRoot = new GameObject("Vampirizm effect templates");
                    _templateRoot.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_templateRoot);
                }
                // Resetting the name keeps the template from carrying Unity's "(Clone)" suffix.
                copy = UnityEngine.Object.Instantiate(original, _templateRoot.transform);
                copy.name = original.name;
                // Never copy network components into local templates.
                foreach (var child in copy.GetComponentsInChildren<ZNetView>(true))
                {
                    UnityEngine.Object.DestroyImmediate(child);
                }
                if (!string.IsNullOrEmpty(excludedMaterial))
                {
                    foreach (var particles in copy.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        // The template's root renderer is skipped, since destroying its GameObject
                        // would destroy the whole template.
                        if (particles == null || particles.gameObject == copy) continue;
                        if (UsesMaterial(particles, excludedMaterial))
                            UnityEngine.Object.DestroyImmediate(particles.gameObject);
                    }
                }
            }
            // Null is cached as well, so a name with no prefab is not looked up again on later
            // calls.
            LocalCopies[key] = copy;
            return copy;
        }

        private static bool UsesMaterial(Renderer renderer, string keyword)
        {
            foreach (var material in renderer.sharedMaterials)
            {
                // Matching is a case-insensitive substring test, so the keyword "slime" also
                // matches a material named "GreenSlime_mat".
                if (material != null && material.name.IndexOf(keyword,
                        StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static GameObject Find(string name)
        {
            name = name?.Trim();
            if (string.IsNullOrEmpty(name)) return null;
            // A missing optional effect must not repeatedly search at strike time.
            if (Prefabs.TryGetValue(name, out var cached))
                if (cached != null) return cached;
                else if (ReferenceEquals(cached, null)) return null;
            var prefab = PrefabManager.Instance.GetPrefab(name);
            // This warning appears once per name, because the null result is cached below.
            if (prefab == null) Plugin.Warn("Effect prefab '" + name + "' not found.");
            Prefabs[name] = prefab;
            return prefab;
        }
    }
}
