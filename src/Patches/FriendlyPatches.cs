/*
 * Stops AI hostility toward characters that FriendlyRegistry marks as friendly. A true IsEnemy
 * result becomes false, and a monster refuses a player attacker as its target when it is friendly
 * to that player. Both patches do nothing while Plugin.Instance is null.
 */
using HarmonyLib;
using Vampirizm.Combat;

namespace Vampirizm.Patches;

[HarmonyPatch]
internal static class FriendlyPatches
{
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    [HarmonyPostfix]
    private static void AfterIsEnemy(Character a, Character b, ref bool __result)
    {
        if (!__result || Plugin.Instance == null)
            return;
        if (FriendlyRegistry.IsFriendlyTo(a, b))
            __result = false;
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SetTarget), typeof(Character))]
    [HarmonyPrefix]
    private static bool BeforeSetMonsterTarget(MonsterAI __instance, Character attacker)
    {
        if (Plugin.Instance == null || attacker is not Player)
            return true;
        return !FriendlyRegistry.IsFriendlyTo(__instance.GetComponent<Character>(), attacker);
    }
}
