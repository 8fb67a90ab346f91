/*
 * View model that keeps one selected hero and loads or saves that hero's character data by passing
 * the hero's current display name to CharacterLoader or CharacterSaver. SetHero must be called
 * before the Execute methods; with no hero set, they only show an error message.
 */
using CharacterManager.Managers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Pages;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Items;
using TaleWorlds.Localization;
using SandBox.GauntletUI;
using TaleWorlds.Engine.GauntletUI;

namespace CharacterManager
{
    public class GuiManager : ViewModel
    {
        /// <summary>
        /// Null until SetHero is called, and never cleared here, so the last hero set stays
        /// selected.
        /// </summary>
        private Hero currentHero;

        public GuiManager()
        {
  
        }

        public void SetHero(Hero hero)
        {
            currentHero = hero;
        }


        /// <summary>
        /// The hero's current display name is read at call time, so renaming the hero changes the
        /// name passed to CharacterLoader.
        /// </summary>
        public void ExecuteLoadCharacter()
        {
            if(currentHero != null)
            {
                CharacterLoader charaLoader = new CharacterLoader(currentHero.Name.ToString());
                charaLoader.loadCharacter();
                charaLoader = null;
            }
            else
            {
                Tools.userLog("Error : no hero currently selected");
            }
            
        }

        /// <summary>
        /// Like loading, this passes the hero's display name as read at call time, here to
        /// CharacterSaver.
        /// </summary>
        public void ExecuteSaveCharacter()
        {
            if (currentHero != null)
            {
                CharacterSaver charaSaver = new CharacterSaver(currentHero.Name.ToString());
                charaSaver.saveCharacter();
                charaSaver = null;
            }
            else
            {
                Tools.userLog("Error : no hero currently selected");
            }

        }
    }
}
