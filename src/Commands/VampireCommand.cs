/*
 * Implements the vampirizm console command for the local player. Register wraps an instance in a
 * Terminal.ConsoleCommand that drops the command word and passes the rest to Run. Run requires
 * cheats and an existing plugin, local player and ZNet. It answers a bare status without further
 * checks, gates every other action on CanChange, and prints status after any successful change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Networking;

namespace Vampirizm.Commands;

internal sealed class VampireCommand
{
    public string Name => "vampirizm";
    public string Help => "status | convert | cure | blood <amount> | level <0..100> (self only; requires devcommands)";

    public List<string> CommandOptionList()
    {
        return new List<string> { "status", "convert", "cure", "blood", "level" };
    }

    internal static void Register()
    {
        var command = new VampireCommand();
        new Terminal.ConsoleCommand(
            command.Name,
            command.Help,
            args => command.Run(args.Args.Skip(1).ToArray(), args.Context),
            false,
            false,
            false,
            false,
            false,
            true,
            command.CommandOptionList,
            false,
            false,
            false
        );
    }

    public void Run(string[] args, Terminal context)
    {
        if (!Terminal.m_cheat)
        {
            Reply(context, "vampirizm_devcommands_required");
            return;
        }

        if (Plugin.Instance == null || Player.m_localPlayer == null || ZNet.instance == null)
        {
            Reply(context, "vampirizm_no_player");
            return;
        }

        VampireController player = VampireController.Ensure(Player.m_localPlayer);
        // No arguments means status. Extra words after status, such as "status x", go past the
        // CanChange check and end in the help text.
        string action = args.Length == 0 ? "status" : args[0].ToLowerInvariant();
        if (action == "status" && args.Length <= 1)
        {
            Status(context, player);
            return;
        }

        // State-dependent actions respect the feature flag like every other
        // entry point: a disabled module must not be mutable from console.
        if (!player.CanChange)
        {
            Reply(context, "vampirizm_unavailable");
            return;
        }

        if (action == "convert" && args.Length == 1)
            player.Convert();
        else if (action == "cure" && args.Length == 1)
            player.Cure();
        else if ((action == "blood" || action == "level")
            && args.Length == 2
            && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount)
            && BloodRules.IsFinite(amount) && amount >= 0f)
        {
            // Amounts parse with invariant culture, so "2.5" is accepted and "2,5" is not.
            // Negatives fail the range check and NaN fails IsFinite, all ending in help. Level is
            // also capped here, so "level 150" prints help.
            if (action == "level" && amount > 100f)
            {
                context?.AddString(Name + " " + Help);
                return;
            }
            // Only blood and level require an existing vampire; convert and cure run for any
            // player.
            if (!player.State.IsVampire)
            {
                Reply(context, "vampirizm_not_vampire");
                return;
            }
            if (action == "blood")
                player.AddBlood(amount);
            else
                player.SetLevel(amount);
        }
        else
        {
            context?.AddString(Name + " " + Help);
            return;
        }

        Status(context, player);
    }

    private static void Reply(Terminal context, string key)
    {
        // Keys are passed without the leading $, which is added here for the localization lookup.
        context?.AddString(global::Localization.instance.Localize("$" + key));
    }

    private static void Status(Terminal context, VampireController controller)
    {
        if (!controller.State.IsVampire)
        {
            Reply(context, "vampirizm_not_vampire");
            return;
        }

        // The localized status text is used as a format string with blood, capacity and level in
        // that order.
        context?.AddString(string.Format(
            CultureInfo.InvariantCulture,
            global::Localization.instance.Localize("$vampirizm_status"),
            controller.State.Blood,
            controller.Capacity,
            controller.Level));
    }
}
