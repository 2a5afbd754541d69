/*
 * Forwards an item stand's visual changes to its TrophyStandVisual. It compares the visual object
 * before and after SetVisualItem to skip calls that did not replace it.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Building;

namespace Vampirizm.Patches
{
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.SetVisualItem))]
    internal static class TrophyStandVisualPatch
    {
        /// <summary>
        /// Keeps the visual object as it was before SetVisualItem runs.
        /// </summary>
        private static void Prefix(GameObject ___m_visualItem, out GameObject __state)
        {
            __state = ___m_visualItem;
        }

        private static void Postfix(ItemStand __instance, int itemHash, GameObject ___m_visualItem, ItemDrop ___m_visualItemDrop, GameObject __state)
        {
            if (!__instance.TryGetComponent(out TrophyStandVisual trophy))
            {
                return;
            }

            // Hash 0 means the stand was emptied, so the trophy visual is cleared.
            if (itemHash == 0)
            {
                trophy.SetTrophy(null, __instance.m_attachOther, null);
            }
            else if (ReferenceEquals(___m_visualItem, __state))
            {
                return;
            }
            else
            {
                trophy.SetTrophy(___m_visualItem, __instance.m_attachOther, ___m_visualItemDrop.m_itemData);
            }
        }
    }
}
