using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;

namespace CharacterManager.Managers
{
    /// <summary>
    /// The game's skills, and a hero's skill values.
    /// </summary>
    class SkillManager
    {
        /// <summary>
        /// Every skill of the game, in the game's order.
        /// </summary>
        public static List<SkillObject> getAllSkills()
        {
            List<SkillObject> skills = new List<SkillObject>();
            foreach (SkillObject skill in Skills.All)
            {
                skills.Add(skill);
            }
            return skills;
        }

        public static void setSkillValue(Hero hero, SkillObject skill, int value)
        {
            hero.SetSkillValue(skill, value);
        }
    }
}
