/*
 * Exposes one instance method that passes a crafting piece name to
 * CraftManager.unlockCraftingPieces and returns its status message unchanged; the class holds no
 * state.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using Helpers;
using TaleWorlds.Engine;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;
using TaleWorlds.Core;
using CharacterManager.Managers;

namespace CharacterManager
{
    internal class Cheats
    {

        public string unlockCraftingPieces(string param)
        {
            return CraftManager.unlockCraftingPieces(param);
        }

       
    }
}
