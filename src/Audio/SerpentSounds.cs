/*
 * Builds Serpent King versions of the vanilla serpent sounds once the game's prefabs exist, then
 * swaps them into a serpent's effect lists. Register hooks Create, which clones the alert, taunt
 * and death sound prefabs with embedded WAV clips and makes a cloned taunt item template whose
 * trigger effect uses the new taunt sound. Apply and ApplyTaunt patch a given serpent and leave
 * any sound whose prefab could not be made unchanged. Clear removes the clones and resets the
 * shared fields.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Creatures;

namespace Vampirizm.Audio
{
    internal static class SerpentSounds
    {
        private static GameObject _alert;
        private static GameObject _taunt;
        private static GameObject _death;
        private static GameObject _tauntTemplate;

        internal static void Register() => PrefabManager.OnVanillaPrefabsAvailable += Create;

        private static void Create()
        {
            // Create unsubscribes itself so the clones are built only once, even if the event is
            // raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            // In batch mode with no graphics device the WAVs are not loaded, and the cloned
            // prefabs keep their vanilla clips.
            bool wavAudioAvailable = !Application.isBatchMode || SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            AudioClip roar = wavAudioAvailable ? EmbeddedSounds.GetClip("SERPENT_SCREAM") : null;
            AudioClip death = wavAudioAvailable ? EmbeddedSounds.GetClip("SERPENT_DEATH") : null;
            _alert = CreateSound("VampirizmSerpentKingAlert", "sfx_serpent_alerted", roar);
            _taunt = CreateSound("VampirizmSerpentKingTaunt", "sfx_serpent_taunt", roar);
            _death = CreateSound("VampirizmSerpentKingDeath", "sfx_serpent_death", death);
            PrefabManager manager = PrefabManager.Instance;
            GameObject originalTaunt = manager.GetPrefab("Serpent_taunt");
            // The taunt template needs both the cloned taunt sound and the vanilla taunt item.
            if (_taunt == null || originalTaunt == null) return;
            _tauntTemplate = manager.CreateClonedPrefab("VampirizmSerpentKingTauntTemplate", originalTaunt);
            ItemDrop.ItemData.SharedData shared = _tauntTemplate.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_triggerEffect = ReplaceSound(shared.m_triggerEffect, _taunt, false, "sfx_serpent_taunt");
        }

        internal static void Apply(Humanoid serpent, MonsterAI ai)
        {
            // The alerted or idle sound is replaced, but nothing is added when neither is present;
            // a missing death sound is appended instead.
            ai.m_alertedEffects = ReplaceSound(ai.m_alertedEffects, _alert, false, "sfx_serpent_alerted", "sfx_serpent_idle");
            serpent.m_deathEffects = ReplaceSound(serpent.m_deathEffects, _death, true, "sfx_serpent_death", "sfx_leech_death");
        }

        internal static void ApplyTaunt(Humanoid serpent, ItemDrop.ItemData item)
        {
            // Swaps in the template's shared item data only for the Serpent_taunt item of a
            // transformed serpent; other items and untransformed serpents keep theirs.
            if (_tauntTemplate != null && item?.m_dropPrefab != null && item.m_dropPrefab.name == "Serpent_taunt" &&
                SerpentHalloween.IsTransformed(serpent)) item.m_shared = _tauntTemplate.GetComponent<ItemDrop>().m_itemData.m_shared;
        }

        private static GameObject CreateSound(string name, string source, AudioClip clip)
        {
            PrefabManager manager = PrefabManager.Instance;
            GameObject original = manager.GetPrefab(source);
            if (original == null || original.GetComponentInChildren<ZSFX>(true) == null)
            {
                Plugin.Warn("Serpent King sound prefab '" + source + "' is unavailable.");
                return null;
            }
            GameObject prefab = manager.CreateClonedPrefab(name, original);
            // With no clip, the clone still plays the vanilla sound under the new name.
            if (clip != null) foreach (ZSFX sound in prefab.GetComponentsInChildren<ZSFX>(true)) sound.m_audioClips = new[] { clip };
            manager.AddPrefab(prefab);
            return prefab;
        }

        private static EffectList ReplaceSound(EffectList list, GameObject prefab, bool addIfMissing, params string[] sources)
        {
            if (prefab == null) return list;
            EffectList.EffectData[] effects = list.m_effectPrefabs;
            // Matches the first enabled entry whose prefab name is one of sources.
            int index = Array.FindIndex(effects, effect => effect.m_enabled && effect.m_prefab != null && Array.IndexOf(sources, effect.m_prefab.name) >= 0);
            if (index < 0)
            {
                if (!addIfMissing) return list;
                Array.Resize(ref effects, effects.Length + 1);
                effects[effects.Length - 1] = new EffectList.EffectData { m_prefab = prefab };
            }
            else
            {
                EffectList.EffectData old = effects[index];
                // The array is copied before the edit (Array.Resize also copies), so the passed
                // list and its array stay unchanged; the new entry keeps every listed setting of
                // the one it replaces except the prefab.
                effects = (EffectList.EffectData[])effects.Clone();
                effects[index] = new EffectList.EffectData
                {
                    m_prefab = prefab, m_enabled = old.m_enabled, m_variant = old.m_variant, m_attach = old.m_attach,
                    m_follow = old.m_follow, m_inheritParentRotation = old.m_inheritParentRotation,
                    m_inheritParentScale = old.m_inheritParentScale, m_multiplyParentVisualScale = old.m_multiplyParentVisualScale,
                    m_randomRotation = old.m_randomRotation, m_scale = old.m_scale, m_childTransform = old.m_childTransform
                };
            }
            return new EffectList { m_effectPrefabs = effects };
        }

        internal static void Clear()
        {
            // Unsubscribing first stops a Create that never ran from running later.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            PrefabManager manager = PrefabManager.Instance;
            if (_alert != null) manager.DestroyPrefab(_alert.name);
            if (_taunt != null) manager.DestroyPrefab(_taunt.name);
            if (_death != null) manager.DestroyPrefab(_death.name);
            // The template was never added through AddPrefab, so it is destroyed directly.
            if (_tauntTemplate != null) UnityEngine.Object.Destroy(_tauntTemplate);
            _tauntTemplate = _death = _taunt = _alert = null;
        }
    }
}
