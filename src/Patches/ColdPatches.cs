/*
 * Hides the cold and freezing environment flags from the local active vampire's status effect
 * update, then restores them. The prefix stores the flags in __state and clears the static EnvMan
 * fields through reflection, and the finalizer writes the stored values back.
 */
using System.Reflection;
using HarmonyLib;

namespace Vampirizm.Patches
{
    /// <summary>Temporarily hides Valheim's cold state while the local vampire status effects update.</summary>
    [HarmonyPatch]
    internal static class ColdPatches
    {
        private static readonly FieldInfo Cold = AccessTools.Field(typeof(EnvMan), "s_isCold");
        private static readonly FieldInfo Freezing = AccessTools.Field(typeof(EnvMan), "s_isFreezing");

        /// <summary>
        /// Hidden records whether the prefix cleared the flags; the default value has it false, so
        /// the finalizer leaves the fields alone for other players and non-vampires.
        /// </summary>
        internal struct EnvFlags
        {
            internal bool Hidden;
            internal bool Cold;
            internal bool Freezing;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        private static void BeforeUpdateEnvStatusEffects(Player __instance, out EnvFlags __state)
        {
            __state = default;
            if (__instance != Player.m_localPlayer)
                return;
            var controller = __instance.GetComponent<Core.VampireController>();
            if (controller == null || !controller.IsActiveVampire)
                return;
            __state = new EnvFlags
            {
                Hidden = true,
                Cold = EnvMan.IsCold(),
                Freezing = EnvMan.IsFreezing()
            };
            // Cleared only for the duration of UpdateEnvStatusEffects, so that call sees neither
            // cold nor freezing.
            Cold.SetValue(null, false);
            Freezing.SetValue(null, false);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects")]
        private static System.Exception AfterUpdateEnvStatusEffects(System.Exception __exception, EnvFlags __state)
        {
            // As a finalizer it restores the flags even if the update throws, and returning the
            // exception lets it propagate.
            if (__state.Hidden)
            {
                Cold.SetValue(null, __state.Cold);
                Freezing.SetValue(null, __state.Freezing);
            }
            return __exception;
        }
    }
}
