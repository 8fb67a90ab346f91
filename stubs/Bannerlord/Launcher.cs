// Stand-in for the game: the launcher (loads the modules, starts a campaign in a small fixed world)
// and the developer console, with a few commands of its own to look at the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SandBox.GauntletUI.Encyclopedia;
using SandBox.View.Map;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Pages;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using TaleWorlds.Library.CommandLineFunctionality;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ScreenSystem;

namespace StandIn
{
    public static class Launcher
    {
        /// <summary>Every InformationManager message since the last Start.</summary>
        public static readonly List<string> Log = new List<string>();
        internal static readonly List<string> ModulePaths = new List<string>();
        private static readonly List<MBSubModuleBase> subModules = new List<MBSubModuleBase>();

        public static void Main(string[] args)
        {
            Start(args);
            Console.WriteLine("Console open: type a command such as character_manager.help (game.hero main shows the player).");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0) Console.WriteLine(Run(line));
            }
        }

        /// <summary>
        /// Loads each module folder (its SubModule.xml, DLLs and SubModule classes), calls
        /// OnBeforeInitialModuleScreenSetAsRoot, then starts a new campaign and calls OnGameStart.
        /// </summary>
        public static void Start(params string[] moduleFolders)
        {
            Log.Clear();
            ModulePaths.Clear();
            subModules.Clear();
            foreach (string folder in moduleFolders.Select(Path.GetFullPath))
            {
                ModulePaths.Add(folder);
                // Only DLLName and SubModuleClassType are read from each entry, and the folders
                // load in the order given, with none of the game's dependency checks.
                foreach (XElement subModule in XElement.Load(Path.Combine(folder, "SubModule.xml")).Descendants("SubModule"))
                {
                    Assembly dll = Assembly.LoadFrom(Path.Combine(folder, "bin", "Win64_Shipping_Client", value(subModule, "DLLName")));
                    subModules.Add((MBSubModuleBase)Activator.CreateInstance(dll.GetType(value(subModule, "SubModuleClassType"), true)));
                }
            }
            foreach (MBSubModuleBase subModule in subModules) subModule.OnBeforeInitialModuleScreenSetAsRoot();
            createWorld();
            Game game = new Game();
            new Campaign();
            new MapScreen();
            foreach (MBSubModuleBase subModule in subModules) subModule.OnGameStart(game, null);
        }

        private static string value(XElement parent, string name) { return parent.Element(name).Attribute("value").Value; }

        /// <summary>Runs a console line: `namespace.command` then the arguments split on spaces.</summary>
        public static string Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, MethodInfo> commands = findCommands();
            MethodInfo command;
            if (words.Length == 0 || !commands.TryGetValue(words[0], out command))
                return "Could not find the command. Commands: " + string.Join(", ", commands.Keys.OrderBy(k => k));
            try
            {
                return (string)command.Invoke(null, new object[] { words.Skip(1).ToList() });
            }
            catch (TargetInvocationException e)
            {
                return e.InnerException.ToString();
            }
        }

        // Like the game's console: the command functions of every loaded assembly built on the game.
        private static Dictionary<string, MethodInfo> findCommands()
        {
            Assembly game = typeof(Launcher).Assembly;
            Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a == game || a.GetReferencedAssemblies().Any(r => r.Name == game.GetName().Name)))
                foreach (MethodInfo method in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)))
                    foreach (CommandLineArgumentFunction function in method.GetCustomAttributes(typeof(CommandLineArgumentFunction), false))
                        commands[function.ParentName + "." + function.Name] = method;
            return commands;
        }

        // The player, three companions, three other living heroes and a dead one, each with its own
        // level, gold, attributes, skills, focus, traits and perks.
        private static void createWorld()
        {
            // The game builds its world from module data, but this world is always the same eight
            // heroes, with their values computed from the index.
            Hero.ClearAll();
            CultureObject[] cultures = { new CultureObject("Empire"), new CultureObject("Vlandia"), new CultureObject("Battania"), new CultureObject("Sturgia") };
            string[] names = { "Aldric", "Monchug", "Vadrios the Scholar", "Ira the Swift", "Lucon", "Derthert", "Caladog", "Olek the Old" };
            for (int i = 0; i < names.Length; i++)
            {
                Hero hero = new Hero(names[i], cultures[i % cultures.Length], i < 7, i >= 1 && i <= 3);
                hero.Gold = 1000 * (i + 1);
                hero.HeroDeveloper.SetInitialLevel(4 + 2 * i);
                hero.HeroDeveloper.UnspentAttributePoints = 1;
                hero.HeroDeveloper.UnspentFocusPoints = 2;
                for (int k = 0; k < DefaultCharacterAttributes.All.Length; k++) hero.HeroDeveloper.AddAttribute(DefaultCharacterAttributes.All[k], 2 + (i + k) % 3, false);
                for (int k = 0; k < Skills.All.Count; k++)
                {
                    hero.HeroDeveloper.SetInitialSkillLevel(Skills.All[k], (i * 17 + k * 29) % 150);
                    hero.HeroDeveloper.AddFocus(Skills.All[k], (i + k) % 4 == 0 ? 2 : 0, false);
                }
                for (int k = 0; k < TraitObject.All.Count; k++) hero.SetTraitLevel(TraitObject.All[k], (i + k) % 3 - 1);
                for (int k = 0; k < PerkObject.All.Count; k++) hero.SetPerkValue(PerkObject.All[k], (i + k) % 3 == 0);
            }
            Hero.MainHero = Hero.AllAliveHeroes[0];
        }
    }

    /// <summary>The stand-in's own console commands, for the player to look at the game.</summary>
    internal static class Commands
    {
        [CommandLineArgumentFunction("hero", "game")]
        public static string PrintHero(List<string> args)
        {
            Hero hero = findHero(args);
            return hero == null ? "Usage: game.hero HeroName (or main)" : describe(hero);
        }

        [CommandLineArgumentFunction("open", "game")]
        public static string OpenPage(List<string> args)
        {
            EncyclopediaPages page;
            if (args.Count == 0 || !Enum.TryParse(args[0], true, out page))
                return "Usage: game.open Hero HeroName, or game.open " + string.Join("|", Enum.GetNames(typeof(EncyclopediaPages)).Where(n => n != "Hero"));
            Hero hero = findHero(args.Skip(1));
            if (page == EncyclopediaPages.Hero && hero == null) return "Usage: game.open Hero HeroName";
            encyclopedia().GoToLink(page == EncyclopediaPages.Hero ? new EncyclopediaHeroPageVM(hero) : new EncyclopediaPageVM(page, null));
            return PrintPage(args);
        }

        [CommandLineArgumentFunction("page", "game")]
        public static string PrintPage(List<string> args)
        {
            EncyclopediaPageVM page = encyclopedia().ActivePage;
            string text = page == null ? "The encyclopedia is closed" : page.Page + " page" + (page.Obj is Hero ? ": " + describe((Hero)page.Obj) : "");
            foreach (GauntletLayer layer in ScreenManager.TopScreen.Layers.OfType<GauntletLayer>())
                foreach (var movie in layer.Movies)
                    text += "\nPanel " + movie.MovieName + ": " + string.Join(" ", movie.Buttons().Select(b => "[" + b.Key + "]"));
            return text;
        }

        /// <summary>Clicks the button of that text on the top layer: its Command.Click is called on the data source.</summary>
        [CommandLineArgumentFunction("press", "game")]
        public static string Press(List<string> args)
        {
            string text = string.Join(" ", args);
            GauntletLayer layer = ScreenManager.TopScreen.Layers.OfType<GauntletLayer>().LastOrDefault();
            if (layer == null || (layer.InputRestrictions.InputUsageMask & InputUsageMask.MouseButtons) == 0) return "No panel takes clicks";
            foreach (var movie in layer.Movies)
                foreach (KeyValuePair<string, string> button in movie.Buttons().Where(b => string.Equals(b.Key, text, StringComparison.OrdinalIgnoreCase)))
                {
                    movie.DataSource.ExecuteCommand(button.Value, new object[0]);
                    return button.Key + " pressed";
                }
            return "No button " + text + " on the panel";
        }

        [CommandLineArgumentFunction("crafting", "game")]
        public static string PrintCrafting(List<string> args)
        {
            ICraftingCampaignBehavior crafting = Campaign.Current.GetCampaignBehavior<ICraftingCampaignBehavior>();
            return string.Join("\n", CraftingPiece.All.Select(p => p.Name + (p.IsGivenByDefault ? " (default)" : "") + ": "
                + (CraftingTemplate.All.Any(t => crafting.IsOpened(p, t)) ? "open in " + string.Join(", ", CraftingTemplate.All.Where(t => crafting.IsOpened(p, t)).Select(t => t.Name)) : "locked")));
        }

        private static EncyclopediaData encyclopedia() { return ((GauntletMapEncyclopediaView)MapScreen.Instance.EncyclopediaScreenManager).Data; }

        private static Hero findHero(IEnumerable<string> args)
        {
            string name = string.Join(" ", args);
            return name == "main" ? Hero.MainHero : Hero.AllAliveHeroes.Concat(Hero.DeadOrDisabledHeroes).FirstOrDefault(h => string.Equals(h.Name.ToString(), name, StringComparison.OrdinalIgnoreCase));
        }

        private static string describe(Hero hero)
        {
            HeroDeveloper developer = hero.HeroDeveloper;
            return hero.Name + " (first name " + hero.FirstName + ", " + hero.Culture.Name + (hero.IsAlive ? "" : ", dead") + (hero.IsPlayerCompanion ? ", companion" : "") + ")"
                + "\nLevel " + hero.Level + ", XP " + developer.TotalXp + ", gold " + hero.Gold
                + ", unspent attribute points " + developer.UnspentAttributePoints + ", unspent focus points " + developer.UnspentFocusPoints
                + "\nAttributes: " + string.Join(", ", DefaultCharacterAttributes.All.Select(a => a.Name + " " + hero.GetAttributeValue(a)))
                + "\nSkills: " + string.Join(", ", Skills.All.Select(s => s.Name + " " + hero.GetSkillValue(s) + (developer.GetFocus(s) > 0 ? " (focus " + developer.GetFocus(s) + ")" : "")))
                + "\nTraits: " + string.Join(", ", TraitObject.All.Select(t => t.Name + " " + hero.GetTraitLevel(t)))
                + "\nPerks: " + (PerkObject.All.Any(hero.GetPerkValue) ? string.Join(", ", PerkObject.All.Where(hero.GetPerkValue).Select(p => p.Name)) : "none");
        }
    }
}
