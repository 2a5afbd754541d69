/*
 * Limits item stands that carry a TrophyStandVisual to trophy items. It checks ward access and
 * occupancy itself, and lets the vanilla UseItem attach only when the item is a trophy with a drop
 * prefab.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Building;

namespace Vampirizm.Patches
{
    // Stands with a trophy visual only accept trophies; ordinary item stands keep the vanilla path.
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.UseItem))]
    internal static class TrophyStandUsePatch
    {
        private static bool Prefix(ItemStand __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!__instance.TryGetComponent(out TrophyStandVisual trophy))
            {
                return true;
            }

            // By default the use is unhandled, with the original skipped. The branches set true
            // where a message was shown.
            __result = false;
            var view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            // A failed ward check shows the no-access message and counts the use as handled.
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
            {
                user.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                __result = true;
                return false;
            }

            // An occupied stand refuses silently.
            if (__instance.HaveAttachment())
            {
                return false;
            }

            // Returning true hands the attach to vanilla, which sets __result itself.
            if (item?.m_dropPrefab != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
            {
                return true;
            }

            user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            __result = true;
            return false;
        }
    }
}
