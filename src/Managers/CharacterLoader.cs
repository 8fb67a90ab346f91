/*
 * Reads a hero file back onto a live hero. loadCharacter finds the hero by its lowercased name and
 * checks that the file exists. readCharacterFile then parses every line into characterData,
 * perkIds and culture before anything on the hero changes. The load methods read only those fields
 * and push each value found onto currentHero, so they depend on readCharacterFile having run first
 * and on currentHero being set. Every failure goes through error, which logs it and returns the
 * text the console shows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.Core;

namespace CharacterManager.Managers
{
    /// <summary>
    /// Sets on a hero the values of NAME.txt as CharacterSaver writes them. A key missing from the
    /// file leaves its value as it is; perks are on when the file names them and off otherwise.
    /// </summary>
    class CharacterLoader
    {
        private string characterName; //name of the character that we want to load, also the file name
        /// <summary>
        /// Ends with a backslash so that the name and ".txt" can be appended directly. It must stay
        /// equal to CharacterSaver.savePath, or a saved hero is not found. Personal is the user's
        /// Documents folder on Windows.
        /// </summary>
        private string loadPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Mount and Blade II Bannerlord\\CharacterManager\\";
        private Hero currentHero; //The hero that will be modified
        /// <summary>
        /// The six attributes in a fixed order. readCharacterFile turns each one into an accepted
        /// key "attribute." + StringId, and loadHeroAttributes walks the same array. An attribute
        /// left out here is therefore neither accepted in the file nor applied.
        /// </summary>
        private CharacterAttribute[] attributes = { DefaultCharacterAttributes.Vigor, DefaultCharacterAttributes.Control, DefaultCharacterAttributes.Endurance, DefaultCharacterAttributes.Cunning, DefaultCharacterAttributes.Social, DefaultCharacterAttributes.Intelligence };
        /// <summary>
        /// Parsed numbers by file key, so "skill.OneHanded=75" gives
        /// characterData["skill.OneHanded"] = 75. A key that appears twice keeps the later value. A
        /// key missing from the file has no entry, which every load method reads as leaving that
        /// value unchanged.
        /// </summary>
        private Dictionary<string, int> characterData = new Dictionary<string, int>();
        /// <summary>
        /// Perk ids named by "perk=" lines. A repeated line adds the id again, which changes
        /// nothing because loadHeroPerks only asks Contains.
        /// </summary>
        private List<string> perkIds = new List<string>();
        /// <summary>
        /// Stays null unless a culture line named a culture that Tools.getCulture returns;
        /// loadCulture then leaves the hero's culture as it is.
        /// </summary>
        private CultureObject culture;

        public CharacterLoader(string characterNameToImport)
        {
            this.characterName = characterNameToImport;
        }

        /// <summary>
        /// The hero and the whole file are checked before anything changes. Then the steps run in
        /// this order; if one throws, the steps before it stay applied.
        /// </summary>
        public string loadCharacter()
        {
            Tools.writeInLogFile("> Start load of " + characterName, true);
            try
            {
                // The hero is looked up with the lowercased name, while the file name below keeps
                // the name as it was typed.
                currentHero = Tools.findHero(characterName.ToLower());
                if (currentHero == null)
                {
                    return error("Can't retrieve the hero you wanted. Are you sure about the name ?");
                }
                string fileName = loadPath + characterName + ".txt";
                if (!System.IO.File.Exists(fileName))
                {
                    return error("Can't find the file " + fileName);
                }
                string readError = readCharacterFile(fileName);
                if (readError != null)
                {
                    return error(readError);
                }
                loadCulture();
                loadLevel();
                loadMoney();
                loadHeroTraits();
                loadAttributePoints();
                loadFocusPoints();
                loadHeroSkills();
                loadHeroAttributes();
                loadHeroPerks();
                Tools.writeInLogFile("> End load of " + characterName);
                Tools.userLog(characterName + " loaded");
                return "Import of " + characterName + " successful !";
            }
            catch (Exception e)
            {
                // The full exception text goes only to the log file; the console text carries just
                // its message.
                Tools.writeInLogFile(e.ToString());
                return error("Can't load " + characterName + " : " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when every line is read, or the error text of the first line that is not
        /// a known key with a value: a number, a known culture name, or a known perk id.
        /// </summary>
        private string readCharacterFile(string fileName)
        {
            // Known perk ids, so a "perk=" line naming an unknown id is rejected as an unreadable
            // line instead of being dropped silently.
            HashSet<string> perks = new HashSet<string>();
            foreach (PerkObject perk in new PerkManager().getAllPerks())
            {
                perks.Add(perk.StringId);
            }
            // Every numeric key the file may hold. Lookup uses the default ordinal, case-sensitive
            // comparison, so "Gold=5" is rejected.
            HashSet<string> keys = new HashSet<string> { "level", "xp", "gold", "attributePoints", "focusPoints" };
            foreach (CharacterAttribute attribute in attributes)
            {
                keys.Add("attribute." + attribute.StringId);
            }
            foreach (SkillObject skill in SkillManager.getAllSkills())
            {
                keys.Add("skill." + skill.StringId);
                keys.Add("focus." + skill.StringId);
            }
            foreach (TraitObject trait in TraitObject.All)
            {
                keys.Add("trait." + trait.StringId);
            }
            // Lines may come in any order, because values are stored by key; the first unreadable
            // line stops the read.
            foreach (string line in System.IO.File.ReadAllLines(fileName))
            {
                // Blank and whitespace-only lines are skipped. An empty file therefore reads
                // without error, leaves characterData and perkIds empty, and the load then only
                // turns every perk off.
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                // Only a line with exactly one '=' gets a value. "gold = 1500" trims to key "gold"
                // and value "1500", while "gold=1=2" or a bare "gold" leaves value null and falls
                // through to the error branch.
                string[] splited = line.Split('=');
                string key = splited[0].Trim();
                string value = splited.Length == 2 ? splited[1].Trim() : null;
                int number;
                // A bare "companion" line without a value is not skipped here and, since it is not
                // a numeric key, ends as an error.
                if (key == "companion" && value != null) //read by CompanionsLoader only
                {
                    continue;
                }
                else if (key == "culture" && Tools.getCulture(value) != null)
                {
                    culture = Tools.getCulture(value);
                }
                else if (key == "perk" && perks.Contains(value))
                {
                    perkIds.Add(value);
                }
                else if (keys.Contains(key) && int.TryParse(value, out number))
                {
                    characterData[key] = number;
                }
                else
                {
                    // Values gathered before this line stay in the fields, but loadCharacter
                    // returns on this text before any of them is applied.
                    return "Can't read the line \"" + line + "\" of " + fileName;
                }
            }
            Tools.writeInLogFile(characterData.Count + " values and " + perkIds.Count + " perks read from " + fileName);
            return null;
        }

        #region LOADING
        public void loadCulture()
        {
            Tools.writeInLogFile("> loadCulture");
            if (culture != null)
            {
                currentHero.Culture = culture;
            }
        }

        /// <summary>
        /// TotalXp has a non-public setter, so it is written through reflection.
        /// </summary>
        public void loadLevel()
        {
            Tools.writeInLogFile("> loadLevel");
            int value;
            // xp and level are applied independently from their own keys, and nothing here derives
            // one from the other, so a file can set a level that does not match its xp.
            if (characterData.TryGetValue("xp", out value))
            {
                // If no TotalXp property is found, propInfoXP is null and the next line throws;
                // the catch in loadCharacter turns that into an error after loadCulture has
                // already run.
                PropertyInfo propInfoXP = typeof(HeroDeveloper).GetProperty("TotalXp");
                propInfoXP.SetValue(currentHero.HeroDeveloper, value, BindingFlags.Instance | BindingFlags.NonPublic, null, null, null);
            }
            if (characterData.TryGetValue("level", out value))
            {
                currentHero.Level = value;
            }
        }

        public void loadMoney()
        {
            Tools.writeInLogFile("> loadMoney");
            int value;
            if (characterData.TryGetValue("gold", out value))
            {
                currentHero.Gold = value;
            }
        }

        public void loadHeroTraits()
        {
            Tools.writeInLogFile("> loadHeroTraits");
            int value;
            foreach (TraitObject traitObj in TraitObject.All)
            {
                // Every trait key in characterData was checked against TraitObject.All while
                // reading, so this loop applies all of them and leaves traits without a key
                // untouched.
                if (characterData.TryGetValue("trait." + traitObj.StringId, out value))
                {
                    currentHero.SetTraitLevel(traitObj, value);
                }
            }
        }

        public void loadAttributePoints()
        {
            Tools.writeInLogFile("> loadAttributePoints");
            int value;
            if (characterData.TryGetValue("attributePoints", out value))
            {
                currentHero.HeroDeveloper.UnspentAttributePoints = value;
            }
        }

        public void loadFocusPoints()
        {
            Tools.writeInLogFile("> loadFocusPoints");
            int value;
            if (characterData.TryGetValue("focusPoints", out value))
            {
                currentHero.HeroDeveloper.UnspentFocusPoints = value;
            }
        }

        /// <summary>
        /// Focus is set through its difference, without taking it from the unspent focus points.
        /// </summary>
        public void loadHeroSkills()
        {
            Tools.writeInLogFile("> loadHeroSkills");
            int value;
            foreach (SkillObject skillObj in SkillManager.getAllSkills())
            {
                // A skill without a "skill." key keeps its value and is not passed to the calls
                // below; its focus is handled separately just after.
                if (characterData.TryGetValue("skill." + skillObj.StringId, out value))
                {
                    SkillManager.setSkillValue(currentHero, skillObj, value);
                    currentHero.HeroDeveloper.SetInitialSkillLevel(skillObj, value);
                    currentHero.HeroDeveloper.InitializeSkillXp(skillObj);
                }
                if (characterData.TryGetValue("focus." + skillObj.StringId, out value))
                {
                    // The change passed is the file value minus the current focus. For example,
                    // focus 1 with "focus.OneHanded=3" passes +2, and focus 2 with a file value of
                    // 0 passes -2.
                    currentHero.HeroDeveloper.AddFocus(skillObj, value - currentHero.HeroDeveloper.GetFocus(skillObj), false);
                }
            }
        }

        public void loadHeroAttributes()
        {
            Tools.writeInLogFile("> loadHeroAttributes");
            int value;
            foreach (CharacterAttribute attribute in attributes)
            {
                if (characterData.TryGetValue("attribute." + attribute.StringId, out value))
                {
                    // Receives the absolute value from the file for each of the six attributes
                    // whose key is present.
                    AttributesManager.setAttributeValue(currentHero, attribute, value);
                }
            }
        }

        public void loadHeroPerks()
        {
            Tools.writeInLogFile("> loadHeroPerks");
            PerkManager perkManager = new PerkManager();
            foreach (PerkObject perk in perkManager.getAllPerks())
            {
                // Called for every known perk, with true only when its id is in perkIds. A file
                // with no perk lines therefore sets every perk to false.
                perkManager.setPerkValue(currentHero, perk, perkIds.Contains(perk.StringId));
            }
        }
        #endregion

        /// <summary>
        /// Puts the same "ERROR : " prefix on the log file line, the in-game message and the
        /// returned console text; callers return its result directly.
        /// </summary>
        private string error(string message)
        {
            Tools.writeInLogFile("ERROR : " + message);
            Tools.userLog("ERROR : " + message);
            return "ERROR : " + message;
        }
    }
}
