/*
 * Logs food-related calls for the local player only, each line tagged [FoodDebug]: item use, the
 * consume and eat checks with their results, ClearFood with a stack trace, and changes in the
 * number of active foods. Each patch only reads state and logs; none changes a result or skips the
 * original method. Foods formats each active food as name:remaining/burn time, for example
 * name:1150.5/1800.
 */
using HarmonyLib;
using System.Linq;

namespace Vampirizm.Patches;

[HarmonyPatch]
internal static class FoodDebugPatches
{
    /// <summary>
    /// Food count seen at the last UpdateFood. Starting at -1 makes the first update always log,
    /// because GetFoods().Count is never negative.
    /// </summary>
    private static int _lastCount = -1;

    static string Foods(Player player) => string.Join(", ",
        player.GetFoods().Select(f => $"{f.m_name}:{f.m_time:0.0}/{f.m_item.m_shared.m_foodBurnTime:0}"));

    static bool Local(Player player) => player != null && player == Player.m_localPlayer;

    /// <summary>
    /// Priority.First makes this prefix log before other UseItem prefixes run, including ones that
    /// may skip the original.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    private static void LogUseItem(Humanoid __instance, ItemDrop.ItemData item)
    {
        if (__instance is not Player player || !Local(player) || item == null)
            return;
        Plugin.LogInfo($"[FoodDebug] UseItem {item.m_dropPrefab?.name} type={item.m_shared.m_itemType} food={item.m_shared.m_food} " +
                       $"foods=[{Foods(player)}]");
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CanConsumeItem))]
    [HarmonyPostfix]
    private static void LogCanConsume(Player __instance, ItemDrop.ItemData item, bool __result)
    {
        if (Local(__instance))
            Plugin.LogInfo($"[FoodDebug] CanConsumeItem {item?.m_dropPrefab?.name} => {__result}");
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CanEat))]
    [HarmonyPostfix]
    private static void LogCanEat(Player __instance, ItemDrop.ItemData item, bool __result)
    {
        if (Local(__instance))
            Plugin.LogInfo($"[FoodDebug] CanEat {item?.m_dropPrefab?.name} => {__result} foods=[{Foods(__instance)}]");
    }

    [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
    [HarmonyPostfix]
    private static void LogEatFood(Player __instance, ItemDrop.ItemData item, bool __result)
    {
        if (Local(__instance))
            Plugin.LogInfo($"[FoodDebug] EatFood {item?.m_dropPrefab?.name} => {__result} foods=[{Foods(__instance)}]");
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ClearFood))]
    [HarmonyPostfix]
    private static void LogClearFood(Player __instance)
    {
        if (Local(__instance))
            Plugin.LogInfo($"[FoodDebug] ClearFood\n{System.Environment.StackTrace}");
    }

    /// <summary>
    /// Priority.Last runs this after the other UpdateFood postfixes, so the count includes any food
    /// changes they make.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPostfix]
    private static void LogUpdateFood(Player __instance, bool forceUpdate)
    {
        if (!Local(__instance))
            return;
        int count = __instance.GetFoods().Count;
        if (count != _lastCount)
            Plugin.LogInfo($"[FoodDebug] food count {_lastCount} -> {count} (force={forceUpdate}) foods=[{Foods(__instance)}]");
        // Stored on every call, so only transitions are logged. For example, 2 -> 3 logs once and
        // then stays quiet while the count stays 3.
        _lastCount = count;
    }
}
