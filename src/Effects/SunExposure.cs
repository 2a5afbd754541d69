using System;

namespace Vampirizm.Effects
{
    /// <summary>Accumulates discrete damage ticks; timing is independent of HUD/UI framerate.</summary>
    public sealed class SunExposure
    {
        private float _timer;
        /// <summary>
        /// The ordinary day runs from fraction 0.25 to 0.75, and DaylightShare scales grace seconds
        /// into that span.
        /// </summary>
        public const float DayStart = 0.25f, DayEnd = 0.75f, DaylightShare = 0.7f;

        public SunEvent Update(bool exposed, float dt, float warningDelay, float interval)
        {
            // Leaving exposure clears only the flag. The timer is set again on the next entry.
            if (!exposed || float.IsNaN(dt) || dt < 0f) { Exposed = false; return SunEvent.None; }
            if (!Exposed)
            {
                Exposed = true;
                // Each new exposure warns first, and damage follows after warningDelay. A delay of
                // 0 damages on the next exposed frame.
                _timer = Math.Max(0f, warningDelay);
                return SunEvent.Warning;
            }
            _timer -= dt;
            if (_timer > 0f) return SunEvent.None;
            _timer += Math.Max(0.1f, interval);
            // After a long stall, the timer resets to one interval, so a single damage tick fires.
            if (_timer <= 0f) _timer = Math.Max(0.1f, interval);
            return SunEvent.Damage;
        }

        public void Reset() => Exposed = false;
        public static bool IsExposed(bool day, bool sheltered, bool protectedBySlime) =>
            day && !sheltered && !protectedBySlime;
        /// <summary>Vanilla ordinary day: dawn to 75%; the middle 70% of the sun cycle.</summary>
        public static bool IsTwilight(float dayFraction, float graceSeconds, float dayLengthSeconds)
        {
            if (graceSeconds <= 0f || dayLengthSeconds <= 0f || float.IsNaN(dayFraction)) return false;
            // For example, grace 30 s and day length 1200 s give margin 15 / 840 ≈ 0.0179.
            // Twilight is then below about 0.268 and above about 0.732.
            float margin = graceSeconds * 0.5f / (DaylightShare * dayLengthSeconds);
            return dayFraction < DayStart + margin || dayFraction > DayEnd - margin;
        }
        public bool Exposed { get; private set; }

        /// <summary>One discrete tick: flat damage plus a fraction of maximum health.</summary>
        public static float TickDamage(float flat, float fractionOfMax, float maxHealth)
        {
            // For example, flat 5, fraction 0.02 and max health 200 give 5 + 4 = 9. Negative
            // inputs count as zero.
            float damage = Math.Max(0f, flat) + Math.Max(0f, fractionOfMax) * Math.Max(0f, maxHealth);
            return float.IsNaN(damage) || float.IsInfinity(damage) ? 0f : damage;
        }
        /// <summary>Configured weather ramp, then terrain; never an unconfigured healing side effect.</summary>
        public static float Intensity(bool thunderstorm, bool rain, float stormMultiplier,
                                      float rainMultiplier, float biomeMultiplier)
        {
            // A thunderstorm takes precedence over rain, and clear weather is 1.
            float weather = thunderstorm ? stormMultiplier : rain ? rainMultiplier : 1f;
            float total = Math.Max(0f, weather) * Math.Max(0f, biomeMultiplier);
            return float.IsNaN(total) || float.IsInfinity(total) ? 0f : total;
        }
        /// <summary>Any environment whose name contains "Thunder" counts as a thunderstorm.</summary>
        public static bool IsThunderstorm(string environment) =>
            !string.IsNullOrEmpty(environment) &&
            environment.IndexOf("Thunder", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
