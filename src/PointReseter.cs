/*
 * Resets the character development of a hero found by name through Tools.findHero. A partial reset
 * first records which known perks grant fixed attribute or focus points. It then moves spent focus
 * and attributes back into the unspent pools minus those perk grants, and clears every perk. A
 * full reset instead sets total XP and level to 1, clears skills, and sets the unspent pools to
 * fixed values of 12 attribute points and 13 focus points. The bonus fields are filled only by
 * managePerksBonuses, so it must run before the refunds.
 */
using System;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Roster;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using CharacterManager.Managers;
using System.Linq;
using static TaleWorlds.CampaignSystem.CharacterObject;

namespace CharacterManager
{
    class PointReseter
    {
        private string characterName;
        private bool fullClear;
        /// <summary>
        /// Points granted by each perk, set to the perk's grant when the hero has it and subtracted
        /// in the refunds. They stay 0 on the full reset path, where managePerksBonuses is not run.
        /// </summary>
        private int HAS_ENDURANCE_SMITHY_BONUS = 0;
        private int HAS_VIGOR_SMITHY_BONUS = 0;
        private int HAS_CONTROL_SMITHY_BONUS = 0;
        private int HAS_FOCUS_SMITHY_BONUS = 0;
        private int HAS_ENDURANCE_ATHELTICS_BONUS = 0;
        private int HAS_CONTROL_ATHELTICS_BONUS = 0;
        private int HAS_VIGOR_ATHELTICS_BONUS = 0;
        private int HAS_FOCUS_ATHELTICS_BONUS = 0;

        private Hero currentHero;

        public PointReseter(string characterNameToImport,bool clear)
        {
            characterName = characterNameToImport;
            fullClear = clear;
        }


        /**
         * return message
         **/
        public string loadCharacter() 
        {
            try
            {
                currentHero = Tools.findHero(characterName.ToLower());
                if (currentHero == null)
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


            // Any exception in either reset path returns the file-related error message below.
            try
            {
                if (fullClear)
                {
                    resetFull();
                }
                else
                {
                    managePerksBonuses();
                    resetHeroSkills();
                    resetHeroAttributes();
                    resetHeroPerks();
                }

                Tools.userLog(characterName + " reset successful !");
                return characterName + " reset successful !";
            }
            catch (Exception e)
            {
                Tools.userLog("Error while gathering data from the character file");
                return "Error while gathering data from the file";
            }
        }


        public string resetHeroSkills()
        {
            // Starts from the unspent focus and adds back each skill's focus while removing it
            // with a negative AddFocus. For example, 2 unspent plus 3 and 4 in two skills gives 9
            // before perk deductions.
            int totalFocus = currentHero.HeroDeveloper.UnspentFocusPoints;
            foreach (SkillObject skill in SkillManager.getAllSkills())
            {
                int focusToAdd = 0;
                int focusNow = currentHero.HeroDeveloper.GetFocus(skill);
                int newFocusValue = focusToAdd  - focusNow;
                totalFocus = totalFocus + focusNow;
                currentHero.HeroDeveloper.AddFocus(skill, newFocusValue,false);
            }
            // Focus granted by detected perks is kept out of the refunded pool.
            currentHero.HeroDeveloper.UnspentFocusPoints = totalFocus - HAS_FOCUS_SMITHY_BONUS - HAS_FOCUS_ATHELTICS_BONUS;
            return "OK";
        }
        

        public string resetHeroPerks()
        {
            PerkManager perkManager = new PerkManager();

            foreach (TaleWorlds.CampaignSystem.CharacterDevelopment.PerkObject perk in perkManager.getAllPerks())
            {
                perkManager.setPerkValue(currentHero, perk, false);


            }
            perkManager = null;
            return "OK";
        }

        /// <summary>
        /// Adds every attribute's current value to the unspent pool, less perk grants for Vigor,
        /// Control and Endurance. It then sets all six attributes to 1 and takes 6 back for those
        /// base points. For example, 0 unspent and attributes 3,2,2,4,2,2 with no perks give 15 - 6
        /// = 9 unspent.
        /// </summary>
        public string resetHeroAttributes()
        {
            int totalAttributes = currentHero.HeroDeveloper.UnspentAttributePoints;
            totalAttributes = totalAttributes + currentHero.GetAttributeValue(TaleWorlds.Core.DefaultCharacterAttributes.Vigor) - HAS_VIGOR_SMITHY_BONUS - HAS_VIGOR_ATHELTICS_BONUS  ; 
            totalAttributes = totalAttributes + currentHero.GetAttributeValue(TaleWorlds.Core.DefaultCharacterAttributes.Control) - HAS_CONTROL_SMITHY_BONUS - HAS_CONTROL_ATHELTICS_BONUS;
            totalAttributes = totalAttributes + currentHero.GetAttributeValue(TaleWorlds.Core.DefaultCharacterAttributes.Cunning);
            totalAttributes = totalAttributes + currentHero.GetAttributeValue(TaleWorlds.Core.DefaultCharacterAttributes.Endurance) - HAS_ENDURANCE_SMITHY_BONUS - HAS_ENDURANCE_ATHELTICS_BONUS;
            totalAttributes = totalAttributes + currentHero.GetAttributeValue(TaleWorlds.Core.DefaultCharacterAttributes.Intelligence);
            totalAttributes = totalAttributes + currentHero.GetAttributeValue(TaleWorlds.Core.DefaultCharacterAttributes.Social);
            
            AttributesManager.setAttributeValue(currentHero, TaleWorlds.Core.DefaultCharacterAttributes.Vigor, 1);
            AttributesManager.setAttributeValue(currentHero, TaleWorlds.Core.DefaultCharacterAttributes.Control, 1);
            AttributesManager.setAttributeValue(currentHero, TaleWorlds.Core.DefaultCharacterAttributes.Cunning, 1);
            AttributesManager.setAttributeValue(currentHero, TaleWorlds.Core.DefaultCharacterAttributes.Endurance, 1);
            AttributesManager.setAttributeValue(currentHero, TaleWorlds.Core.DefaultCharacterAttributes.Intelligence, 1);
            AttributesManager.setAttributeValue(currentHero, TaleWorlds.Core.DefaultCharacterAttributes.Social, 1);
            currentHero.HeroDeveloper.UnspentAttributePoints = totalAttributes - 6;

            return "OK";
        }


        /// <summary>
        /// The attribute refund runs first and is then overwritten with 12, and the focus refund
        /// likewise with 13. What remains from those calls is attributes at 1 and no focus in any
        /// skill.
        /// </summary>
        public string resetFull()
        {
            System.Reflection.PropertyInfo propInfoXP = typeof(HeroDeveloper).GetProperty("TotalXp");
            // TotalXp is written by reflection with NonPublic in the binding flags, so a setter
            // that is not public is still reached.
            propInfoXP.SetValue(currentHero.HeroDeveloper, 1, BindingFlags.Instance | BindingFlags.NonPublic, null, null, null);
            currentHero.Level = 1;
           
            resetHeroAttributes();
            currentHero.HeroDeveloper.UnspentAttributePoints = 12;
            currentHero.ClearSkills();
            resetHeroSkills();
            currentHero.HeroDeveloper.UnspentFocusPoints = 13;
            resetHeroPerks();
            return "OK";
        }

        /// <summary>
        /// Matches perks by exact display name text. Each match the hero has sets one bonus field
        /// to a fixed amount: 2 focus for Fencer Smith and 1 point for the rest. Fields are only
        /// ever raised here, so reusing an instance keeps earlier detections.
        /// </summary>
        public void managePerksBonuses()
        {

                PerkManager perkManager = new PerkManager();

                foreach (TaleWorlds.CampaignSystem.CharacterDevelopment.PerkObject perk in perkManager.getAllPerks())
                {
                    bool perkValue = currentHero.GetPerkValue(perk);


                    if (perk.Name.ToString() == "Vigorous Smith" && perkValue)
                        HAS_VIGOR_SMITHY_BONUS = 1;
                    if (perk.Name.ToString() == "Enduring Smith" && perkValue)
                        HAS_ENDURANCE_SMITHY_BONUS = 1;
                    if (perk.Name.ToString() == "Controlled Smith" && perkValue)
                        HAS_CONTROL_SMITHY_BONUS = 1;


                    if (perk.Name.ToString() == "Fencer Smith" && perkValue)
                        HAS_FOCUS_SMITHY_BONUS = 2;

                    if (perk.Name.ToString() == "Healthy Citizens" && perkValue)
                        HAS_ENDURANCE_ATHELTICS_BONUS = 1;

                    if (perk.Name.ToString() == "Steady" && perkValue)
                        HAS_CONTROL_ATHELTICS_BONUS = 1;

                    if (perk.Name.ToString() == "Strong" && perkValue)
                        HAS_VIGOR_ATHELTICS_BONUS = 1;



            }
            perkManager = null;
        }



    }


}
