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
            return new List<SkillObject>(Skills.All);
        }

        public static void setSkillValue(Hero hero, SkillObject skill, int value)
        {
            hero.SetSkillValue(skill, value);
        }
    }
}
