using UnityEngine;

namespace Vampirizm.Feeding
{
    internal static class DrainTargeting
    {
        /// <summary>
        /// Squared, so it can be compared against range squared as IsInScan does.
        /// </summary>
        internal static float DistanceSquared(Player vampire, Character victim)
        {
            return Separation(vampire, victim).sqrMagnitude;
        }

        /// <summary>
        /// Vector from the vampire's collider to the victim's collider (zero
        /// when penetrating).
        /// </summary>
        internal static Vector3 Separation(Player vampire, Character victim)
        {
            // The gap is measured between the two colliders, not between their centers. The
            // vampire's capsule point nearest to the victim's surface becomes the start of the
            // vector.
            var from = vampire.GetCenterPoint();
            var to = ClosestPoint(victim, from);
            var capsule = vampire.GetCollider();
            var anchor = capsule != null ? capsule.ClosestPoint(to) : from;
            return to - anchor;
        }

        /// <summary>
        /// Closest point on the victim's collider to an arbitrary reference
        /// point, or the victim's center when it has no collider.
        /// </summary>
        internal static Vector3 ClosestPoint(Character victim, Vector3 point)
        {
            var collider = victim.GetCollider();
            return collider != null ? collider.ClosestPoint(point) : victim.GetCenterPoint();
        }
    }
}
