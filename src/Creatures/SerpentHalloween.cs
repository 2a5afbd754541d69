/*
 * Extends the vanilla Serpent prefab, once Jotunn reports vanilla prefabs available, with two
 * extra AI attacks: a poison breath and a frost breath whose damage is zeroed and which apply a
 * status effect instead. The prefab also gets a SerpentHydra component, and a neck mesh is built
 * from the serpent's skinned mesh. Register hooks Create, and Create unhooks itself. Create builds
 * the breath items through CreateBreath and appends them to the serpent's default items, keeping
 * the old array so Clear can put it back. The ZDO time helpers, CooldownKey and IsTransformed let
 * other code recognise breath attacks and transformed serpents.
 */
using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Effects;
using Vampirizm.Skills;

namespace Vampirizm.Creatures
{
    internal static class SerpentHalloween
    {
        /// <summary>
        /// Each mouth name is used as a breath's attack origin joint, and CooldownKey uses it to
        /// tell breath items apart from other weapons.
        /// </summary>
        internal const string PoisonMouth = "VampirizmSerpentPoisonMouth";
        internal const string FrostMouth = "VampirizmSerpentFrostMouth";
        /// <summary>
        /// IsTransformed reads this key as a ZDO bool.
        /// </summary>
        internal const string TransformedKey = "VampirizmSerpentTransformed";
        internal const string GrowthKey = "VampirizmSerpentGrowth";
        internal const string IntroKey = "VampirizmSerpentIntro";
        internal const string SpawnedKey = "spawned_serpent_king";
        /// <summary>
        /// Cooldown, in seconds, becomes each breath's AI attack interval in CreateBreath.
        /// </summary>
        internal const float Regeneration = 5f, Size = 2f, Health = 2f, Cooldown = 60f, GrowthSeconds = 2.5f;
        /// <summary>
        /// Built in Create from the serpent's first skinned mesh renderer; Clear destroys it and
        /// sets it back to null.
        /// </summary>
        internal static Mesh NeckMesh { get; private set; }
        private static GameObject _serpent;
        /// <summary>
        /// The serpent's default items from before the breaths were appended; only Clear reads it.
        /// </summary>
        private static GameObject[] _originalItems;

        internal static void Register()
        { PrefabManager.OnVanillaPrefabsAvailable += Create; }

        private static void Create()
        {
            // Unsubscribing first means later firings of the event do not register the breaths a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            var pm = PrefabManager.Instance;
            _serpent = pm.GetPrefab("Serpent");
            var human = _serpent != null ? _serpent.GetComponent<Humanoid>() : null;
            // Without the prefab or its Humanoid nothing is registered, and _originalItems stays
            // null, so Clear has nothing to restore.
            if (human == null) { Plugin.Warn("Halloween serpent: Serpent prefab is unavailable."); return; }
            // A failure is logged as a warning rather than thrown; anything assigned before it,
            // such as NeckMesh, stays assigned.
            try
            {
                NeckMesh = SerpentHeads.CreateNeckMesh(_serpent.GetComponentInChildren<SkinnedMeshRenderer>(true));
                // Clone the flame breath area as a visual only: its damage areas and colliders are removed.
                var poison = pm.CreateClonedPrefab("VampirizmSerpentPoisonStream", "Fader_Flamebreath_AOE");
                foreach (var aoe in poison.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.DestroyImmediate(aoe);
                foreach (var collider in poison.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
                // TimedDestruction triggered on awake removes each spawned poison visual 3 seconds
                // after it appears.
                var timed = poison.AddComponent<TimedDestruction>();
                timed.m_timeout = 3f; timed.m_triggerOnAwake = true;
                pm.AddPrefab(poison);
                var poisonEffect = SerpentBreathEffects.Create<SerpentPoisonEffect>("VampirizmSerpentPoisonEffect", "Poison");
                var frostEffect = SerpentBreathEffects.Create<SerpentFrostEffect>("VampirizmSerpentFrostEffect", "Frost");
                // The poison breath reaches 14 units and the frost breath 30; each is cloned from
                // an existing attack item named by the second argument.
                var poisonDefinition = CreateBreath("VampirizmSerpentPoison", "Fader_Flamebreath", PoisonMouth,
                    poison, "sfx_fader_firebreath_out", 14f, poisonEffect);
                var frostDefinition = CreateBreath("VampirizmSerpentFrost", "dragon_coldbreath", FrostMouth,
                    pm.GetPrefab("vfx_dragon_coldbreath"), "sfx_dragon_coldbreath_trailon", 30f, frostEffect);
                // Concat builds a new array, so the saved original is left unchanged for Clear to
                // restore.
                _originalItems = human.m_defaultItems;
                human.m_defaultItems = _originalItems.Concat(new[] { poisonDefinition, frostDefinition }).ToArray();
                // Added to the prefab itself, so serpents spawned from it carry the component that
                // IsTransformed requires.
                _serpent.AddComponent<SerpentHydra>();
                Plugin.LogInfo("Halloween serpent: animated side heads and poison/frost breaths registered.");
            }
            catch (Exception ex) { Plugin.Warn("Halloween serpent could not be registered: " + ex); }
        }

        /// <summary>
        /// Clones the source item and clears its damage and spawn-on-hit objects. The result is an
        /// AI-only attack that always applies the given effect, starts at the mouth joint and plays
        /// the visual and sound on trigger. A null visual throws, and Create's catch turns that
        /// into a warning.
        /// </summary>
        private static GameObject CreateBreath(string name, string source, string mouth, GameObject visual, string sound, float range, StatusEffect effect)
        {
            if (visual == null) throw new InvalidOperationException("Missing breath visual for " + name);
            var pm = PrefabManager.Instance;
            var prefab = pm.CreateClonedPrefab(name, source);
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Resetting the damage structs to default zeroes every damage type, so the breath
            // affects targets only through its status effect.
            shared.m_damages = default; shared.m_damagesPerLevel = default;
            shared.m_attackStatusEffect = effect; shared.m_attackStatusEffectChance = 1f;
            shared.m_spawnOnHit = null; shared.m_spawnOnHitTerrain = null; shared.m_name = name;
            // The AI may use the breath at most once per Cooldown seconds, from any distance up to
            // range, within a 15 degree angle, while swimming or walking but not flying.
            shared.m_aiAttackInterval = Cooldown; shared.m_aiAttackRange = range; shared.m_aiAttackRangeMin = 0f;
            shared.m_aiPrioritized = false; shared.m_aiPrioritizedIfAngleCheckValid = false;
            shared.m_aiAttackMaxAngle = 15f;
            shared.m_aiWhenSwiming = true; shared.m_aiWhenWalking = true; shared.m_aiWhenFlying = false;
            // The source item's start and trail effects are replaced with empty lists; the trigger
            // plays the visual attached to the attacker plus the sound prefab.
            shared.m_startEffect = new EffectList();
            shared.m_trailStartEffect = new EffectList();
            shared.m_triggerEffect = new EffectList
            { m_effectPrefabs = new[] {
                new EffectList.EffectData { m_prefab = visual, m_attach = true },
                new EffectList.EffectData { m_prefab = pm.GetPrefab(sound) }
            } };
            var attack = shared.m_attack;
            // The origin joint name is what CooldownKey later matches on.
            attack.m_attackAnimation = "taunt"; attack.m_attackOriginJoint = mouth;
            attack.m_attackType = Attack.AttackType.Horizontal;
            attack.m_attackRange = range; attack.m_attackHeight = 0f; attack.m_attackOffset = 0f;
            attack.m_speedFactor = 0f; attack.m_speedFactorRotation = 1f;
            attack.m_hitThroughWalls = false; attack.m_attackProjectile = null;
            attack.m_spawnOnTrigger = null; attack.m_spawnOnHit = null;
            ItemManager.Instance.AddItem(new CustomItem(prefab, false));
            return prefab;
        }

        /// <summary>
        /// Times are stored as long values of 10,000,000 units per second. For example, 2.5 s is
        /// stored as 25,000,000, and a missing key reads back as 0 s.
        /// </summary>
        internal static double GetTime(ZDO data, string key) { return data.GetLong(key, 0L) / 10000000.0; }
        internal static void SetTime(ZDO data, string key, double seconds) { data.Set(key, (long)(seconds * 10000000.0)); }

        /// <summary>
        /// For a poison breath item this gives "VampirizmSerpentPoisonMouthReady", and likewise for
        /// frost. A null item or any other weapon gives null.
        /// </summary>
        internal static string CooldownKey(ItemDrop.ItemData item)
        {
            var origin = item?.m_shared.m_attack.m_attackOriginJoint;
            return origin == PoisonMouth || origin == FrostMouth ? origin + "Ready" : null;
        }

        /// <summary>
        /// True only for a character that has SerpentHydra and whose ZDO has the transformed flag
        /// set; a missing ZDO or an unset flag gives false.
        /// </summary>
        internal static bool IsTransformed(Character character)
        {
            return character.GetComponent<SerpentHydra>() != null
                && character.GetComponent<ZNetView>()?.GetZDO()?.GetBool(TransformedKey, false) == true;
        }

        /// <summary>
        /// Undoes Create. It unsubscribes (harmless if already done) and restores default items
        /// only if Create got far enough to save them. It then destroys the neck mesh and drops all
        /// three references.
        /// </summary>
        internal static void Clear()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            if (_serpent != null && _originalItems != null)
                _serpent.GetComponent<Humanoid>().m_defaultItems = _originalItems;
            if (NeckMesh != null) UnityEngine.Object.Destroy(NeckMesh);
            NeckMesh = null; _serpent = null; _originalItems = null;
        }
    }
}
