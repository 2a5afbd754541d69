using System;

namespace Vampirizm.Abilities
{
    // Pure timing for the Ability's visual presentation.
    public static class BloodRagePresentationRules
    {
        public const float ActivationDuration = 1.25f;
        public const float ReleaseAt = 0.32f;

        /// <summary>
        /// Release ramps from 0 to 1 between 0.32 s and 0.48 s.
        /// </summary>
        public static float Release(float seconds) => Smooth((seconds - ReleaseAt) / 0.16f);

        /// <summary>
        /// Fades in over 0.2 s and fades out from 0.75 s to 1.25 s, the ActivationDuration.
        /// </summary>
        public static float ActivationWeight(float seconds) =>
            Smooth(seconds / 0.2f) * (1f - Smooth((seconds - 0.75f) / 0.5f));

        // Wing thrust follows the strike: a short dip on the wind-up, a power stroke
        // through the hit window, then a fade to the end of the swing.
        // Returns the pitch multiplier applied to the wings, not an absolute pitch.
        public static float WingStroke(int phase, float progress)
        {
            if (float.IsNaN(progress) || progress <= 0f || progress >= 1f) return 0f;
            float impact = BloodRageCombatRules.HitWindowStart(phase);
            float recoveryStart = phase == BloodRageCombatRules.Secondary
                ? BloodRageCombatRules.SecondaryRakeEnd
                : BloodRageCombatRules.HitWindowEnd(phase);
            float dip = Smooth(progress / impact);
            float power = Smooth((progress - impact) / (recoveryStart - impact));
            float settle = 1f - Smooth((progress - recoveryStart) / (1f - recoveryStart));
            // At the impact this gives −0.35, the full dip. At the recovery start it gives 1.0,
            // the full stroke, which then fades to 0 by the swing's end.
            return (-0.35f * dip + 1.35f * power) * settle;
        }

        // A short accent that rises at the hit window and fades after it ends.
        public static float Accent(int phase, float progress)
        {
            if (float.IsNaN(progress) || progress <= 0f || progress >= 1f) return 0f;
            float impact = BloodRageCombatRules.HitWindowStart(phase);
            float recoveryStart = BloodRageCombatRules.HitWindowEnd(phase);
            // Rises over 0.06 after the impact and fades over at most 0.18, never past the swing's
            // end.
            return Smooth((progress - impact) / 0.06f) *
                (1f - Smooth((progress - recoveryStart) / Math.Min(0.18f, 1f - recoveryStart)));
        }

        private static float Smooth(float x)
        {
            x = Math.Max(0f, Math.Min(1f, x));
            return x * x * (3f - 2f * x);
        }
    }
}
