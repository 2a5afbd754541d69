using UnityEngine;

namespace Vampirizm.Abilities {
    // Hand paths and body rotation for the strike animation, plus flat direction helpers.
    internal static class BloodRageMotion {
        /// <summary>
        /// Hand positions are local to the player: x to the right, y up, z forward. Phases 0 and 1
        /// are jabs, 2 the uppercut, 4 the double strike, and any other phase the overhead chop.
        /// </summary>
        internal static void Hands(int phase, float progress, out Vector3 right, out Vector3 left) {
            float sweep = SweepProgress(progress);
            Vector3 restRight;
            Vector3 rightControl;
            Vector3 rightEnd;
            Vector3 restLeft;
            Vector3 leftControl;
            Vector3 leftEnd;
            if (phase <= 1) {
                // The alternating jabs sweep each claw forward and across the body from its guard.
                restRight = new Vector3(0.6f, 1.55f, 0.2f);
                rightEnd = new Vector3(-0.05f, 1.35f, 0.55f);
                restLeft = new Vector3(-0.6f, 1.55f, 0.2f);
                leftEnd = new Vector3(0.05f, 1.35f, 0.55f);
                rightControl = new Vector3(0.5f, 1.5f, 0.8f);
                leftControl = new Vector3(-0.5f, 1.5f, 0.8f);
            } else if (phase == 2) {
                // The uppercut drives the right claw up across the body while the left holds its guard.
                restRight = new Vector3(0.5f, 1.15f, 0.2f);
                rightEnd = new Vector3(-0.15f, 1.95f, 0.45f);
                rightControl = new Vector3(0.45f, 1.45f, 0.85f);
                leftEnd = new Vector3(-0.4f, 1.3f, 0.4f);
                // All three points match, so the left hand holds still through the arc.
                restLeft = leftControl = leftEnd;
            } else if (phase == BloodRageCombatRules.Secondary) {
                // The double strike raises both fists overhead first, then slams them down forward.
                restRight = new Vector3(0.55f, 2.3f, -0.2f);
                rightEnd = new Vector3(0.3f, 0.65f, 1.05f);
                restLeft = new Vector3(-0.55f, 2.3f, -0.2f);
                leftEnd = new Vector3(-0.3f, 0.65f, 1.05f);
                rightControl = new Vector3(0.7f, 1.7f, 1.5f);
                leftControl = new Vector3(-0.7f, 1.7f, 1.5f);
                float setupEnd = BloodRageCombatRules.HitWindowStart(phase);
                // Before the hit window opens, phase 4 only raises the fists. The raise completes
                // at progress 0.12 / 0.65 ≈ 0.185.
                if (progress < setupEnd) {
                    float raise = Mathf.SmoothStep(0f, 1f, progress * BloodRageCombatRules.SecondaryDuration / BloodRageCombatRules.SecondaryHopAt);
                    right = Vector3.Lerp(new Vector3(0.65f, 1.2f, 0.25f), restRight, raise);
                    left = Vector3.Lerp(new Vector3(-0.65f, 1.2f, 0.25f), restLeft, raise);
                    return;
                }
                sweep = SecondarySweepProgress(progress);
            } else {
                // Both claws chop down together from overhead.
                restRight = new Vector3(0.45f, 2.1f, 0.05f);
                rightEnd = new Vector3(0.28f, 1.15f, 0.6f);
                restLeft = new Vector3(-0.45f, 2.1f, 0.05f);
                leftEnd = new Vector3(-0.28f, 1.15f, 0.6f);
                rightControl = new Vector3(0.5f, 1.7f, 0.85f);
                leftControl = new Vector3(-0.5f, 1.7f, 0.85f);
            }

            right = Arc(restRight, rightControl, rightEnd, sweep);
            left = Arc(restLeft, leftControl, leftEnd, sweep);
            // Phase 4 skips the off-hand paths, the settle and the body turn.
            if (phase == BloodRageCombatRules.Secondary) return;

            // The hand that does not strike follows its own path, and both hands return to
            // their targets over the settle.
            var cross = new Vector3(0.38f, 1.4f, 0.4f);
            var portCross = new Vector3(-0.38f, 1.4f, 0.4f);
            var rightTarget = phase == 1 ? new Vector3(0.5f, 1.15f, 0.2f) : cross;
            var leftTarget = phase == 0 ? new Vector3(-0.6f, 1.55f, 0.2f) : portCross;
            if (phase == 0) {
                left = Arc(portCross, new Vector3(-0.55f, 1.45f, 0.12f), leftTarget, sweep);
            } else if (phase == 1) {
                right = Arc(cross, new Vector3(0.58f, 1.2f, 0.12f), rightTarget, sweep);
            } else if (phase == 2) {
                left = Arc(portCross, new Vector3(-0.55f, 1.55f, 0.12f), new Vector3(-0.45f, 1.75f, 0.1f), sweep);
                rightTarget = new Vector3(0.45f, 2.1f, 0.05f);
                leftTarget = new Vector3(-0.45f, 2.1f, 0.05f);
            }
            // The settle stays at 0 until progress 0.55 and reaches 1 at the end of the swing.
            float settle = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(BloodRageStrikeRules.Settle, 1f, progress));
            right = Vector3.Lerp(right, rightTarget, settle);
            left = Vector3.Lerp(left, leftTarget, settle);

            // Tracking sits in the rig's own frame, about its chest, whatever heading
            // the lunge aims it on: the local strike pose is what the passes above modelled.
            StrikePose pose = BloodRageStrikeRules.Pose(phase, progress);
            float weight = BloodRageStrikeRules.PoseWeight(progress);
            Vector3 anchor = Vector3.up * 1.35f;
            Quaternion turn = BodyRotation(pose, weight);
            var shift = new Vector3(pose.HipsSide, pose.HipsDrop, 0f) * weight;
            // Hands rotate about a chest anchor 1.35 m up, then shift with the hips.
            right = anchor + turn * (right - anchor) + shift;
            left = anchor + turn * (left - anchor) + shift;
        }

        // The strike pose's own fixed composition, weighted by how far the body is committed.
        // ThighCounter is a leg pose rather than a torso rotation and stays on its own field.
        internal static Quaternion BodyRotation(StrikePose pose, float weight) =>
            Quaternion.Euler((pose.HipsPitch + pose.SpinePitch + pose.Spine1Pitch + pose.ChestPitch) * weight,
                BloodRageStrikeRules.TotalYaw(pose) * weight, pose.HipsRoll * weight);

        /// <summary>
        /// A quadratic Bézier curve: at t = 0.5 it gives 0.25·start + 0.5·control + 0.25·end.
        /// </summary>
        private static Vector3 Arc(Vector3 start, Vector3 control, Vector3 end, float t) =>
            Vector3.Lerp(Vector3.Lerp(start, control, t), Vector3.Lerp(control, end, t), t);

        internal static float SweepProgress(float progress) =>
            BloodRageStrikeRules.Sweep(progress);

        /// <summary>
        /// The phase 4 sweep runs from its hit window start to progress 0.4923.
        /// </summary>
        internal static float SecondarySweepProgress(float progress) =>
            Snap(Mathf.InverseLerp(BloodRageCombatRules.HitWindowStart(BloodRageCombatRules.Secondary), BloodRageCombatRules.SecondaryRakeEnd, progress));

        // A cubic ease with a quick start that overshoots slightly before settling at 1.
        internal static float Snap(float x) {
            x = Mathf.Clamp01(x);
            float back = x - 1f;
            return 1f + back * back * (2.2f * back + 1.2f);
        }

        internal static Vector3 Forward(Vector3 direction, Vector3 fallback) {
            var flat = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (flat.sqrMagnitude < 0.001f) flat = Vector3.ProjectOnPlane(fallback, Vector3.up);
            // When both directions are vertical, this falls back to world forward, so the result
            // is always a unit vector.
            return flat.sqrMagnitude > 0.001f ? flat.normalized : Vector3.forward;
        }

        internal static Vector3 WorldPoint(Player player, Vector3 local, Vector3 direction) =>
            player.GetCenterPoint() + Quaternion.LookRotation(Forward(direction, player.transform.forward)) * (local - Vector3.up * 1.1f);
    }
}
