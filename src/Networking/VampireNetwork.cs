/*
 * Shares each player's vampire state through their ZDO so other clients can read it. The owner
 * publishes flags, blood, level, per-stat sacrifice bonuses and per-kind essence counts, writing a
 * key only when its value has changed. The readers answer for the local player from its
 * VampireController and fall back to the synced ZDO for remote players or when no controller is
 * found. Readers that depend on vampire status return zero unless the vampire flag is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vampirizm.Core;

namespace Vampirizm.Networking
{
    internal static class VampireNetwork
    {
        internal const string BloodRageKey = "com.syrizo.vampirizm.bloodrage";
        internal const string VampireKey = "com.syrizo.vampirizm.vampire";
        internal const string BloodKey = "com.syrizo.vampirizm.blood";
        internal const string LevelKey = "com.syrizo.vampirizm.level";
        internal const string InvisibleKey = "com.syrizo.vampirizm.invisible";
        internal const string BatFormKey = "com.syrizo.vampirizm.batform";
        internal const string DrinkTargetKey = "com.syrizo.vampirizm.drinktarget";
        private const string BonusPrefix = "com.syrizo.vampirizm.sacrifice.";
        private const string EssencePrefix = "com.syrizo.vampirizm.essence.";

        /// <summary>
        /// One hash per essence kind, in the order of Kinds. EssenceCount and Publish index this
        /// array with (int)kind, so each kind's numeric value must equal its position in Kinds.
        /// </summary>
        private static readonly int[] EssenceHashes = Array.ConvertAll(
            BloodEssenceProgression.Kinds,
            kind => (EssencePrefix + kind).GetStableHashCode());

        /// <summary>
        /// ZDOID values are stored under a pair of hashes, computed once here.
        /// </summary>
        private static readonly KeyValuePair<int, int> DrinkTargetHash = ZDO.GetHashZDOID(DrinkTargetKey);

        internal static void SetDrinkTarget(ZNetView view, ZDOID target)
        {
            // Only the owner of a valid view writes, and only when the stored target differs.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo.GetZDOID(DrinkTargetHash) != target)
                zdo.Set(DrinkTargetHash, target);
        }

        internal static ZDOID GetDrinkTarget(ZNetView view)
            => view != null && view.IsValid()
                ? view.GetZDO().GetZDOID(DrinkTargetHash)
                : ZDOID.None;

        internal static void SetBloodRage(ZNetView view, bool active)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (view.GetZDO().GetBool(BloodRageKey, false) != active)
                view.GetZDO().Set(BloodRageKey, active);
        }

        /// <summary>
        /// The local player answers from its live controller, which is false when the controller or
        /// rage is absent. Other players answer from the synced flag.
        /// </summary>
        internal static bool IsBloodRage(Player player)
        {
            if (player == Player.m_localPlayer)
                return player.GetComponent<VampireController>()?.BloodRage?.Active == true;
            var view = player.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetBool(BloodRageKey, false);
        }

        internal static void SetInvisible(ZNetView view, bool invisible)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo.GetBool(InvisibleKey, false) != invisible)
                zdo.Set(InvisibleKey, invisible);
        }

        internal static bool IsInvisible(Player player)
        {
            if (player == null) return false;
            var controller = player.GetComponent<VampireController>();
            if (player == Player.m_localPlayer && controller != null)
                return controller.Invisibility?.Active ?? false;
            var view = player.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetBool(InvisibleKey, false);
        }

        internal static float Bonus(Player player, string stat)
        {
            if (player == Player.m_localPlayer)
                return player.GetComponent<VampireController>()?.Bonus(stat) ?? 0f;
            return Bonus(player?.GetComponent<ZNetView>()?.GetZDO(), stat);
        }

        /// <summary>
        /// Returns 0 unless the ZDO exists, is flagged as a vampire, the plugin is loaded and the
        /// stat is a known sacrifice stat. Non-finite or negative stored values also give 0. The
        /// value is capped by the altar progression cap for that stat, or by 100000 when no cap is
        /// set. For example, a stored 250 with a cap of 100 returns 100.
        /// </summary>
        internal static float Bonus(ZDO zdo, string stat)
        {
            if (zdo == null || !zdo.GetBool(VampireKey, false) || Plugin.Instance == null ||
                !SacrificeBonusRules.Stats.Contains(stat))
                return 0f;
            float value = zdo.GetFloat(BonusPrefix + stat, 0f);
            if (!BloodRules.IsFinite(value) || value < 0f) return 0f;
            Plugin.Instance.AltarSettings.Current.Progression.Caps.TryGetValue(stat, out float? cap);
            return Math.Min(value, cap ?? 100000f);
        }

        internal static void Publish(ZNetView view, VampireState state, float level)
        {
            // The view must be non-null here; only a valid owner publishes.
            if (!view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            foreach (string stat in SacrificeBonusRules.Stats)
            {
                // Non-vampires publish zero for every stat and essence count, so remote readers
                // never see stale bonuses.
                float value = state.IsVampire ? state.Sacrifices.Bonus(stat) : 0f;
                if (zdo.GetFloat(BonusPrefix + stat, 0f) != value)
                    zdo.Set(BonusPrefix + stat, value);
            }
            foreach (BloodEssenceKind kind in BloodEssenceProgression.Kinds)
            {
                int hash = EssenceHashes[(int)kind];
                int count = state.IsVampire ? state.Essences.Count(kind) : 0;
                if (zdo.GetInt(hash, 0) != count) zdo.Set(hash, count, false);
            }
            if (zdo.GetBool(VampireKey, false) != state.IsVampire) zdo.Set(VampireKey, state.IsVampire);
            if (zdo.GetFloat(BloodKey, 0f) != state.Blood) zdo.Set(BloodKey, state.Blood);
            if (zdo.GetFloat(LevelKey, 0f) != level) zdo.Set(LevelKey, level);
        }

        internal static int EssenceCount(Player player, BloodEssenceKind kind)
        {
            if (player == Player.m_localPlayer)
            {
                var controller = VampireController.Local;
                // When no local controller exists, the count is read from the ZDO like a remote
                // player's.
                if (controller is object) return controller.IsActiveVampire ? controller.State.Essences.Count(kind) : 0;
            }
            return EssenceCount(player.GetComponent<ZNetView>()?.GetZDO(), kind);
        }

        /// <summary>
        /// Stored counts pass through ClampCount and read as 0 for non-vampires.
        /// </summary>
        internal static int EssenceCount(ZDO zdo, BloodEssenceKind kind)
            => zdo == null || !zdo.GetBool(VampireKey, false)
                ? 0
                : BloodEssenceProgression.ClampCount(zdo.GetInt(EssenceHashes[(int)kind], 0));

        internal static bool IsVampire(Player player)
        {
            // Unlike IsInvisible and IsBatForm, this method does not guard against a null player.
            var controller = player.GetComponent<VampireController>();
            if (player == Player.m_localPlayer && controller != null)
                return controller.State.IsVampire;
            var view = player.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetBool(VampireKey, false);
        }

        internal static float Level(Player player)
        {
            if (player == Player.m_localPlayer)
            {
                var controller = player.GetComponent<VampireController>();
                // A local non-vampire reports level 0; a missing controller falls back to the ZDO.
                if (controller != null) return controller.State.IsVampire ? controller.Level : 0f;
            }
            var view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return 0f;
            var zdo = view.GetZDO();
            // A stale stored level is ignored unless the vampire flag is set.
            return zdo.GetBool(VampireKey, false) ? zdo.GetFloat(LevelKey, 0f) : 0f;
        }

        internal static void SetBatForm(ZNetView view, bool active)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            if (zdo.GetBool(BatFormKey, false) != active) zdo.Set(BatFormKey, active);
        }

        internal static bool IsBatForm(Player player)
        {
            if (player == null) return false;
            var controller = player.GetComponent<VampireController>();
            if (player == Player.m_localPlayer && controller != null)
                return controller.BatForm?.Active ?? false;
            var view = player.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetBool(BatFormKey, false);
        }
    }
}
