using HarmonyLib;
using Vampirizm.Effects;

namespace Vampirizm.Patches
{
    /// <summary>Adds eitr to the total food value while Bloody Wine is active.</summary>
    [HarmonyPatch]
    internal static class BloodyWinePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static void AfterGetTotalFoodValue(Player __instance, ref float eitr)
        {
            // Added after the game sums food, so the wine adds a flat 100 on top of eaten food.
            if (BloodyWineEffect.IsActive(__instance))
                eitr += BloodyWineEffect.EitrCapacity;
        }
    }
}
