/*
 * Tracks the weapon and ammunition behind a hit and scales damage for vampires. Each melee, area,
 * projectile and AoE hit method is bracketed by HitSource.Enter and a finalizer that calls
 * HitSource.Exit with Enter's result. Attack.ModifyDamage applies essence and unarmed multipliers
 * for the attacking player. Character.Damage ends the local player's invisibility and applies
 * silver and spirit scaling to hits on vampires.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Combat;
using Vampirizm.Core;
using Vampirizm.Networking;
using Vampirizm.Skills;

namespace Vampirizm.Patches
{
    /// <summary>Resolves physical, spectral, ammunition, and source metadata at Valheim's damage boundary.</summary>
    [HarmonyPatch]
    internal static class DamagePatches
    {
        /// <summary>
        /// Enter's bool result travels through __state to the matching finalizer.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static void BeforeMelee(ItemDrop.ItemData ___m_weapon, ItemDrop.ItemData ___m_ammoItem, out bool __state)
            => __state = HitSource.Enter(___m_weapon, ___m_ammoItem);

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static System.Exception AfterMelee(System.Exception __exception, bool __state) => Leave(__exception, __state);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        private static void BeforeArea(ItemDrop.ItemData ___m_weapon, ItemDrop.ItemData ___m_ammoItem, out bool __state)
            => __state = HitSource.Enter(___m_weapon, ___m_ammoItem);

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        private static System.Exception AfterArea(System.Exception __exception, bool __state) => Leave(__exception, __state);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void BeforeProjectile(ItemDrop.ItemData ___m_weapon, ItemDrop.ItemData ___m_ammo, out bool __state)
            => __state = HitSource.Enter(___m_weapon, ___m_ammo);

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static System.Exception AfterProjectile(System.Exception __exception, bool __state) => Leave(__exception, __state);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "DoAOE")]
        private static void BeforeProjectileAoe(ItemDrop.ItemData ___m_weapon, ItemDrop.ItemData ___m_ammo, out bool __state)
            => __state = HitSource.Enter(___m_weapon, ___m_ammo);

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Projectile), "DoAOE")]
        private static System.Exception AfterProjectileAoe(System.Exception __exception, bool __state) => Leave(__exception, __state);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static void BeforeAoe(ItemDrop.ItemData ___m_itemData, ItemDrop.ItemData ___m_ammo, out bool __state)
            => __state = HitSource.Enter(___m_itemData, ___m_ammo);

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Aoe), "OnHit")]
        private static System.Exception AfterAoe(System.Exception __exception, bool __state) => Leave(__exception, __state);

        /// <summary>
        /// Exit receives Enter's result; the exception is returned so Harmony rethrows it after
        /// Exit has run.
        /// </summary>
        private static System.Exception Leave(System.Exception exception, bool state)
        {
            HitSource.Exit(state);
            return exception;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), "ModifyDamage")]
        private static void AfterModifyDamage(HitData hitData, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (hitData == null || Plugin.Instance == null || !(___m_character is Player player))
                return;
            // The essence multiplier comes from local state, so it applies only to the local
            // player's attacks, and not while rage is active.
            if (player == Player.m_localPlayer)
            {
                var local = VampireController.Local;
                if (local != null && local.IsActiveVampire && !local.BloodRage.Active)
                    hitData.m_damage.Modify(local.State.Essences.AttackDamage(false));
            }
            // The unarmed bonus applies only when the attack uses the player's unarmed weapon
            // item, on any peer, and only for players the network marks as vampires.
            if (___m_weapon == null || player.m_unarmedWeapon == null || ___m_weapon != player.m_unarmedWeapon.m_itemData)
                return;
            if (!VampireNetwork.IsVampire(player))
                return;
            // The skill-level multiplier and the sacrifice bonus multiply together; a product of
            // exactly 1 means no change and is skipped.
            var multiplier = VampireDamageRules.UnarmedMultiplier(VampirismSkill.Level(player), Plugin.Instance.Settings.UnarmedDamageMultiplier.Value);
            multiplier *= SacrificeBonusRules.Multiplier(VampireNetwork.Bonus(player, "unarmed_damage_percent"));
            if (multiplier != 1f)
                hitData.m_damage.Modify(multiplier);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void BeforeDamage(Character __instance, ref HitData hit)
        {
            // Any hit on the local player ends its invisibility, whether or not that player is a
            // vampire.
            if (__instance == Player.m_localPlayer && hit != null)
                __instance.GetComponent<VampireController>()?.Invisibility.End(true);
            if (hit == null || Plugin.Instance == null || !(__instance is Player player) || !VampireNetwork.IsVampire(player))
                return;
            var settings = Plugin.Instance.Settings;
            // A silver source and positive spirit damage decide the scale; an identity scale
            // leaves the hit untouched.
            var scale = VampireDamageRules.Scale(HitSource.IsSilver, hit.m_damage.m_spirit > 0f, settings.SpiritDamageRule.Value, settings.WeaknessMultiplier.Value);
            if (scale.IsIdentity)
                return;
            // The scaled clone is assigned to the ref argument, so the rest of Character.Damage
            // uses it. Whole scales every damage type, and spirit damage then gets its own extra
            // factor on top.
            hit = hit.Clone();
            hit.m_damage.Modify(scale.Whole);
            hit.m_damage.m_spirit *= scale.Spirit;
        }
    }
}
