// Stand-in for Jotunn's SkillManager (custom skills with a type from their identifier, known to every player's Skills).
using Jotunn.Configs;

namespace Jotunn.Managers
{
    public partial class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        /// <summary>
        /// The skill type is the identifier's stable hash, so it is the same in every run and save.
        /// Adding the same identifier again updates its definition.
        /// </summary>
        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            var type = (Skills.SkillType)System.Math.Abs(skillConfig.Identifier.GetStableHashCode());
            Skills.SkillDef def = Skills.s_customSkills.Find(x => x.m_skill == type);
            if (def == null) Skills.s_customSkills.Add(def = new Skills.SkillDef { m_skill = type });
            def.m_description = skillConfig.Description ?? "";
            def.m_increseStep = skillConfig.IncreaseStep;
            def.m_icon = skillConfig.Icon;
            return type;
        }
    }
}
