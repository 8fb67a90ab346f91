/*
 * Turns a live hero into a list of key=value lines and writes them over NAME.txt in one call. The
 * hero is found by its lowercased name, then its companion flag, culture, level, xp, gold, unspent
 * points, attributes, skills with focus, traits and owned perks are read in that order. The
 * directory is created before the file is written. Any exception, including a failed write, logs
 * its full text and comes back through error.
 */
using System;
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.Core;

namespace CharacterManager.Managers
{
    /// <summary>
    /// Writes a hero into NAME.txt, one key=value line per value, so that it can be edited by hand
    /// and read back by CharacterLoader. Example lines: "gold=1500", "skill.OneHanded=75",
    /// "focus.OneHanded=2", "trait.Mercy=1", and "perk=ID" once for each perk the hero has.
    /// </summary>
    class CharacterSaver
    {
        private string characterName; //name of the character that we want to save, also the file name
        /// <summary>
        /// Must stay equal to CharacterLoader.loadPath, which reads the file from the same place.
        /// </summary>
        private string savePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Mount and Blade II Bannerlord\\CharacterManager\\";
        private Hero currentHero;

        public CharacterSaver(string characterNameToExport)
        {
            this.characterName = characterNameToExport;
        }

        /// <summary>
        /// Returns the console text. Errors are logged in game and returned with "ERROR : ".
        /// </summary>
        public string saveCharacter()
        {
            Tools.writeInLogFile("> Start save of " + characterName, true);
            try
            {
                currentHero = Tools.findHero(characterName.ToLower());
                if (currentHero == null)
                {
                    return error("Can't retrieve the hero you wanted. Are you sure about the name ?");
                }
                HeroDeveloper developer = currentHero.HeroDeveloper;
                List<string> lines = new List<string>();
                // Read by CompanionsLoader, which needs exactly "companion=true".
                lines.Add("companion=" + (currentHero.IsPlayerCompanion ? "true" : "false"));
                // The culture is written as its display name. CharacterLoader accepts this line
                // only if Tools.getCulture returns a culture for that text; otherwise the whole
                // load stops with an error.
                lines.Add("culture=" + currentHero.Culture.Name.ToString());
                lines.Add("level=" + currentHero.Level);
                // The loader writes this value back through reflection, since TotalXp cannot be
                // set directly.
                lines.Add("xp=" + developer.TotalXp);
                lines.Add("gold=" + currentHero.Gold);
                lines.Add("attributePoints=" + developer.UnspentAttributePoints);
                lines.Add("focusPoints=" + developer.UnspentFocusPoints);
                // Same six attributes as CharacterLoader.attributes. A key written here that the
                // loader does not build makes the whole file unreadable on load.
                foreach (CharacterAttribute attribute in new CharacterAttribute[] { DefaultCharacterAttributes.Vigor, DefaultCharacterAttributes.Control, DefaultCharacterAttributes.Endurance, DefaultCharacterAttributes.Cunning, DefaultCharacterAttributes.Social, DefaultCharacterAttributes.Intelligence })
                {
                    lines.Add("attribute." + attribute.StringId + "=" + currentHero.GetAttributeValue(attribute));
                }
                // Each skill gives two lines, its value and its focus, both keyed by the skill's
                // StringId as the loader expects.
                foreach (SkillObject skill in SkillManager.getAllSkills())
                {
                    lines.Add("skill." + skill.StringId + "=" + currentHero.GetSkillValue(skill));
                    lines.Add("focus." + skill.StringId + "=" + developer.GetFocus(skill));
                }
                foreach (TraitObject trait in TraitObject.All)
                {
                    lines.Add("trait." + trait.StringId + "=" + currentHero.GetTraitLevel(trait));
                }
                foreach (PerkObject perk in new PerkManager().getAllPerks())
                {
                    // Only owned perks are listed. On load every unlisted perk is switched off, so
                    // saving and loading keeps the same perk set.
                    if (currentHero.GetPerkValue(perk))
                    {
                        lines.Add("perk=" + perk.StringId);
                    }
                }
                // Does nothing when the folder already exists; WriteAllLines then replaces any
                // earlier file for this name.
                System.IO.Directory.CreateDirectory(savePath);
                System.IO.File.WriteAllLines(savePath + characterName + ".txt", lines);
                Tools.writeInLogFile(lines.Count + " lines written in " + savePath + characterName + ".txt");
                Tools.userLog(characterName + " saved");
                return "Export of " + characterName + " successful ! File : " + savePath + characterName + ".txt";
            }
            catch (Exception e)
            {
                Tools.writeInLogFile(e.ToString());
                // The hero is not changed by saving, so a failure here leaves nothing half
                // applied.
                return error("Can't save " + characterName + " : " + e.Message);
            }
        }

        private string error(string message)
        {
            Tools.writeInLogFile("ERROR : " + message);
            Tools.userLog("ERROR : " + message);
            return "ERROR : " + message;
        }
    }
}
