/*
 * Keeps one session's attack claims and checks hits against them. Begin opens a session and sets
 * its expiry. Attack admits a claim only with a higher sequence number and a phase, duration and
 * start time that pass its checks, and stores it as a ticket. CanHit then requires a hit's phase
 * and time to fit that ticket's window. Cancel withdraws only the latest admitted sequence, and
 * AcceptVictim refuses a repeated attacker, session and sequence key for ten seconds.
 */
using System;
using System.Collections.Generic;

namespace Vampirizm.Abilities {
    // Server-side record of each player's attacks during one Ability session, used to validate hits.
    internal sealed class BloodRageAttackLedger {
        private sealed class Ticket { internal int Phase; internal double Start; internal float Duration; }
        private readonly Dictionary<int, Ticket> _attacks = new Dictionary<int, Ticket>();
        private readonly Dictionary<string, double> _victimHits = new Dictionary<string, double>();
        private int _session;
        private int _sequence;
        private double _expires;
        private double _nextAttack;
        private double _secondaryReady;
        internal int Session => _session;
        internal bool Cancel(int session, int sequence) {
            if (session != _session || sequence != _sequence) return false;
            // A cancelled attack must not delay the next one, which may start from the cancelled
            // one's start on, in the same client start times that Attack compares.
            if (_attacks.TryGetValue(sequence, out var cancelled)) _nextAttack = cancelled.Start;
            _attacks.Remove(sequence);
            return true;
        }
        internal void Begin(int session, double now) {
            // Session 0 never matches here, so Begin(0, now) resets every time it is called.
            if (session != 0 && session == _session) return;
            // The session outlives the Ability by two seconds, so now=100 gives an expiry of
            // 100+90+2=192.
            _session = session; _sequence = 0; _expires = now + BloodRageRules.Duration + 2d; _nextAttack = _secondaryReady = 0d;
            _attacks.Clear();
        }
        internal bool Attack(int session, int sequence, int phase, float duration, double started, double now) {
            // A new start may come up to 0.06s before the previous animation ends, and a secondary
            // up to 0.02s before its cooldown ends.
            if (session == 0 || session != _session || now > _expires || sequence <= _sequence ||
                phase < 0 || phase > BloodRageCombatRules.Secondary || float.IsNaN(duration) || duration < 0.1f || duration > 3f ||
                double.IsNaN(started) || double.IsInfinity(started) || Math.Abs(now - started) > 4d || started + 0.06d < _nextAttack ||
                phase == BloodRageCombatRules.Secondary && started + 0.02d < _secondaryReady) {
                return false;
            }
            var stale = new List<int>();
            foreach (var attack in _attacks) if (now - attack.Value.Start > 5d) stale.Add(attack.Key);
            foreach (int id in stale) _attacks.Remove(id);
            // Pruning tickets older than five seconds comes first, so only live tickets count
            // toward the cap of 64.
            if (_attacks.Count >= 64) return false;
            _sequence = sequence;
            _nextAttack = started + duration;         // At most one new phase starts per client animation.
            if (phase == BloodRageCombatRules.Secondary) {
                // A slower secondary stretches its cooldown in proportion, and the Math.Max keeps
                // a faster one from shortening it.
                _secondaryReady = started + BloodRageCombatRules.SecondaryCooldown * Math.Max(1f, duration / BloodRageCombatRules.SecondaryDuration);
            }
            _attacks[sequence] = new Ticket { Phase = phase, Start = started, Duration = duration };
            return true;
        }
        internal bool CanHit(int session, int sequence, int phase, double now) {
            Ticket ticket;
            // The window opens slightly before the phase's hit start, by half that offset but
            // never more than 0.1s. It closes three seconds after the animation ends.
            return session != 0 && session == _session && now <= _expires &&
                _attacks.TryGetValue(sequence, out ticket) && ticket.Phase == phase &&
                now >= ticket.Start + ticket.Duration * BloodRageCombatRules.HitWindowStart(phase) -
                    Math.Min(0.1d, ticket.Duration * BloodRageCombatRules.HitWindowStart(phase) * 0.5d) &&
                now <= ticket.Start + ticket.Duration + 3d;
        }
        internal bool AcceptVictim(string attacker, int session, int sequence, double now) {
            var expired = new List<string>();
            foreach (var seen in _victimHits) if (seen.Value < now) expired.Add(seen.Key);
            foreach (string id in expired) _victimHits.Remove(id);
            // The key holds no victim, so any later call with the same attacker, session and
            // sequence is refused until the entry expires.
            string key = attacker + ":" + session + ":" + sequence;
            if (_victimHits.Count >= 128 || _victimHits.ContainsKey(key)) return false;
            _victimHits[key] = now + 10d; return true;
        }
    }
}
