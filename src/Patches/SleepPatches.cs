/*
 * Lets vampires sleep by day. The local client can go to bed during the day-sleep window. The
 * server skips time to dusk once every connected character is a vampire in bed. Waking from a
 * coffin grants blood, and waking at dusk shows a greeting. An active blood hunt that holds the
 * night stops vanilla sleeping altogether.
 */
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Core;
using Vampirizm.Hunts;

namespace Vampirizm.Patches
{
    [HarmonyPatch]
    internal static class SleepPatches
    {
        /// <summary>
        /// After a recent sleep start, the server waits this many seconds before starting another.
        /// </summary>
        private const double SleepRetrySeconds = 10.0;
        /// <summary>
        /// The time skip to dusk is spread over this many real seconds.
        /// </summary>
        private const double SkipDurationSeconds = 12.0;

        /// <summary>
        /// Private fields of Game and EnvMan, written directly to start a time skip the same way
        /// vanilla sleep does.
        /// </summary>
        private static readonly AccessTools.FieldRef<Game, bool> GameSleeping =
            AccessTools.FieldRefAccess<Game, bool>("m_sleeping");

        private static readonly AccessTools.FieldRef<Game, double> LastSleepTime =
            AccessTools.FieldRefAccess<Game, double>("m_lastSleepTime");

        private static readonly AccessTools.FieldRef<EnvMan, bool> SkipTime =
            AccessTools.FieldRefAccess<EnvMan, bool>("m_skipTime");

        private static readonly AccessTools.FieldRef<EnvMan, double> SkipToTime =
            AccessTools.FieldRefAccess<EnvMan, double>("m_skipToTime");

        private static readonly AccessTools.FieldRef<EnvMan, double> TimeSkipSpeed =
            AccessTools.FieldRefAccess<EnvMan, double>("m_timeSkipSpeed");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.CalculateCanSleep))]
        private static void AfterCalculateCanSleep(EnvMan __instance, ref bool __result)
        {
            // This postfix only turns a refusal into permission and never revokes vanilla
            // permission.
            if (__result)
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
            {
                return;
            }

            var controller = player.GetComponent<VampireController>();
            if (controller == null || !controller.IsActiveVampire)
            {
                return;
            }

            if (!SleepRules.IsDaySleep(__instance.GetDayFraction()))
            {
                return;
            }

            // Same cooldown as vanilla: sleep is allowed only after the wakeup time plus the
            // station's sleep cooldown.
            __result = ZNet.instance.GetTimeSeconds() > player.m_wakeupTime + __instance.m_sleepCooldownSeconds;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), "UpdateSleeping")]
        private static bool BeforeUpdateSleeping(Game __instance)
        {
            // Vanilla sleeping does not run at all while the hunt holds the night, so night-time
            // sleep is blocked too.
            if (BloodHuntServer.HoldsNight)
            {
                return false;
            }

            // Only the server decides. A sleep already in progress is left to vanilla.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || GameSleeping(__instance))
            {
                return true;
            }

            var env = EnvMan.instance;
            if (env == null || env.IsTimeSkipping() || !SleepRules.IsDaySleep(env.GetDayFraction()))
            {
                return true;
            }

            var time = ZNet.instance.GetTimeSeconds();
            // If not everyone qualifies, vanilla handles sleeping as usual.
            if (time - LastSleepTime(__instance) < SleepRetrySeconds || !EveryoneIsVampireInBed())
            {
                return true;
            }

            var target = SleepRules.DuskTime(time, env.m_dayLengthSec);
            SkipToTime(env) = target;
            // The speed is chosen so the skip covers its span in SkipDurationSeconds. A target
            // 1200 seconds ahead gives a speed of 100.
            TimeSkipSpeed(env) = (target - time) / SkipDurationSeconds;
            SkipTime(env) = true;
            GameSleeping(__instance) = true;
            // Tells every peer that sleep has started, as vanilla does when sleep begins.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "SleepStart", System.Array.Empty<object>());
            Plugin.LogInfo($"Vampire day sleep: time {time:0}, skipping to dusk {target:0}");
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        private static void BeforeSetSleeping(Player __instance, out bool __state)
        {
            // Records whether the player was asleep before the call, so the postfix can tell a
            // real wake-up from a repeated call.
            __state = __instance.IsSleeping();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        private static void AfterSetSleeping(Player __instance, bool sleep, bool __state)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            var controller = __instance.GetComponent<VampireController>();
            if (controller == null || !controller.IsActiveVampire)
            {
                return;
            }

            var coffin = CoffinBed.AttachedTo(__instance);
            // WakeBlood decides the amount from the previous and new sleep state, vampire status,
            // being alive and the attached coffin's blood (0 without a coffin).
            var blood = CoffinRules.WakeBlood(__state, sleep, controller.IsActiveVampire, !__instance.IsDead(), coffin != null ? coffin.Blood : 0);
            if (blood > 0)
            {
                var gained = controller.AddBlood(blood);
                // Only blood actually added is reported. A full reserve can make it 0.
                if (gained > 0)
                {
                    __instance.Message(MessageHud.MessageType.TopLeft, global::Localization.instance.Localize("$vampirizm_blood_gained", gained.ToString("0.#", CultureInfo.InvariantCulture)));
                }
            }

            // The greeting shows only on a transition from asleep to awake inside the dusk-wake
            // window.
            if (__state && !sleep && EnvMan.instance != null && SleepRules.IsDuskWake(EnvMan.instance.GetDayFraction()))
            {
                __instance.Message(MessageHud.MessageType.Center, "$vampirizm_good_evening");
            }
        }

        private static bool EveryoneIsVampireInBed()
        {
            // No characters means nobody can sleep, so this returns false.
            var players = ZNet.instance.GetAllCharacterZDOS();
            if (players.Count == 0)
            {
                return false;
            }

            foreach (var zdo in players)
            {
                // One character that is out of bed or not flagged as a vampire blocks the skip.
                if (!zdo.GetBool(ZDOVars.s_inBed, false) || !zdo.GetBool("com.syrizo.vampirizm.vampire", false))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
