/*
 * Holds the arithmetic and bookkeeping for draining blood from a creature, with no Unity types
 * involved. DrainRules covers the scan range and angle, approach easing, the
 * damage-to-blood-to-experience conversions and tick counts. DrainLedger records which attacker
 * and session currently own a drain and which tick must come next. DrainTracker issues numbered
 * ticks and waits for each one to be confirmed before the next. A session always starts at tick
 * ClaimTick, which is 1, and each later tick must be exactly one higher.
 */
using System;
using System.Collections.Generic;
using Vampirizm.Core;

namespace Vampirizm.Feeding
{
    public static class DrainRules
    {
        public const float DefaultRange = 1f;
        public const float BatRange = 4f;
        public const float ScanAngle = 45f;
        public const float ApproachDuration = 0.18f;
        public const int ClaimTick = 1;

        public static bool CanLift(string prefabId)
        {
            return prefabId == "Boar" || prefabId == "Neck" || prefabId == "Hare";
        }

        /// <summary>
        /// Passes when the target lies within range and inside the 45 degree cone. That means
        /// forwardDot of at least cos(22.5°) ≈ 0.924 when it is a dot of unit vectors. With range
        /// 4, distanceSquared may be up to 16. Non-finite inputs, zero range or negative distance
        /// all fail.
        /// </summary>
        public static bool IsInScan(float distanceSquared, float forwardDot, float range)
        {
            return BloodRules.IsFinite(distanceSquared) && BloodRules.IsFinite(forwardDot)
                && BloodRules.IsFinite(range) && distanceSquared >= 0f && range > 0f
                && distanceSquared <= range * range
                && forwardDot >= (float)Math.Cos(ScanAngle / 2.0 * Math.PI / 180.0);
        }

        /// <summary>
        /// A smoothstep over the 0.18 s approach, with elapsed time clamped to 0..1 of it. At 0.09
        /// s, normalized is 0.5 and travel is 0.5; at 0.18 s or later, travel is 1; NaN gives 0.
        /// </summary>
        public static float ApproachTravel(float elapsed)
        {
            if (!BloodRules.IsFinite(elapsed)) return 0f;
            float normalized = (float)Math.Max(0.0, Math.Min(1.0, elapsed / ApproachDuration));
            return normalized * normalized * (3f - 2f * normalized);
        }

        public static bool IsDonor(string prefabId, ISet<string> allowed, ISet<string> denied)
        {
            return !string.IsNullOrEmpty(prefabId) && !denied.Contains(prefabId) && allowed.Contains(prefabId);
        }

        /// <summary>
        /// Damage cannot exceed remaining health or drop below zero: a 30 request against 12 health
        /// deals 12.
        /// </summary>
        public static float DealtDamage(float requested, float health)
        {
            if (!BloodRules.IsFinite(requested) || !BloodRules.IsFinite(health)) return 0f;
            return Math.Max(0f, Math.Min(requested, health));
        }

        /// <summary>
        /// Negative inputs count as zero: 12 damage at 0.5 blood per damage gives 6 blood.
        /// </summary>
        public static float Blood(float dealtDamage, float bloodPerDamage)
        {
            if (!BloodRules.IsFinite(dealtDamage) || !BloodRules.IsFinite(bloodPerDamage)) return 0f;
            return Math.Max(0f, dealtDamage) * Math.Max(0f, bloodPerDamage);
        }

        public static float Experience(float acceptedBlood, float xpPerBlood, bool victimAllowsXp)
        {
            if (!victimAllowsXp) return 0f;
            return Blood(acceptedBlood, xpPerBlood);
        }

        public static float ItemExperience(float acceptedBlood, float offeredBlood, float xpPerBlood)
        {
            if (!BloodRules.IsFinite(offeredBlood) || offeredBlood <= 0f) return 0f;
            float accepted = BloodRules.Clamp(acceptedBlood, offeredBlood);
            // The accepted-to-offered ratio adds to a 0.5 base capped at 1, so accepting half or
            // more of the offered blood already earns full experience.
            float efficiency = Math.Min(1f, 0.5f + accepted / offeredBlood);
            return Blood(accepted, xpPerBlood) * efficiency;
        }

        /// <summary>
        /// Rounds up and never returns less than 1: 5 s at a 2 s interval gives 3 ticks, and a zero
        /// or invalid interval gives 1.
        /// </summary>
        public static int MaxTicks(float maxDuration, float interval)
        {
            if (!BloodRules.IsFinite(maxDuration) || !BloodRules.IsFinite(interval) || interval <= 0f)
                return 1;
            return Math.Max(1, (int)Math.Ceiling(maxDuration / interval));
        }

        public static int SessionTicks(float maxDuration, float interval)
        {
            // For example, 5 s at a 2 s interval gives 4.
            return 1 + MaxTicks(maxDuration, interval);
        }

        /// <summary>
        /// Tick 1 has no offset; tick n is (n-1) × interval, capped at maxDuration. With 5 s and 2
        /// s, tick 4 gives min(6, 5) = 5.
        /// </summary>
        public static float TickOffset(int tick, float maxDuration, float interval)
        {
            if (tick <= 1) return 0f;
            if (!BloodRules.IsFinite(maxDuration) || !BloodRules.IsFinite(interval) || interval <= 0f)
                return 0f;
            return Math.Min((tick - 1) * interval, Math.Max(0f, maxDuration));
        }
    }

    public sealed class DrainLedger
    {
        private bool _active;
        private long _attacker;
        private int _session;
        private int _tick;
        private float _last;

        public bool IsActive(float now, float timeout)
        {
            // A claim lapses without Release once no tick has been accepted within timeout
            // seconds.
            return _active && now - _last <= timeout;
        }

        public long Attacker { get { return _attacker; } }
        public int Session { get { return _session; } }

        /// <summary>
        /// Checks run in order: busy, claim, sequence, expiry, then record. Example, starting idle:
        /// tick 2 is Stale, and tick 1 claims the ledger and is accepted. A later tick 2 is then
        /// accepted, but repeating it is Stale, and another attacker gets Busy. A tick beyond
        /// maxTicks gives Expired and leaves the claim in place until timeout or Release.
        /// </summary>
        public DrainVerdict Accept(long attacker, int session, int tick, float now,
            float timeout, int maxTicks)
        {
            bool active = IsActive(now, timeout);
            if (active && (attacker != _attacker || session != _session))
                return DrainVerdict.Busy;
            if (!active)
            {
                if (tick != DrainRules.ClaimTick) return DrainVerdict.Stale;
                _active = true;
                _attacker = attacker;
                _session = session;
                // Setting the last tick just below ClaimTick makes the claiming tick itself pass
                // the sequence check that follows.
                _tick = DrainRules.ClaimTick - 1;
            }
            if (tick != _tick + 1) return DrainVerdict.Stale;
            if (tick > maxTicks) return DrainVerdict.Expired;
            _tick = tick;
            _last = now;
            return DrainVerdict.Accepted;
        }

        public void Release()
        {
            _active = false;
        }
    }

    public sealed class DrainTracker
    {
        public int Session { get; private set; }
        public int Tick { get; private set; }
        public bool Awaiting { get; private set; }

        /// <summary>
        /// Resets so the first Next returns ClaimTick, with nothing awaiting confirmation.
        /// </summary>
        public void Start(int session)
        {
            Session = session;
            Tick = DrainRules.ClaimTick - 1;
            Awaiting = false;
        }

        /// <summary>
        /// Each call advances the tick and waits for confirmation; Next does not check whether the
        /// previous tick was confirmed.
        /// </summary>
        public int Next()
        {
            Tick += 1;
            Awaiting = true;
            return Tick;
        }

        /// <summary>
        /// Only the outstanding tick of the current session is confirmed; late, repeated or foreign
        /// replies return false.
        /// </summary>
        public bool Confirm(int session, int tick)
        {
            if (!Awaiting || session != Session || tick != Tick) return false;
            Awaiting = false;
            return true;
        }
    }
}
