/*
 * Exposes the mod's developer-console commands under the character_manager and
 * character_manager_cheats groups, each a static method tagged with CommandLineArgumentFunction.
 * Every command runs its body through WithErrorHandling, so an exception becomes the text shown in
 * the console rather than escaping. Commands that take a hero name first join the console's
 * space-split arguments back into one string with convertArgsToString. They then build a one-off
 * worker object such as CharacterSaver, CharacterLoader, PointReseter, GodLoader, NameChanger or
 * Cheats, call its single entry method and return that method's string. The class holds no fields,
 * so nothing is carried from one command to the next.
 */
using CharacterManager.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TaleWorlds.Library.CommandLineFunctionality;

namespace CharacterManager
{
    internal class ConsoleManager
    {
        /// <summary>
        /// Marks an expected usage error: WithErrorHandling shows only its message, without type
        /// name or stack trace.
        /// </summary>
        private class CommandException : Exception
        {
            public CommandException()
            {
            }

            public CommandException(string message)
               : base(message)
            {
            }

            public CommandException(string message, Exception innerException)
               : base(message, innerException)
            {
            }

            protected CommandException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
               : base(info, context)
            {
            }
        }

        /// <summary>
        /// Computes a folder named scripts two directory levels above the folder that holds this
        /// assembly. For an assembly in A\B\C, modulePath is A\B\C, bannerlordPath is A and the
        /// result is A\scripts.
        /// </summary>
        private static string ScriptsPath
        {
            get
            {
                string modulePath = Path.GetDirectoryName(typeof(ConsoleManager).Assembly.Location);
                string bannerlordPath = Path.GetDirectoryName(Path.GetDirectoryName(modulePath));
                return Path.Combine(bannerlordPath, "scripts");
            }
        }

        /// <summary>
        /// Runs a command body and turns exceptions into console text. A CommandException yields
        /// just its message, while any other exception yields its full ToString, including type and
        /// stack trace, so failures are reported in the console instead of propagating into the
        /// game.
        /// </summary>
        private static string WithErrorHandling(Func<string> body)
        {
            try
            {
                return body();
            }
            catch (CommandException exception)
            {
                return exception.Message;
            }
            catch (Exception exception)
            {
                return exception.ToString();
            }
        }

        /// <summary>
        /// Lists the current domain's assemblies that were loaded from a file on disk. IsDynamic is
        /// checked first because reading Location on a dynamic assembly throws. Assemblies loaded
        /// from bytes have an empty Location and are dropped as well.
        /// </summary>
        private static IEnumerable<Assembly> GetLoadedAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(asm => !asm.IsDynamic && !string.IsNullOrEmpty(asm.Location));

        /// <summary>
        /// Registered as the console command character_manager.save. The arguments are rejoined
        /// into one name, so "save Vadrios the Scholar" exports the hero "Vadrios the Scholar".
        /// </summary>
        [CommandLineArgumentFunction("save", "character_manager")]
        public static string SaveCharacter(List<string> args) => WithErrorHandling(() =>
        {
            //We must get a character name
            if (args.Count == 0) //No name -> error message.
            {
                // Thrown rather than returned, so WithErrorHandling prints it as a plain message.
                throw new CommandException("Usage: character_manager.save HeroName");
            }

            string heroName = convertArgsToString(args);
            // The keyword companions matches in any letter case. It switches to a batch export of
            // every name returned by Tools.findMainHeroCompanions.
            if (heroName.ToLower() == "companions")
            {
                List<string> companionsName = Tools.findMainHeroCompanions();
                foreach (string character in companionsName)
                {
                    // Each companion is saved inside its own try, so one failure is logged and the
                    // loop moves on to the next. The per-hero result strings are discarded, and
                    // the command reports the fixed summary below.
                    try
                    {
                        CharacterSaver saver = new CharacterSaver(character);
                        string result = saver.saveCharacter();
                        saver = null;
                    }
                    catch (Exception)
                    {
                        Tools.userLog("Error saving " + character);
                    }
                }
                return "All companions exported";
            }
            else //here for a normal save
            {
                // Any other name goes to a single CharacterSaver, and its result string becomes
                // the console output.
                CharacterSaver saver = new CharacterSaver(heroName);
                string result = saver.saveCharacter();
                saver = null;
                return result;
            }
        });

        /// <summary>
        /// Registered as character_manager.load and mirrors save: it imports one named hero, or
        /// every companion when the name is companions in any case. With no arguments it returns
        /// the usage text directly instead of throwing.
        /// </summary>
        [CommandLineArgumentFunction("load", "character_manager")]
        public static string LoadCharacter(List<string> args) => WithErrorHandling(() =>
        {
            //We must get a character name
            if (args.Count == 0) //No parameters, message
                return "Usage: character_manager.load HeroName";

            string heroName = convertArgsToString(args);
            if (heroName.ToLower() == "companions")
            {
                List<string> companionsName = Tools.findMainHeroCompanions();
                foreach (string character in companionsName)
                {
                    // Per-companion try: a failing import is logged by name, and the remaining
                    // companions are still processed.
                    try
                    {
                        CharacterLoader loader = new CharacterLoader(character);
                        string result = loader.loadCharacter();
                        loader = null;
                    }
                    catch (Exception)
                    {
                        Tools.userLog("Error loading " + character);
                    }
                }
                return "All companions imported";
            }
            else //here for normal import
            {
                CharacterLoader loader = new CharacterLoader(heroName);
                string result = loader.loadCharacter();
                loader = null;
                return result;
            }
            
        });

        /// <summary>
        /// Takes no hero name. Any arguments are ignored, and CompanionsLoader does all the work.
        /// </summary>
        [CommandLineArgumentFunction("load_all_companions", "character_manager")]
        public static string LoadAllCompanions(List<string> args) => WithErrorHandling(() =>
        {
            CompanionsLoader loader = new CompanionsLoader();
            string result = loader.loadAllCompanions();
            loader = null;
            return result;
        });

        /// <summary>
        /// The false flag selects the partial reset, which the help text describes as keeping skill
        /// levels and total experience.
        /// </summary>
        [CommandLineArgumentFunction("reset", "character_manager")]
        public static string PointReseter(List<string> args) => WithErrorHandling(() =>
        {
            //We must give a character name
            if (args.Count == 0) //If no name is given, return a message.
                return "Usage: character_manager.reset HeroName";
            string heroName = convertArgsToString(args);
            PointReseter mainCharPointsReseter = new PointReseter(heroName, false);
            string result = mainCharPointsReseter.loadCharacter();
            mainCharPointsReseter = null;
            return result;
        });

        /// <summary>
        /// Same as reset but passes true, which the help text describes as also resetting skills
        /// and setting the level to 1.
        /// </summary>
        [CommandLineArgumentFunction("resetfull", "character_manager")]
        public static string PointReseterFull(List<string> args) => WithErrorHandling(() =>
        {
            //We must give a character name
            if (args.Count == 0) //If no name is given, return a message.
                return "Usage: character_manager.resetfull HeroName";
            string heroName = convertArgsToString(args);
            PointReseter mainCharPointsReseter = new PointReseter(heroName, true);
            string result = mainCharPointsReseter.loadCharacter();
            mainCharPointsReseter = null;
            return result;
        });

        /// <summary>
        /// Applies GodLoader to one named hero. Passing false means only that hero is looked up and
        /// changed.
        /// </summary>
        [CommandLineArgumentFunction("godmode", "character_manager")]
        public static string GodCharacter(List<string> args) => WithErrorHandling(() =>
        {
            //We must give a character name
            if (args.Count == 0) //If no name is given, return a message.
                return "Usage: character_manager.godmode HeroName";
            string heroName = convertArgsToString(args);
            GodLoader mainCharGod = new GodLoader(heroName, false);
            string result = mainCharGod.loadCharacter();
            mainCharGod = null;
            return result;
        });

        [CommandLineArgumentFunction("godmode_for_all", "character_manager")]
        public static string GodForAll(List<string> args) => WithErrorHandling(() =>
        {
            // The name is left empty because GodLoader, with applyToAll set, returns before it
            // ever reads the name.
            string heroName = "";
            GodLoader mainCharGod = new GodLoader(heroName, true);
            string result = mainCharGod.loadCharacter();
            mainCharGod = null;
            return result;
        });

        /// <summary>
        /// Expects two names separated by one comma, for example "rename Old Name , New Name".
        /// </summary>
        [CommandLineArgumentFunction("rename", "character_manager")]
        public static string rename(List<string> args) => WithErrorHandling(() =>
        {
            //We must give a character name
            if (args.Count == 0) //If no name is given, return a message.
                return "Usage: character_manager.rename initialName , newName";
            string names = convertArgsToString(args);
            // The arguments are rejoined with spaces and then split on commas.
            // ["Old","Name",",","New","Name"] becomes "Old Name , New Name", then "Old Name " and
            // " New Name", which are trimmed below. No comma, or more than one, gives a count
            // other than 2 and returns the usage text.
            string[] nameTab = names.Split(new char[] { ',' });
            if (nameTab.Length != 2)
                return "Usage: character_manager.rename initialName , newName";
            string nameOne = nameTab[0].Trim();
            string nameTwo = nameTab[1].Trim();
            NameChanger nameChanger = new NameChanger(nameOne, nameTwo);
            string result = nameChanger.changeName();
            nameChanger = null;
            return result;
        });

        /// <summary>
        /// Builds a static help text listing the character_manager commands. Its arguments are
        /// ignored.
        /// </summary>
        [CommandLineArgumentFunction("help", "character_manager")]
        public static string HelpCharacter(List<string> args) => WithErrorHandling(() =>
        {
            string helpMsg = "To export a character :\n";
            helpMsg = helpMsg + "character_manager.save HeroName > export to a file named HeroName.txt\n";
            helpMsg = helpMsg + "Example : character_manager.save Vadrios the Scholar";
            helpMsg = helpMsg + "\n"; helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "To import a character:\n";
            helpMsg = helpMsg + "character_manager.load HeroName > import the character from HeroName.txt\n";
            helpMsg = helpMsg + "Example : character_manager.load Vadrios the Scholar";
            helpMsg = helpMsg + "\n"; helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "Notes :\n";
            helpMsg = helpMsg + "- You can use the character name \"main\" to save/load the main character.\n";
            helpMsg = helpMsg + "- You can use the character name \"companions\" to save/load all your companions.\n";
            helpMsg = helpMsg + "- You can modify the data by hand with notepad before importing.\n";
            helpMsg = helpMsg + "- The imported character must have the same name as the txt file. If you want to modify Monchug for example, the data must be in a Monchug.txt file.\n";
            helpMsg = helpMsg + "- The hero names are NOT case sensitive.\n";
            helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "================\n"; helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "character_manager.load_all_companions > load (and create if needed) all heroes with the txt file containing companion=true.\n";
            helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "character_manager.reset heroName > reset the attributes, perks and focus (NOT skill levels and total exp).\n";
            helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "character_manager.resetfull heroName > reset the attributes, perks, skills, focus and level set to 1\n";
            helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "character_manager.godmode heroName > skills to 500, all perks, max attributes and focus.\n";
            helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "character_manager.godmode_for_all > skills to 500, all perks, max attributes and focus for everyone (except usual units)\n";
            helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "character_manager.rename initialName , newName > Change the character name named nameOne to nameTwo\n";
            return helpMsg;
        });

        /// <summary>
        /// Registered in the separate group as character_manager_cheats.unlock_craft. With no
        /// arguments, an empty string reaches Cheats.unlockCraftingPieces, which the help text
        /// describes as unlocking every part. Otherwise the joined words name one part.
        /// </summary>
        [CommandLineArgumentFunction("unlock_craft", "character_manager_cheats")]
        public static string unlockSmith(List<string> args) => WithErrorHandling(() =>
        {
            string craftPart = convertArgsToString(args);
            Cheats cheats = new Cheats();
            string result = cheats.unlockCraftingPieces(craftPart);
            cheats = null;
            return result;
        });

        /// <summary>
        /// Help text for the character_manager_cheats group. Its arguments are ignored.
        /// </summary>
        [CommandLineArgumentFunction("help", "character_manager_cheats")]
        public static string HelpCheats(List<string> args) => WithErrorHandling(() =>
        {
            string helpMsg = "List of all available cheats :\n";
            helpMsg = helpMsg + "\n"; helpMsg = helpMsg + "\n";
            helpMsg = helpMsg + "=== UNLOCK CRAFT PARTS\n";
            helpMsg = helpMsg + "character_manager_cheats.unlock_craft > unlock all craft parts\n";
            helpMsg = helpMsg + "character_manager_cheats.unlock_craft name of craft part > unlock the specified part only\n";
            return helpMsg;
        });

        /// <summary>
        /// Rejoins console arguments with one space each and trims the trailing space. For example,
        /// ["Vadrios","the","Scholar"] gives "Vadrios the Scholar", and an empty list gives an
        /// empty string.
        /// </summary>
        public static string convertArgsToString(List<string> args)
        {
            string text = "";
            foreach (string arg in args)
            {
                text = text + arg + " ";
            }
            text = text.Trim();
            return text;
        }
    }
}
