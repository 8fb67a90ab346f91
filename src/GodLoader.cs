/*
 * Turns a hero, or every living hero, into a maxed-out character: a large experience total, all
 * skills at 500 with five focus each, all six attributes at 20, and every perk but one.
 * loadCharacter is the entry point. With applyToAll set it loops over Hero.AllAliveHeroes through
 * makeEveryoneAGod; otherwise it looks up one hero by name and also adds gold and raises traits.
 * The load methods all act on the shared currentHero field, so it must be set before any of them
 * runs. They run in a fixed order, and an exception stops the remaining steps while earlier
 * changes stay applied.
 */
using CharacterManager.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.Core;
using TaleWorlds.ObjectSystem;

namespace CharacterManager 
{
    class GodLoader
    {
        private string characterName; //name of the character that we want to modifiy
        private string loadPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Mount and Blade II Bannerlord\CharacterManager\";
        private List<string> characterData = new List<string>();
        private Hero currentHero; //The hero that will be modified
        List<KeyValuePair<String, String>> importedCharacterData = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// When true, loadCharacter ignores characterName and changes every living hero.
        /// </summary>
        bool applyToAll;

        public GodLoader(string characterNameToImport,bool applyToAll)
        {
            this.characterName = characterNameToImport;
            this.applyToAll = applyToAll;
        }

        /// <summary>
        /// Returns a status string for the console. A lookup that returns null and a lookup that
        /// throws produce the same error text.
        /// </summary>
        public string loadCharacter()
        {
            if(applyToAll)
            {
                makeEveryoneAGod();
                return "Everyone is a god now !";
            }
            // The name is lowercased before being passed to Tools.findHero.
            try //We look for the hero given as parameter.
            {
                currentHero = Tools.findHero(characterName.ToLower());
                if (currentHero == null) //If he s not found, we send the user a log
                {
                    Tools.userLog("Can't retrieve the hero you wanted. Are you sure about the name ?");
                    return "ERROR : Can't retrieve the hero you wanted. Are you sure about the name ?";
                }
            }
            catch (Exception)
            {
                Tools.userLog("Can't retrieve the hero you wanted. Are you sure about the name ?");
                return "ERROR : Can't retrieve the hero you wanted. Are you sure about the name ?";
            }
            // The steps run in sequence. The first exception aborts the rest and is reported with
            // the generic message below, while the steps already done have changed the hero.
            try
            {
                loadLevel();
                loadMoney();
                loadHeroTraits();
                loadAttributePoints();
                loadFocusPoints();
                loadHeroSkills();
                loadHeroAttributes();
                loadHeroPerks();
                Tools.userLog(characterName + " is a god now !");
                return "Import of " + characterName + " successful ! " + characterName + " is a god now !";
            }
            catch (Exception)
            {
                Tools.userLog("Error while gathering data from the character file");
                return "Error while gathering data from the file";
            }
        }
        /// <summary>
        /// Applies the same steps as the single-hero path except gold and traits, reusing
        /// currentHero as the loop variable. There is no per-hero catch, so one failing hero stops
        /// the loop, and the exception reaches the console command's WithErrorHandling.
        /// </summary>
        private void makeEveryoneAGod()
        {
            foreach(Hero h in Hero.AllAliveHeroes)
            {
                currentHero = h;
                loadLevel();
                loadAttributePoints();
                loadFocusPoints();
                loadHeroSkills();
                loadHeroAttributes();
                loadHeroPerks();
            }
        }

        #region LOADING
        /// <summary>
        /// Tops up experience toward a total of 1,000,000. The gap to the hero's current TotalXp is
        /// added to each of the first four skills from SkillManager.getAllSkills; for example, at
        /// 250,000 total, each of the four receives 750,000. The skill list must hold at least four
        /// entries. When the total already exceeds 1,000,000, the amount passed is negative.
        /// </summary>
        public void loadLevel()
        {
            List<SkillObject> skillObjects = SkillManager.getAllSkills();
            int desiredXp = 1000000;
            int currentXp = currentHero.HeroDeveloper.TotalXp;
            int xpToAdd = desiredXp - currentXp;
            SkillObject skill = skillObjects[0];
            currentHero.AddSkillXp(skill, xpToAdd);
            skill = skillObjects[1];
            currentHero.AddSkillXp(skill, xpToAdd);
            skill = skillObjects[2];
            currentHero.AddSkillXp(skill, xpToAdd);
            skill = skillObjects[3];
            currentHero.AddSkillXp(skill, xpToAdd);
        }
        public void loadAttributePoints()
        {
            currentHero.HeroDeveloper.UnspentAttributePoints = 0;
        }
        public void loadFocusPoints()
        {
            currentHero.HeroDeveloper.UnspentFocusPoints = 0;
        }
        /// <summary>
        /// Sets every trait to level 2. An exception stops the loop at that trait but is only
        /// logged, so loadCharacter continues with the next step.
        /// </summary>
        public void loadHeroTraits()
        {
            try
            {
                foreach (TraitObject traitObj in TraitObject.All)
                {
                    currentHero.SetTraitLevel(traitObj, 2);
                }
            }
            catch (Exception)
            {
                Tools.userLog("Error during traits loading");
            }
        }
        public string loadHeroSkills()
        {
            currentHero.ClearSkills(); //We clear his skill, focus and exp
            // For each skill, the value, the initial level and the experience baseline are set to
            // 500 in that order. Focus is then brought to 5 by adding the difference; for example,
            // a skill with 2 points gets 3 more.
            foreach (SkillObject skillObj in SkillManager.getAllSkills())
            {
                int desiredSkillValue = 500;
                SkillManager.setSkillValue(currentHero, skillObj, desiredSkillValue);
                currentHero.HeroDeveloper.SetInitialSkillLevel(skillObj, desiredSkillValue);
                currentHero.HeroDeveloper.InitializeSkillXp(skillObj);
                int desiredFocusPoints = 5;
                int focusPointsNow = currentHero.HeroDeveloper.GetFocus(skillObj);
                int focusPointsToAdd = desiredFocusPoints - focusPointsNow;
                currentHero.HeroDeveloper.AddFocus(skillObj, focusPointsToAdd, false);
            }
            return "OK";
        }
        /// <summary>
        /// Grants every perk from PerkManager except the one whose displayed name string equals
        /// Rogue Extraordinaire.
        /// </summary>
        public string loadHeroPerks()
        {
            PerkManager perkManager = new PerkManager();
            foreach (PerkObject perk in perkManager.getAllPerks())
            {
                if (perk.Name.ToString() != "Rogue Extraordinaire") //Too many exceptions for this perk, instead there is rogueLvl2 and 3
                {
                    perkManager.setPerkValue(currentHero, perk, true);
                }
            }
            perkManager = null;
            return "OK";
        }
        /// <summary>
        /// All six default attributes are set to 20.
        /// </summary>
        public string loadHeroAttributes()
        {
            int vigorLevel = 20;
            AttributesManager.setAttributeValue(currentHero, DefaultCharacterAttributes.Vigor, vigorLevel);
            int controlLevel = 20;
            AttributesManager.setAttributeValue(currentHero, DefaultCharacterAttributes.Control, controlLevel);            
            int cunningLevel = 20;
            AttributesManager.setAttributeValue(currentHero, DefaultCharacterAttributes.Cunning, cunningLevel);            
            int enduranceLevel = 20;
            AttributesManager.setAttributeValue(currentHero, DefaultCharacterAttributes.Endurance, enduranceLevel);            
            int intelligenceLevel = 20;
            AttributesManager.setAttributeValue(currentHero, DefaultCharacterAttributes.Intelligence, intelligenceLevel);
            int socialLevel = 20;
            AttributesManager.setAttributeValue(currentHero, DefaultCharacterAttributes.Social, socialLevel);
            return "OK";
        }
        /// <summary>
        /// Adds 1,000,000 to the existing gold rather than setting a fixed amount. Only the
        /// single-hero path calls it.
        /// </summary>
        public void loadMoney()
        {
            currentHero.Gold = currentHero.Gold + 1000000;
        }
        #endregion
    }
}
