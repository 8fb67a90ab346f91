using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;

namespace CharacterManager.Managers
{
    /// <summary>
    /// The game's perks, and whether a hero has them.
    /// </summary>
    class PerkManager
    {
        /// <summary>
        /// Every perk of the game.
        /// </summary>
        public List<PerkObject> getAllPerks()
        {
            List<PerkObject> perks = new List<PerkObject>();
            foreach (PerkObject perk in PerkObject.All)
            {
                perks.Add(perk);
            }
            return perks;
        }

        public void setPerkValue(Hero hero, PerkObject perk, bool value)
        {
            hero.SetPerkValue(perk, value);
        }
    }
}
