/*
 * Gives an active vampire temporary sun protection when a configured item or Guck is used.
 * TryApply checks the item and the player's state, consumes one item, and adds a shared
 * status-effect template with that item's icon and duration. Tick removes the protection as soon
 * as the player is wet. The SunlightController reads IsActive to decide exposure.
 */
using UnityEngine;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Feeding;

namespace Vampirizm.Effects
{
    /// <summary>Timed sun protection.</summary>
    internal static class SlimeProtection
    {
        internal const string EffectName = "VampirizmSlime";
        internal static readonly int EffectHash = EffectName.GetStableHashCode();
        private static StatusEffect _template;

        /// <summary>Configured item restores the full duration; Guck restores half and is always accepted.</summary>
        internal static float GetDuration(ItemDrop.ItemData item)
        {
            string id = BloodItemRegistry.PrefabId(item);
            if (id == null || Plugin.Instance == null) return 0f;
            VampireConfig settings = Plugin.Instance.Settings;
            // The configured duration is raised to at least 600 seconds. For example, a setting of
            // 400 gives 600 for the configured item and 300 for Guck.
            float full = Mathf.Max(600f, settings.SlimeDuration.Value);
            if (id == "Guck") return full * 0.5f;
            // Only the configured value is trimmed; the prefab id must otherwise match it exactly.
            return id == settings.SlimeItem.Value.Trim() ? full : 0f;
        }

        internal static bool IsActive(Player player) => player.GetSEMan().HaveStatusEffect(EffectHash);
        internal static bool IsWet(Player player) => player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);

        internal static bool TryApply(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            VampireController controller = player.GetComponent<VampireController>();
            float duration = GetDuration(item);
            // Returning false means the item was not handled here: the player has no controller,
            // is not an active vampire, or the item gives no protection.
            if (controller == null || !controller.IsActiveVampire || duration <= 0f) return false;
            // The remaining refusals still return true, so the use counts as handled, but nothing
            // is consumed.
            if (!controller.CanChange) { player.Message(MessageHud.MessageType.Center, "$vampirizm_unavailable"); return true; }
            if (IsActive(player)) { player.Message(MessageHud.MessageType.Center, "$vampirizm_slime_already_active"); return true; }
            if (IsWet(player)) { player.Message(MessageHud.MessageType.Center, "$vampirizm_slime_wet"); return true; }
            // The item is removed before the effect is added; if removal fails, no protection is
            // given.
            if (!inventory.RemoveOneItem(item)) return true;

            StatusEffect effect = Template();
            // The shared template's icon and lifetime are overwritten on each use, so they reflect
            // the item used last.
            effect.m_icon = item.GetIcon();
            effect.m_ttl = duration;
            player.GetSEMan().AddStatusEffect(effect, false);
            string emote = Plugin.Instance.Settings.SlimeEmote.Value.Trim();
            // The eat animation plays when no emote is configured or the emote cannot start.
            if (emote.Length == 0 || !player.StartEmote(emote)) player.GetZAnim().SetTrigger("eat");
            player.Message(MessageHud.MessageType.Center, "$vampirizm_slime_applied");
            return true;
        }

        internal static void Tick(Player player)
        {
            // Being wet ends the protection at once, whatever time remains.
            if (!IsActive(player) || !IsWet(player)) return;
            player.GetSEMan().RemoveStatusEffect(EffectHash, true);
            player.Message(MessageHud.MessageType.Center, "$vampirizm_slime_washed");
        }

        internal static void Remove(Player player) => player.GetSEMan().RemoveStatusEffect(EffectHash, true);

        private static StatusEffect Template()
        {
            // Built once and kept; it has no lifetime of its own until TryApply sets one.
            if (_template == null)
            {
                _template = ScriptableObject.CreateInstance<StatusEffect>();
                _template.name = EffectName;
                _template.m_name = "$vampirizm_se_slime";
                _template.m_tooltip = "$vampirizm_se_slime_tooltip";
                _template.hideFlags = HideFlags.HideAndDontSave;
            }
            return _template;
        }
    }
}
