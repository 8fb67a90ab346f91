/*
 * Renames one hero. The constructor stores the lookup name and the new name; changeName finds the
 * hero through Tools.findHero and then sets both its full name and its first name from the new
 * name. A failed lookup or a failed rename each returns a message instead of throwing, and also
 * shows it in the game log.
 */
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;
using CharacterManager.Managers;

namespace CharacterManager
{
    class NameChanger
    {
        private string characterName;
        private string newName;
        

        private Hero currentHero;

        public NameChanger(string characterNameToImport, string newName)
        {
            characterName = characterNameToImport;
            this.newName = newName;
        }



        /// <summary>
        /// Returns an error text when the hero is not found, otherwise a success text that names
        /// the old lookup name. Because loadName catches its own exceptions, a failed rename logs
        /// its error and still reaches the success branch.
        /// </summary>
        public string changeName()
        {
            try
            {
                // A null lookup name throws here and is reported the same way as a hero not found.
                currentHero = Tools.findHero(characterName.ToLower());
                if (currentHero == null)
                {
                    Tools.userLog("Can't retrieve the hero you wanted. Check the txt filename which should be the same as the command hero name.");
                    return "ERROR : Can't retrieve the hero you wanted. Check the txt filename which should be the same as the command hero name.";
                }
            }
            catch (Exception)
            {
                Tools.userLog("Can't retrieve the hero you wanted. Check the txt filename which should be the same as the command hero name.");
                return "ERROR : Can't retrieve the hero you wanted. Check the txt filename which should be the same as the command hero name.";
            }


            try
            {
                loadName();
                Tools.userLog("Character renamed successfuly");
                return "Rename of " + characterName + " successful !";
            }
            catch (Exception e)
            {
                Tools.userLog("Error during renaming process");
                return e.Message;
            }


        }


        /// <summary>
        /// Depends on currentHero having been set by changeName; called alone, it works on null and
        /// its catch logs the error. The first name is the text before the first space, so "Aria
        /// Vel" gives "Aria"; a null new name skips the split.
        /// </summary>
        public void loadName()
        {
            try
            {
                string firstName = newName;
                if (newName!=null) { firstName = newName.Split(' ')[0]; }
                TextObject first = new TextObject(firstName);
                TextObject fullName = new TextObject(newName);
                currentHero.SetName(fullName, first);
            }
            catch (Exception)
            {
                Tools.userLog("Error during name loading");
            }

            
        }




    }
}
