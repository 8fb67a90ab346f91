/*
 * Scans the mod folder under the user's Personal documents directory for saved character files.
 * For each file marked as a companion, it makes sure a hero with that name exists and then applies
 * the saved data through CharacterLoader. When no hero of that name is found, it turns the
 * engine's cheat mode on and asks the campaign cheat command to add a companion. It then restores
 * the earlier cheat mode and finds the new hero as the name missing from a before-and-after
 * comparison of the player's companion names, and renames that hero to the file name. Any
 * exception restores the cheat mode and returns an error string.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.Map;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using CharacterManager.Managers;
using TaleWorlds.Core;
using System.Linq;

namespace CharacterManager
{
    class CompanionsLoader
    {
        /// <summary>
        /// The folder path ends with a backslash because every file path below is built by plain
        /// concatenation onto it.
        /// </summary>
        private string loadPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Mount and Blade II Bannerlord\\CharacterManager\\";
        private string fileExtension = ".txt";

        public CompanionsLoader()
        {

        }


        public string loadAllCompanions()
        {
            // The current mode is remembered so the cheat mode switched below can be put back, on
            // the exception path too.
            bool neededMode = TaleWorlds.Engine.NativeConfig.CheatMode;
            try
            {
                // Every file in the folder is visited whatever its extension; getIsDataCompanion
                // only opens the derived name with .txt appended.
                string[] cmpList = System.IO.Directory.GetFiles(loadPath);
                foreach (string cmp in cmpList)
                {
                    // Splits on both separator kinds and keeps the last piece, which is the bare
                    // file name.
                    string[] cmpSplited = cmp.Split('\\', '/');
                    string lastElement = cmpSplited[cmpSplited.Length - 1];
                    // Drops the last four characters, the length of ".txt"; for example, "Aria
                    // Vel.txt" gives "Aria Vel".
                    string characterName = lastElement.Remove(lastElement.Length - 4);
                    bool isDataCompanion = getIsDataCompanion(characterName);
                    if (isDataCompanion)
                    {
                        Hero testedHero = Tools.findHero(characterName.ToLower());
                        if(testedHero == null)
                        {
                            //To first save the character position in player clans witch is normaly empty
                            Tools.switchCheatMode(true); //AddCompanion seem to be segragated by cheat mode 
                            // Snapshot of companion names taken before the cheat call; the new
                            // hero is recognised only as a name absent from this snapshot.
                            List<string> currentHeroCompanins = Tools.findMainHeroCompanions();
                            // Called with an empty argument list, so the cheat command picks the
                            // companion it adds.
                            CampaignCheats.AddCompanion(new List<string>());
                            Tools.switchCheatMode(neededMode);
                            List<string> newHeroCompanion = Tools.findMainHeroCompanions();
                            foreach (string heroName in newHeroCompanion)
                            {
                                // Every name not in the earlier snapshot is treated as a new hero
                                // and renamed, so if several appear, each one gets the file name.
                                if (!currentHeroCompanins.Contains(heroName))
                                {
                                    testedHero = Tools.findHero(heroName.ToLower());


                                    string firstName = characterName;
                                    // The first name is the text before the first space; for
                                    // example, "Aria Vel" gives the full name "Aria Vel" and the
                                    // first name "Aria".
                                    if (characterName != null) { firstName = characterName.Split(' ')[0]; }
                                    TextObject fullName = new TextObject(characterName);
                                    TextObject first = new TextObject(firstName);
                                    testedHero.SetName(fullName, first);
                                }
                            }
                        }
                        // Runs for existing and newly created heroes alike, passing the
                        // file-derived name as the character name.
                        CharacterLoader charaLoader = new CharacterLoader(characterName);
                        charaLoader.loadCharacter();
                        charaLoader = null;
                    }
                }

                return "All companions loaded";
            }
            catch (Exception e)
            {
                Tools.switchCheatMode(neededMode);
                Tools.userLog("Can't load all companions.");
                return "ERROR : Can't load all companions. Bribedor f***ed up somewhere :)";
            }

        }


        /// <summary>
        /// Returns true only if the named .txt file exists and has a line starting with "companion"
        /// that splits on '=' into exactly two parts, the second being exactly "true". For example,
        /// "companion=true" matches, while "companion = true" and "companion=True" do not; reading
        /// stops at the first match.
        /// </summary>
        private bool getIsDataCompanion(string characterName)
        {
            if (System.IO.File.Exists(loadPath + characterName + fileExtension))
            {
                foreach (string line in System.IO.File.ReadLines(loadPath + characterName + fileExtension))
                {
                    if (line.StartsWith("companion"))
                    {
                        string[] splited = line.Split('=');
                        if(splited.Length == 2)
                        {
                            if (splited[1] == "true")
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }
    }
}
