using UnityEngine;

namespace Vampirizm.Abilities.Orb
{
    /// <summary>
    /// Picks the swarm's prey. Targets follow the claw rules of blood rage, and bosses only while
    /// the "Target bosses" setting allows them.
    /// </summary>
    internal static class OrbTargeting
    {
        /// <summary>
        /// The valid creature closest to the aim line within the full cone angle and the range,
        /// measured from the eye and seen from it; equal angles go to the nearer one. A body's
        /// radius widens the cone, so large creatures can be aimed at by their edge.
        /// </summary>
        internal static Character FindInCone(Player caster, Vector3 eye, Vector3 aim, float range, float coneDegrees)
        {
            if (caster == null || aim.sqrMagnitude < 0.0001f)
            {
                return null;
            }

            Vector3 forward = aim.normalized;
            float halfCone = coneDegrees * 0.5f;
            Character best = null;
            float bestAngle = float.MaxValue;
            float bestDistance = float.MaxValue;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!IsValid(caster, candidate))
                {
                    continue;
                }

                Vector3 delta = candidate.GetCenterPoint() - eye;
                float distance = delta.magnitude;
                if (distance > range)
                {
                    continue;
                }

                // Inside its own body the creature is straight ahead.
                float radius = Mathf.Max(0f, candidate.GetRadius());
                float angle = distance > radius
                    ? Mathf.Max(0f, Vector3.Angle(forward, delta) - Mathf.Atan2(radius, distance) * Mathf.Rad2Deg)
                    : 0f;
                if (angle > halfCone)
                {
                    continue;
                }

                if (angle > bestAngle || (Mathf.Approximately(angle, bestAngle) && distance >= bestDistance))
                {
                    continue;
                }

                // The ray is cast only for a candidate that would become the best.
                if (BloodRageCombat.Obstructed(eye, candidate.GetCenterPoint(), candidate.gameObject))
                {
                    continue;
                }

                best = candidate;
                bestAngle = angle;
                bestDistance = distance;
            }

            return best;
        }

        internal static bool IsValid(Player caster, Character character)
        {
            if (!BloodRageCombat.ValidTarget(caster, character))
            {
                return false;
            }

            return !character.IsBoss() || Plugin.Instance.Settings.OrbTargetBosses.Value;
        }

        /// <summary>
        /// The valid creature nearest the point within the range. Threats leave out animals, which
        /// flee rather than attack.
        /// </summary>
        internal static Character Nearest(Player caster, Vector3 point, float range, bool threatsOnly)
        {
            Character best = null;
            float bestDistance = range * range;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!IsValid(caster, candidate) || (threatsOnly && candidate.GetComponent<AnimalAI>() != null))
                {
                    continue;
                }

                float distance = (candidate.GetCenterPoint() - point).sqrMagnitude;
                if (distance <= bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }

            return best;
        }
    }
}
