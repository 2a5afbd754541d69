/*
 * Registers a custom skill through Jotunn and keeps the returned SkillType, which Level and
 * SetLevel then use to read or overwrite a player's skill; Register must run before either.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Vampirizm.Skills
{
    internal static class VampirismSkill
    {
        internal const string Identifier = Plugin.PluginGuid + ".skill";
        internal static global::Skills.SkillType Type { get; private set; }

        internal static void Register()
        {
            Type = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = Identifier,
                Name = "$vampirizm_skill",
                Description = "$vampirizm_skill_description",
                IncreaseStep = 1f
            });
        }

        internal static float Level(Player player) => player.GetSkills().GetSkillLevel(Type);

        /// <summary>
        /// Sets the skill level through BloodRules.Clamp with a bound of 100 and zeroes the
        /// accumulator, which drops any partial progress. If the player's skill list lacks this
        /// skill, nothing changes.
        /// </summary>
        internal static void SetLevel(Player player, float value)
        {
            foreach (global::Skills.Skill skill in player.GetSkills().GetSkillList())
            {
                if (skill.m_info.m_skill != Type) continue;
                skill.m_level = Core.BloodRules.Clamp(value, 100f);
                skill.m_accumulator = 0f;
                return;
            }
        }
    }
}
