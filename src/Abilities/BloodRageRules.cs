/*
 * Tracks whether the Ability is active and when it may be used again.
 */
namespace Vampirizm.Abilities
{
    public sealed class BloodRageRules
    {
        public const float Duration = 90f;
        public const float Cooldown = 60f;
        public const float Cost = 25f;
        public const float SkillBonus = 20f;

        public bool Active { get; private set; }
        public float ReadyAt { get; private set; }

        public void Begin() => Active = true;

        public void End(float now)
        {
            // Ending while inactive keeps the existing ReadyAt.
            if (!Active) return;
            Active = false;
            // Ending at 30 gives ReadyAt 90.
            ReadyAt = now + Cooldown;
        }
    }
}
