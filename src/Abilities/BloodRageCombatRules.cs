/*
 * Holds the timing, damage and geometry rules for Blood Rage as constants and pure functions, plus
 * two small state helpers. Phases 0 to 3 are the primary combo steps, and phase 4 is the
 * secondary. BloodRageHitStop measures how much of each frame fell inside a freeze so that the
 * swing clock can be pushed back. BloodRageRewards records the targets expected per swing, so each
 * network confirmation is checked and yields blood, experience and splash only within the
 * per-swing caps.
 */
using System;
using System.Collections.Generic;
namespace Vampirizm.Abilities
{
    public static class BloodRageCombatRules
    {
        public const int Secondary = 4;
        public const float SecondaryCooldown = 1, SecondaryDuration = .65f, ComboTimeout = .65f;
        public const float PrimaryAnimationSpeed = 1.125f;
        public const float HitStart = .20f, HitEnd = .55f;
        public const float Reward = 5, Reach = 2.8f, LungeDistance = 7, LungeDuration = .30f;
        public const float ClawSweepRadius = .60f, CharacterContactRadius = .75f;
        public const float SecondaryStaminaExtra = 3f;
        public const float TargetRange = 10f;
        public const float LightHitStop = .045f, HeavyHitStop = .085f;
        public const float SecondaryHopAt = .12f, SecondaryDashAt = .18f, SecondaryHopSpeed = 3.5f, SecondaryRakeDuration = .14f;
        public const float SecondarySwingEnd = .7384616f, SecondaryRakeEnd = .4923077f;
        public static string PrimaryClipName(int phase) { switch(phase) { case 1: return "Knife Attack Combo (2)"; case 3: return "Knife Attack Combo (3)"; case Secondary: return string.Empty; default: return "Knife Attack Combo (1)"; } }
        public static float PrimaryClipDuration(int phase) { switch(phase) { case 3: return .50f; default: return .40f; } }
        public static float TrailStart(int phase) { switch(phase) { case 1: return .118f; case 2: return HitStart; case 3: return .272f; case Secondary: return .2769231f; default: return .142f; } }
        public static float TrailEnd(int phase) { switch(phase) { case 1: return .763f; case 2: return HitEnd; case 3: return .58f; case Secondary: return SecondarySwingEnd; default: return .832f; } }
        /// <summary>
        /// Hit windows are fractions of the swing duration; phases 0 and 1 use 0.405-0.60.
        /// </summary>
        public static float HitWindowStart(int phase) { switch(phase) { case 3: return .32f; case 2: return .33f; case Secondary: return .2769231f; default: return .405f; } }
        public static float HitWindowEnd(int phase) { switch(phase) { case 2: return HitEnd; case 3: return .52f; case Secondary: return SecondarySwingEnd; default: return .60f; } }
        /// <summary>
        /// Primary clips play 1.125 times faster, so 0.50s becomes about 0.444s; the secondary
        /// always lasts 0.65s.
        /// </summary>
        public static float Duration(int phase, float sourceDuration) => phase == Secondary ? SecondaryDuration : sourceDuration / PrimaryAnimationSpeed;
        /// <summary>
        /// Example: fist damage 10 gives 10 + 15 = 25 for a primary or 75 for a secondary before
        /// the rage multiplier; negative input counts as 0.
        /// </summary>
        public static float Damage(float equivalentFist, bool secondary, float vampirismLevel = 1f, float bloodMagicLevel = 1f) => (Math.Max(0f, equivalentFist) + 15f) * (secondary ? 3f : 1f) * Vampirizm.Combat.VampireDamageRules.BloodRageMultiplier(vampirismLevel, bloodMagicLevel);
        /// <summary>
        /// Vertical speed follows initial plus gravity times elapsed but never rises above the
        /// current value; negative elapsed counts as 0.
        /// </summary>
        public static float ReleaseVerticalVelocity(float initial, float elapsed, float gravity, float current) => Math.Min(current, initial + gravity * Math.Max(0, elapsed));
        /// <summary>
        /// Phases step 0 to 3 and then wrap to 0. NaN elapsed counts as within the timeout because
        /// the comparison is negated.
        /// </summary>
        public static int NextPhase(int previous, float elapsed) => previous >= 0 && previous < 3 && !(elapsed > ComboTimeout) ? previous + 1 : 0;
        /// <summary>
        /// True when the interval from previous to current overlaps the window. Example: a 0.356s
        /// swing in phase 0 has a window of about 0.144-0.214s.
        /// </summary>
        public static bool InHitWindow(float previous, float current, float duration, int phase = 0) => previous < duration * HitWindowEnd(phase) && current >= duration * HitWindowStart(phase);
        /// <summary>
        /// Anything behind is rejected, and the sideways allowance grows with forward distance from
        /// a 0.1 base.
        /// </summary>
        public static bool InForwardArc(float forward, float sideways) => forward >= 0 && Math.Abs(sideways) <= forward * 5.671282f + .1f;
        public static bool InDashCone(float forward, float sideways, float height, float radius)
        {
            if (forward <= 0) return false;
            // The cone's half-width grows with forward distance plus the target radius, and the 3D
            // distance must also stay within TargetRange.
            float lateral = Math.Abs(sideways), lateralLimit = forward * 0.3249197f + Math.Max(0, radius);
            return lateral <= lateralLimit && forward * forward + sideways * sideways + height * height <= TargetRange * TargetRange;
        }
    }
    public sealed class BloodRageHitStop
    {
        private double _until = double.NegativeInfinity, _last = double.NaN;
        public bool Frozen(double now) => now < _until;
        /// <summary>
        /// Zero, negative or NaN durations are ignored, longer ones are capped at 1s, and a new
        /// freeze replaces the previous end time.
        /// </summary>
        public void Begin(double now, float duration) { if (duration > 0 && !float.IsNaN(duration)) _until = now + Math.Min(duration, 1.0); }
        public void Clear() { _until = double.NegativeInfinity; _last = double.NaN; }
        public float Advance(double now)
        {
            // Returns the frozen time between the previous call and now. Example: with last 10.00,
            // freeze until 10.05 and now 10.03, it returns 0.03; a call at 10.08 then returns
            // 0.02. The first call after Clear returns 0.
            double frozen = double.IsNaN(_last) ? 0 : Math.Max(0, Math.Min(now, _until) - _last);
            _last = now; return (float)frozen;
        }
    }
    public sealed class BloodRageRewards
    {
        private sealed class Swing { internal float Expires; internal bool Blood, Experience; internal int Splashes; internal readonly Dictionary<string, long> Targets = new Dictionary<string, long>(); }
        private readonly Dictionary<int, Swing> _swings = new Dictionary<int, Swing>();
        public int Session { get; private set; }
        public void Reset(int session) { Session = session; _swings.Clear(); }
        public void Open(int sequence, float now)
        {
            List<int> stale = new List<int>();
            // Expired swings are pruned first; if 32 still remain, the new sequence is not
            // registered and its confirmations will fail.
            foreach (var pair in _swings) if (pair.Value.Expires < now) stale.Add(pair.Key);
            foreach (int id in stale) _swings.Remove(id);
            if (_swings.Count >= 32) return;
            _swings[sequence] = new Swing { Expires = now + 5f };
        }
        public void Expect(int sequence, string target, long owner) { if (_swings.TryGetValue(sequence, out Swing swing)) swing.Targets[target] = owner; }
        public bool Confirm(int session, int sequence, string target, long sender, float now, bool donor, out bool experience)
        { return Confirm(session, sequence, target, sender, now, donor, out experience, out _); }
        public bool Confirm(int session, int sequence, string target, long sender, float now, bool donor, out bool experience, out bool splash)
        {
            experience = splash = false;
            // A confirmation counts only for the current session, an unexpired swing, an expected
            // target and the peer recorded as that target's owner.
            if (session != Session || !_swings.TryGetValue(sequence, out Swing swing) || now > swing.Expires || !swing.Targets.TryGetValue(target, out long owner) || owner != sender) return false;
            // Removing the target makes any repeated confirmation for it fail.
            swing.Targets.Remove(target);
            experience = !swing.Experience; swing.Experience = true;
            splash = donor && swing.Splashes < 4;
            if (splash) swing.Splashes++;
            // Blood is returned once per swing, and only for a donor.
            if (!donor || swing.Blood) return false;
            swing.Blood = true; return true;
        }
    }
}
