/*
 * Connects the drain bite to the game. A SetControls prefix turns secondary attack into drain
 * input for an unarmed or bat-form local vampire and freezes other controls while draining. Awake
 * and game-start hooks register the network handlers. UpdateAI prefixes halt the AI of held drain
 * victims, and a fixed-update postfix steps each DrainVictim.
 */
using HarmonyLib;
using Vampirizm.Core;
using Vampirizm.Networking;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class BitePatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void BeforeSetControls(
            Player __instance,
            ref UnityEngine.Vector3 movedir,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            ref bool block,
            ref bool blockHold,
            ref bool jump,
            ref bool crouch,
            ref bool dodge,
            ItemDrop.ItemData ___m_rightItem,
            ItemDrop.ItemData ___m_leftItem)
        {
            if (__instance != Player.m_localPlayer) return;
            var vampire = __instance.GetComponent<VampireController>();
            if (vampire == null || !vampire.IsActiveVampire) return;
            // While blood rage is active, no drain input is taken and secondary attacks stay
            // normal.
            if (vampire.BloodRage.Active) return;
            bool hasNoHands = ___m_rightItem == null && ___m_leftItem == null;
            bool batForm = vampire.BatForm.Active;
            // Drain receives true only with empty hands or in bat form. If a drain is already
            // active with a weapon equipped, Input still runs but gets false. In all three cases
            // the secondary attack is swallowed so no weapon attack starts.
            if (hasNoHands || batForm || vampire.Drain.Active)
            {
                vampire.Drain.Input((hasNoHands || batForm) && secondaryAttack);
                secondaryAttack = false;
                secondaryAttackHold = false;
            }
            // While draining, the vampire is held in place with actions cleared. Run is not a
            // parameter of this prefix and is left as it was.
            if (!vampire.Drain.Active) return;
            movedir = UnityEngine.Vector3.zero;
            attack = attackHold = false;
            block = blockHold = false;
            jump = crouch = false;
            dodge = false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void AfterCharacterAwake(Character __instance)
        {
            // Every character registers drain and blood rage handlers on Awake; players also
            // register with the conversion ritual effect.
            DrainNetwork.RegisterCharacter(__instance);
            BloodRageNetwork.Register(__instance);
            if (__instance is Player player)
                Conversion.RitualEffect.Register(player);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void AfterGameStart()
        {
            // Routed handlers are registered once when the Game starts, separately from the
            // per-character registration.
            DrainNetwork.RegisterRouted();
            BloodRageNetwork.RegisterRouted();
        }

        /// <summary>
        /// The three UpdateAI prefixes for BaseAI, MonsterAI and AnimalAI all defer to Hold.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
        private static bool BeforeBaseAI(BaseAI __instance, ref bool __result)
            => Hold(__instance, ref __result);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        private static bool BeforeMonsterAI(BaseAI __instance, ref bool __result)
            => Hold(__instance, ref __result);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI))]
        private static bool BeforeAnimalAI(BaseAI __instance, ref bool __result)
            => Hold(__instance, ref __result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static void AfterCharacterFixedUpdate(Character __instance, float dt)
        {
            if (__instance.TryGetComponent(out DrainVictim victim))
                victim.FixedStep(dt);
        }

        private static bool Hold(BaseAI ai, ref bool result)
        {
            // For a held victim, movement stops, UpdateAI reports false and the original is
            // skipped, so its AI takes no action that frame.
            if (!DrainVictim.IsHeld(ai)) return true;
            ai.StopMoving();
            result = false;
            return false;
        }
    }
}
