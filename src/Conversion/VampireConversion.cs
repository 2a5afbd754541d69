using Vampirizm.Core;
using UnityEngine;

namespace Vampirizm.Conversion
{
    internal static class VampireConversion
    {
        /// <summary>
        /// Consumes a vampire rune if one is present. Returns true when the item was a rune,
        /// regardless of whether the rite succeeded - the rune is no longer just an item.
        /// </summary>
        internal static bool TryRitual(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            // False lets the caller treat any other item normally.
            if (!Vampirizm.Items.VampireRune.IsRune(item)) return false;

            var controller = VampireController.Ensure(player);
            var settings = Plugin.Instance.Settings;

            // For the open-sky rule, shelter means having none.
            var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            var result = RitualRules.Check(
                controller.CanChange,
                controller.State.IsVampire,
                EnvMan.IsNight(),
                EnvMan.IsWet(),
                env != null ? env.m_name : null,
                RitualRules.SplitKeywords(settings.RuneBlockedWeather.Value),
                settings.RuneRequiresOpenSky.Value,
                !Vampirizm.Effects.SunlightController.IsSheltered(player));

            // A refused rite keeps the rune but still returns true, so the item is not used any
            // other way.
            if (result != RitualResult.Ok)
            {
                player.Message(MessageHud.MessageType.Center, Message(result));
                return true;
            }

            // A failed conversion also keeps the rune.
            if (!controller.Convert()) return true;

            // The rune is consumed only after the conversion has succeeded.
            inventory.RemoveOneItem(item);
            // The body gestures over the signs while the rite is written
            player.GetZAnim().SetTrigger("interact");
            // The spectacle is announced to everybody.
            RitualEffect.Broadcast(player);
            ShowConversion(player, "$vampirizm_converted_ritual");
            return true;
        }

        /// <summary>
        /// A vampire's bite turns the victim when the configuration allows it.
        /// Returns the outcome of the attempt.
        /// </summary>
        internal static BiteConversionResult AcceptBite(Player victim, string attackerName)
        {
            var settings = Plugin.Instance.Settings;
            // The check order fixes which result is reported. Refused is reached only for a
            // capable non-vampire.
            if (!settings.BiteConversion.Value) return BiteConversionResult.Disabled;

            var controller = VampireController.Ensure(victim);
            if (!controller.CanChange) return BiteConversionResult.Unavailable;
            if (controller.State.IsVampire) return BiteConversionResult.AlreadyVampire;
            if (!settings.AcceptBiteConversion.Value) return BiteConversionResult.Refused;
            if (!controller.Convert()) return BiteConversionResult.Unavailable;

            ShowConversion(victim,
                global::Localization.instance.Localize("$vampirizm_converted_bite", attackerName));
            return BiteConversionResult.Converted;
        }

        private static void ShowConversion(Player player, string message)
        {
            player.Message(MessageHud.MessageType.Center, message);
            player.Message(MessageHud.MessageType.TopLeft, "$vampirizm_first_evening", 0, null, true);
        }

        private static string Message(RitualResult result)
        {
            switch (result)
            {
                case RitualResult.AlreadyVampire: return "$vampirizm_rune_already";
                case RitualResult.NotNight:       return "$vampirizm_rune_not_night";
                case RitualResult.BadWeather:     return "$vampirizm_rune_weather";
                case RitualResult.NoOpenSky:      return "$vampirizm_rune_sky";
                // Covers Unavailable. Ok never reaches here.
                default:                          return "$vampirizm_unavailable";
            }
        }
    }
}
