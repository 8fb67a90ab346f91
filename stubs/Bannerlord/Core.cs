// Stand-in for the game: the TaleWorlds.Core types that the mod uses, with the game's skills,
// attributes and crafting definitions.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.Core
{
    public class PropertyObject : MBObjectBase
    {
        public TextObject Name { get; private set; }
        internal PropertyObject(string name, string stringId = null)
        {
            Name = new TextObject(name);
            StringId = stringId ?? name.Replace(" ", "");
        }
        internal static MBReadOnlyList<T> Define<T>(Func<string, T> create, params string[] names)
        {
            return new MBReadOnlyList<T>(names.Select(create).ToList());
        }
    }

    public class SkillObject : PropertyObject
    {
        internal SkillObject(string name) : base(name, name == "Smithing" ? "Crafting" : null) { }
    }

    public static class Skills
    {
        public static MBReadOnlyList<SkillObject> All { get; } = PropertyObject.Define(n => new SkillObject(n),
            "One Handed", "Two Handed", "Polearm", "Bow", "Crossbow", "Throwing", "Riding", "Athletics", "Smithing",
            "Scouting", "Tactics", "Roguery", "Charm", "Leadership", "Trade", "Steward", "Medicine", "Engineering");
    }

    public class CharacterAttribute : PropertyObject
    {
        internal CharacterAttribute(string name) : base(name, name.ToLower()) { }
    }

    public static class DefaultCharacterAttributes
    {
        public static CharacterAttribute Vigor { get; } = new CharacterAttribute("Vigor");
        public static CharacterAttribute Control { get; } = new CharacterAttribute("Control");
        public static CharacterAttribute Endurance { get; } = new CharacterAttribute("Endurance");
        public static CharacterAttribute Cunning { get; } = new CharacterAttribute("Cunning");
        public static CharacterAttribute Social { get; } = new CharacterAttribute("Social");
        public static CharacterAttribute Intelligence { get; } = new CharacterAttribute("Intelligence");
        internal static CharacterAttribute[] All { get { return new[] { Vigor, Control, Endurance, Cunning, Social, Intelligence }; } }
    }

    public class CraftingTemplate : PropertyObject
    {
        internal CraftingTemplate(string name) : base(name) { }
        public static MBReadOnlyList<CraftingTemplate> All { get; } = Define(n => new CraftingTemplate(n), "Sword", "Mace", "Spear");
    }

    public class CraftingPiece : PropertyObject
    {
        public bool IsGivenByDefault { get; private set; }
        /// <summary>
        /// In this stub only pieces whose name starts with "Plain" are given by default; in the
        /// game the flag comes from each piece's definition.
        /// </summary>
        internal CraftingPiece(string name) : base(name) { IsGivenByDefault = name.StartsWith("Plain"); }
        public static MBReadOnlyList<CraftingPiece> All { get; } = Define(n => new CraftingPiece(n),
            "Plain Blade", "Plain Grip", "Fine Steel Blade", "Engraved Guard", "Noble Pommel", "Flanged Mace Head");
    }

    public class EventBase { }

    public class EventManager
    {
        private readonly List<Delegate> handlers = new List<Delegate>();
        public void RegisterEvent<T>(Action<T> eventObjType) where T : EventBase { handlers.Add(eventObjType); }
        public void TriggerEvent<T>(T eventObj) where T : EventBase
        {
            foreach (Action<T> handler in handlers.OfType<Action<T>>().ToList()) handler(eventObj);
        }
    }

    public class Game
    {
        public static Game Current { get; private set; }
        public EventManager EventManager { get; } = new EventManager();
        internal Game() { Current = this; }
    }

    public interface IGameStarter { }
}
