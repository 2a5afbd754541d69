using System;

namespace Vampirizm.Abilities
{
    // The strike's own travel curve and action poses, kept free of game types so the
    // whole timing profile can be tested on its own.
    //
    // Normalized animation time: wind-up to 0.18, impact at 0.30, follow-through to 0.48,
    // settle by 0.55.
    public static class BloodRageStrikeRules
    {
        public const float WindUpEnd = 0.18f;
        public const float Impact = 0.3f;
        public const float FollowThroughEnd = 0.48f;
        public const float Settle = 0.55f;
        // The primary jab's travel starts late in the wind-up.
        public const float StepStart = 0.08f;
        // Half-width of the wind-up's counter-dip bell.
        private const float DipWidth = 0.28f;

        // Metres the in-swing jab steps forward. The travel curve covers exactly this
        // distance over its 0.08-0.55 span.
        public static float StepDistance(int phase) =>
            phase == 3 ? 0.75f : 0.6f;
        // -1 for a left-hand strike, +1 for a right-hand strike, 0 for a two-handed strike.
        public static int StrikeSide(int phase) =>
            phase == 1 ? -1 : phase == 3 ? 0 : 1;

        // +1 for odd phases, -1 for even ones — the side the hips lead to.
        public static int LeadSide(int phase) =>
            phase % 2 == 0 ? -1 : 1;

        // Owner-side travel curve, normalized 0..1 over the whole slip: it accelerates from
        // StepStart to the impact and brakes to rest at the settle, with matching speed at the impact.
        public static float Travel(float t)
        {
            if (float.IsNaN(t) || t <= StepStart) return 0f;
            if (t >= Settle) return 1f;
            // This is 0.22 / 0.47, which makes both branches move at the same speed at the impact.
            // A 0.6 m jab has covered about 0.28 m by then.
            const float atImpact = 0.4680851f;
            if (t < Impact)
            {
                float ramp = (t - StepStart) / (Impact - StepStart);
                return atImpact * ramp * ramp;
            }
            float release = (t - Impact) / (Settle - Impact);
            return atImpact + (1f - atImpact) * (1f - (1f - release) * (1f - release));
        }

        // d(Travel)/dt, per normalized animation time.
        public static float Speed(float t)
        {
            if (float.IsNaN(t) || t <= StepStart || t >= Settle) return 0f;
            const float atImpact = 0.4680851f;
            // To get metres per second, multiply by distance over duration. The peak at the impact
            // is about 4.26.
            if (t < Impact) return 2f * atImpact * (t - StepStart) / ((Impact - StepStart) * (Impact - StepStart));
            return 2f * (1f - atImpact) * (1f - (t - Impact) / (Settle - Impact)) / (Settle - Impact);
        }

        // Eased 0..1..0 presence of the weighted body turn over its anticipation hold,
        // swing, and return.
        public static float PoseWeight(float t) =>
            SmoothStep(t / 0.06f) * (1f - SmoothStep((t - Settle) / 0.45f));

        public static float Sweep(float t)
        {
            var progress = Math.Max(0f, Math.Min(1f, (t - 0.2f) / (FollowThroughEnd - 0.2f)));
            // A smootherstep (6x⁵ − 15x⁴ + 10x³) from t = 0.2 to 0.48.
            return progress * progress * progress * (10f + progress * (-15f + 6f * progress));
        }

        // The forward swing the action poses track: the counter-turn up to the end of the
        // wind-up, the sweep through, then the return to 0.
        public static float Drive(float t)
        {
            if (float.IsNaN(t) || t <= 0f || t >= 1f) return 0f;
            // Drive falls to −1 by 0.18 and holds there until the sweep starts at 0.2. It reaches
            // +1 at 0.48, eases to 0.7 by 0.55 (the Impact constant serves as the 0.3 drop), and
            // returns to 0 at 1.
            if (t < WindUpEnd) return -SmoothStep(t / WindUpEnd);
            if (t < FollowThroughEnd) return -1f + 2f * Sweep(t);
            if (t < Settle) return 1f - Impact * SmoothStep((t - FollowThroughEnd) / (Settle - FollowThroughEnd));
            return 0.7f * (1f - SmoothStep((t - Settle) / 0.45f));
        }

        // The anticipation counter-drop: a smoothed bell peaking at the pose's own
        // dip centre and exactly zero ±DipWidth away from it.
        public static float Dip(int phase, float t)
        {
            if (float.IsNaN(t) || t <= 0f) return 0f;
            float distance = (t - DipCentre(phase)) / DipWidth;
            if (distance <= -1f || distance >= 1f) return 0f;
            float back = 1f - distance * distance;
            // The ramp over the first 0.08 forces zero at the start, because phase 2's bell
            // (centred at 0.18, width 0.28) would otherwise begin nonzero.
            return back * back * Math.Min(1f, t / StepStart);
        }

        // Where each strike's own pose crouches: phase 2 at the end of the wind-up, the others at the impact.
        public static float DipCentre(int phase) =>
            phase == 2 ? WindUpEnd : Impact;

        // Peak lean tilt per strike, in degrees.
        public static float LeanAmplitude(int phase) =>
            phase == 3 ? 28f :
            phase == 2 ? -9f :
            12f;

        // The whole strike body pose in one place, shared by every body that plays it.
        // Angles are degrees; the weighting owns the 0..1 ease-in/out.
        public static StrikePose Pose(int phase, float t)
        {
            float drive = Drive(t);
            float dip = Dip(phase, t);
            int side = StrikeSide(phase);       // -1 for a left-hand strike
            int lead = LeadSide(phase);
            float lean = LeanAmplitude(phase);

            var pose = new StrikePose { Side = side, Lead = lead };

            // The lower body runs slightly ahead of the chest so the turn travels up the spine.
            float power = 0.03f * SmoothStep(t / WindUpEnd) * (1f - SmoothStep((t - Impact) / (FollowThroughEnd - Impact)));
            pose.HipsYaw = -Drive(t + power) * side * 18f;
            pose.SpineYaw = -Drive(t + power * 0.67f) * side * 14f;
            pose.Spine1Yaw = -Drive(t + power * 0.33f) * side * 14f;
            pose.ChestYaw = -drive * side * 12f;
            pose.HipsPitch = drive * lean * 0.35f + dip * 4f;
            pose.SpinePitch = drive * lean * 0.2f + dip * 1f;
            pose.Spine1Pitch = drive * lean * 0.2f + dip * 1f;
            pose.ChestPitch = drive * lean * 0.25f + dip * 3f;
            pose.HipsRoll = -drive * lead * 4f;
            // The hips slide toward the leading side so the hands do not trail the body.
            pose.HipsSide = drive * lead * 0.045f;
            pose.HipsDrop = -dip * (phase == 3 ? 0.095f : 0.08f);

            if (side == 0)
            {
                // Two-handed strikes roll both shoulders into the dip.
                pose.RightShoulderRoll = -dip * 12f;
                pose.LeftShoulderRoll = dip * 12f;
            }
            else
            {
                // The striking claw's clavicle turns through the swing; the other one follows a little.
                float clavYaw = -drive * side * 18f;
                float otherClavYaw = -drive * side * 6f;
                pose.RightShoulderYaw = side > 0 ? clavYaw : otherClavYaw;
                pose.LeftShoulderYaw = side < 0 ? clavYaw : otherClavYaw;
                // The striking shoulder drops further into the dip than the other one.
                pose.RightShoulderRoll = side > 0 ? -dip * 8f : -dip * 2f;
                pose.LeftShoulderRoll = side < 0 ? dip * 8f : dip * 2f;
            }

            // The neck and head counter-turn by 30% and 45% of the total torso yaw.
            pose.NeckYaw = -0.3f * (pose.HipsYaw + pose.SpineYaw + pose.Spine1Yaw + pose.ChestYaw);
            // Gaze holds toward the target against the body's own travel, beyond the neck.
            pose.HeadYaw = -0.45f * (pose.HipsYaw + pose.SpineYaw + pose.Spine1Yaw + pose.ChestYaw);
            pose.HeadPitch = -0.3f * (pose.HipsPitch + pose.SpinePitch + pose.Spine1Pitch + pose.ChestPitch);
            pose.ThighCounterYaw = -pose.HipsYaw;
            pose.ThighCounterPitch = -pose.HipsPitch;
            // Legs bend into the dip.
            pose.LeadThighPitch = -dip * 8f - dip * 2f;
            pose.LeadKneeBend = dip * 12f + dip * 4f;
            pose.RearThighPitch = dip * 6f - dip * 2f;
            pose.RearKneeBend = dip * 4f + dip * 4f;

            return pose;
        }

        // The claw motion direction for each strike.
        public static void ClawDirection(int phase, out float up, out float forward)
        {
            up = phase == 3 ? -0.6f :
                phase == 2 ? 0.2f : -0.25f;
            forward = 1f;
        }

        public static float TotalYaw(StrikePose pose) =>
            pose.HipsYaw + pose.SpineYaw + pose.Spine1Yaw + pose.ChestYaw;

        private static float SmoothStep(float x)
        {
            x = Math.Max(0f, Math.Min(1f, x));
            return x * x * (3f - 2f * x);
        }
    }
}
