// Stand-in for the game: the TaleWorlds.CampaignSystem types that the mod uses (heroes, their
// development, the cheat console's AddCompanion and the crafting behaviour).
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.Library.CommandLineFunctionality;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.CampaignSystem
{
    public class Campaign
    {
        public static Campaign Current { get; private set; }
        private readonly List<object> behaviors = new List<object> { new CraftingCampaignBehavior() };
        internal Campaign() { Current = this; }
        public T GetCampaignBehavior<T>() { return behaviors.OfType<T>().FirstOrDefault(); }
    }

    public class CultureObject : PropertyObject
    {
        internal CultureObject(string name) : base(name) { }
    }

    public class Hero : MBObjectBase
    {
        private static readonly List<Hero> alive = new List<Hero>(), deadOrDisabled = new List<Hero>();
        // Skill, attribute and trait levels, and perks (1 when the hero has it), keyed by their object.
        private readonly Dictionary<PropertyObject, int> values = new Dictionary<PropertyObject, int>();

        public static Hero MainHero { get; internal set; }
        public static MBReadOnlyList<Hero> AllAliveHeroes { get { return new MBReadOnlyList<Hero>(alive); } }
        public static MBReadOnlyList<Hero> DeadOrDisabledHeroes { get { return new MBReadOnlyList<Hero>(deadOrDisabled); } }
        public TextObject Name { get; private set; }
        public TextObject FirstName { get; private set; }
        public int Level { get; set; }
        public int Gold { get; set; }
        public CultureObject Culture { get; set; }
        public HeroDeveloper HeroDeveloper { get; private set; }
        public bool IsPlayerCompanion { get; private set; }
        public bool IsAlive { get { return alive.Contains(this); } }

        internal Hero(string name, CultureObject culture, bool isAlive, bool isPlayerCompanion)
        {
            SetName(new TextObject(name), new TextObject(name.Split(' ')[0]));
            Culture = culture;
            Level = 1;
            IsPlayerCompanion = isPlayerCompanion;
            HeroDeveloper = new HeroDeveloper(this);
            (isAlive ? alive : deadOrDisabled).Add(this);
        }

        internal static void ClearAll() { alive.Clear(); deadOrDisabled.Clear(); MainHero = null; }

        public void SetName(TextObject fullName, TextObject firstName) { Name = fullName; FirstName = firstName; }
        internal int Get(PropertyObject key) { int value; values.TryGetValue(key, out value); return value; }
        internal void Set(PropertyObject key, int value) { values[key] = value; }
        public int GetSkillValue(SkillObject skill) { return Get(skill); }
        public void SetSkillValue(SkillObject skill, int value) { Set(skill, value); }
        public bool GetPerkValue(PerkObject perk) { return Get(perk) == 1; }
        public void SetPerkValue(PerkObject perk, bool value) { Set(perk, value ? 1 : 0); }
        public int GetAttributeValue(CharacterAttribute charAttribute) { return Get(charAttribute); }
        public int GetTraitLevel(TraitObject trait) { return Get(trait); }
        public void SetTraitLevel(TraitObject trait, int value) { Set(trait, value); }
        public void AddSkillXp(SkillObject skill, float xpAmount) { HeroDeveloper.AddSkillXp(skill, xpAmount); }

        // Skill values, their focus and their XP go back to zero.
        public void ClearSkills()
        {
            foreach (SkillObject skill in Skills.All) values.Remove(skill);
            HeroDeveloper.ClearSkills();
        }
    }

    public static class CampaignCheats
    {
        [CommandLineArgumentFunction("add_companion", "campaign")]
        public static string AddCompanion(List<string> strings)
        {
            if (!NativeConfig.CheatMode) return "Cheat mode is disabled!";
            Hero companion = new Hero("Wanderer " + (Hero.AllAliveHeroes.Count + Hero.DeadOrDisabledHeroes.Count + 1), Hero.MainHero.Culture, true, true);
            foreach (CharacterAttribute attribute in DefaultCharacterAttributes.All) companion.HeroDeveloper.AddAttribute(attribute, 2, false);
            return "companion has been added.";
        }
    }
}

namespace TaleWorlds.CampaignSystem.CharacterDevelopment
{
    public class PerkObject : PropertyObject
    {
        internal PerkObject(string name) : base(name) { }
        public static MBReadOnlyList<PerkObject> All { get; } = Define(n => new PerkObject(n), "Basher", "Rogue Extraordinaire",
            "Vigorous Smith", "Enduring Smith", "Controlled Smith", "Fencer Smith", "Healthy Citizens", "Steady", "Strong", "Disciplinarian");
    }

    public class TraitObject : PropertyObject
    {
        internal TraitObject(string name) : base(name) { }
        public static MBReadOnlyList<TraitObject> All { get; } = Define(n => new TraitObject(n), "Mercy", "Valor", "Honor", "Generosity", "Calculating");
    }

    public class HeroDeveloper
    {
        private static readonly CharacterDevelopmentModel model = new CharacterDevelopmentModel();
        private readonly Hero hero;
        private readonly Dictionary<SkillObject, int> focus = new Dictionary<SkillObject, int>(), skillXp = new Dictionary<SkillObject, int>();

        public int TotalXp { get; private set; }
        public int UnspentFocusPoints { get; set; }
        public int UnspentAttributePoints { get; set; }

        internal HeroDeveloper(Hero hero) { this.hero = hero; }

        internal void SetInitialLevel(int level)
        {
            hero.Level = level;
            TotalXp = model.SkillsRequiredForLevel(level);
        }

        public int GetFocus(SkillObject skill) { int value; focus.TryGetValue(skill, out value); return value; }

        // Every caller passes false: the points are given without taking them from the unspent ones.
        public void AddFocus(SkillObject skill, int changeAmount, bool checkUnspentFocusPoints) { focus[skill] = GetFocus(skill) + changeAmount; }
        /// <summary>
        /// checkUnspentPoints is ignored in this stub; in the game, true also takes the points from
        /// UnspentAttributePoints.
        /// </summary>
        public void AddAttribute(CharacterAttribute attribute, int changeAmount, bool checkUnspentPoints) { hero.Set(attribute, hero.GetAttributeValue(attribute) + changeAmount); }

        public void SetInitialSkillLevel(SkillObject skill, int newSkillValue)
        {
            hero.SetSkillValue(skill, newSkillValue);
            InitializeSkillXp(skill);
        }

        public void InitializeSkillXp(SkillObject skill) { skillXp[skill] = model.GetXpRequiredForSkillLevel(hero.GetSkillValue(skill)); }

        // Skill XP raises the skill and the hero's total XP; each new level grants focus points, and
        // every few levels an attribute point.
        internal void AddSkillXp(SkillObject skill, float rawXp)
        {
            if (rawXp <= 0) return;
            // XP is added unscaled in this stub; in the game the raw amount is first multiplied by
            // the hero's learning factor for that skill.
            int xp = (int)rawXp;
            skillXp[skill] = (skillXp.ContainsKey(skill) ? skillXp[skill] : 0) + xp;
            while (skillXp[skill] >= model.GetXpRequiredForSkillLevel(hero.GetSkillValue(skill) + 1))
                hero.SetSkillValue(skill, hero.GetSkillValue(skill) + 1);
            TotalXp += xp;
            while (TotalXp >= model.SkillsRequiredForLevel(hero.Level + 1))
            {
                hero.Level++;
                UnspentFocusPoints += model.FocusPointsPerLevel;
                if (hero.Level % model.LevelsPerAttributePoint == 0) UnspentAttributePoints++;
            }
        }

        internal void ClearSkills() { focus.Clear(); skillXp.Clear(); }
    }
}

namespace TaleWorlds.CampaignSystem.ComponentInterfaces
{
    /// <summary>
    /// Fixed formulas in this stub: level 3 needs 1000*2*2 = 4000 total XP, and skill level 50
    /// needs 10*50*50 = 25000 skill XP. The game's CharacterDevelopmentModel is abstract, and these
    /// values come from its default model.
    /// </summary>
    public class CharacterDevelopmentModel
    {
        public int FocusPointsPerLevel { get { return 1; } }
        public int LevelsPerAttributePoint { get { return 4; } }
        public int SkillsRequiredForLevel(int level) { return 1000 * (level - 1) * (level - 1); }
        public int GetXpRequiredForSkillLevel(int skillLevel) { return 10 * skillLevel * skillLevel; }
    }
}

namespace TaleWorlds.CampaignSystem.CampaignBehaviors
{
    public interface ICraftingCampaignBehavior
    {
        bool IsOpened(CraftingPiece craftingPiece, CraftingTemplate craftingTemplate);
    }

    public class CraftingCampaignBehavior : ICraftingCampaignBehavior
    {
        private readonly Dictionary<CraftingTemplate, List<CraftingPiece>> _openedPartsDictionary = new Dictionary<CraftingTemplate, List<CraftingPiece>>();

        public CraftingCampaignBehavior()
        {
            foreach (CraftingTemplate template in CraftingTemplate.All)
            {
                _openedPartsDictionary[template] = new List<CraftingPiece>();
                foreach (CraftingPiece piece in CraftingPiece.All.Where(x => x.IsGivenByDefault)) OpenPart(piece, template);
            }
        }

        public bool IsOpened(CraftingPiece craftingPiece, CraftingTemplate craftingTemplate)
        {
            return _openedPartsDictionary[craftingTemplate].Contains(craftingPiece);
        }

        private void OpenPart(CraftingPiece selectedPiece, CraftingTemplate craftingTemplate)
        {
            if (!IsOpened(selectedPiece, craftingTemplate)) _openedPartsDictionary[craftingTemplate].Add(selectedPiece);
        }
    }
}
