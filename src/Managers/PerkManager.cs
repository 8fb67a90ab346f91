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
            return new List<PerkObject>(PerkObject.All);
        }

        public void setPerkValue(Hero hero, PerkObject perk, bool value)
        {
            hero.SetPerkValue(perk, value);
        }
    }
}
