/*
 * Shared helpers: on-screen messages, a log file in the mod's documents folder, and hero and
 * culture lookup by display name. They also build a companion name list, write fields and the
 * engine's CheatMode property by reflection, and strip link markup from encyclopedia text. Hero
 * and culture lookups search alive heroes before dead or disabled ones, so a living hero wins when
 * names collide.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.Core;
using System.IO;

namespace CharacterManager
{
    internal class Tools
    {
        public static void devLog(string message)
        {
            InformationManager.DisplayMessage(new InformationMessage("> DEBUG : " + message));
        }
        public static void userLog(string message)
        {
            InformationManager.DisplayMessage(new InformationMessage(message));
        }

        /// <summary>
        /// Uppercases only the first character of strings longer than one character; a
        /// one-character string is fully uppercased, and an empty one comes back empty.
        /// </summary>
        public static string firstLetterToUpper(string str)
        {
            if (str == null) return null;

            if (str.Length > 1)
                return char.ToUpper(str[0]) + str.Substring(1);

            return str.ToUpper();
        }

        /// <summary>
        /// Walks from the runtime type up through base types, because GetField on a derived type
        /// does not return private fields declared on a base class. The first type declaring the
        /// name wins, and the method throws if obj is null or no type declares the field.
        /// </summary>
        public static void setPrivateFieldValue<T>(object obj, string propName, T val)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            Type t = obj.GetType();
            FieldInfo fi = null;
            while (fi == null && t != null)
            {
                fi = t.GetField(propName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                t = t.BaseType;
            }
            if (fi == null) throw new ArgumentOutOfRangeException("propName", string.Format("Field {0} was not found in Type {1}", propName, obj.GetType().FullName));
            fi.SetValue(obj, val);
        }

        /// <summary>
        /// Searches only the runtime type itself, not its base classes, and returns default(T) when
        /// the field is missing or holds null; a value of another type throws on the cast.
        /// </summary>
        public static T getField<T>(string fieldName, object obj)
        {

            T _t;
            _t = default(T);
            FieldInfo fi = obj.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static |
                              BindingFlags.NonPublic);
            if (null != fi && fi.GetValue(obj) != null)
                _t = (T)fi.GetValue(obj);
            return _t;
        }

        /// <summary>
        /// The literal "main" returns Hero.MainHero. Otherwise names are compared
        /// case-insensitively, alive heroes first and then dead or disabled ones, and the first
        /// match or null is returned.
        /// </summary>
        public static Hero findHero(string characterName)
        {
            Hero currentHero = null;
            if (characterName == "main")
            {
                currentHero = Hero.MainHero;
            }
            else
            {
                bool hasBeenFound = false;
                foreach (Hero hero in Hero.AllAliveHeroes)
                {
                    if (hero.Name.ToString().ToLower() == characterName.ToLower())
                    {
                        currentHero = hero;
                        hasBeenFound = true;
                        break;
                    }
                }

                if (!hasBeenFound)
                {
                    foreach (Hero hero in Hero.DeadOrDisabledHeroes)
                    {
                        if (hero.Name.ToString().ToLower() == characterName.ToLower())
                        {
                            currentHero = hero;
                            break;
                        }
                    }
                }
            }

            return currentHero;
        }

        /// <summary>
        /// Collects the names of player companions, alive ones first and then dead or disabled
        /// ones; the list keeps duplicate names.
        /// </summary>
        public static List<string> findMainHeroCompanions()
        {
            List<string> companionsList = new List<string>();
            foreach (Hero hero in Hero.AllAliveHeroes)
            {
                if (hero.IsPlayerCompanion)
                {
                    companionsList.Add(hero.Name.ToString());
                }
            }
            foreach (Hero hero in Hero.DeadOrDisabledHeroes)
            {
                if (hero.IsPlayerCompanion)
                {
                    companionsList.Add(hero.Name.ToString());
                }
            }

            return companionsList;
        }

        /// <summary>
        /// Returns the culture of the first hero, alive then dead or disabled, whose culture name
        /// matches exactly and case-sensitively; it returns null when no hero has that culture.
        /// </summary>
        public static CultureObject getCulture(string cultureName)
        {
            foreach (Hero hero in Hero.AllAliveHeroes)
            {
                if (hero.Culture.Name.ToString() == cultureName)
                {
                    return hero.Culture;
                }
            }
            foreach (Hero hero in Hero.DeadOrDisabledHeroes)
            {
                if (hero.Culture.Name.ToString() == cultureName)
                {
                    return hero.Culture;
                }
            }

            return null;

        }

        /**
        * CheatMode needs to be switch off for most of the component we are about to use
        **/
        public static void switchCheatMode(bool newMode)
        {
            writeInLogFile("> Start switchCheatMode");
            // Sets the static NativeConfig.CheatMode property by reflection, with log file lines
            // before and after the change.
            PropertyInfo pi = typeof(TaleWorlds.Engine.NativeConfig).GetProperty("CheatMode", BindingFlags.Public | BindingFlags.Static);
            pi.SetValue(null, newMode);
            writeInLogFile("> End switchCheatMode");
        }

        /// <summary>
        /// RemoveBetween shortens each "&lt;a...&lt;b&gt;" span to "&lt;a&lt;b&gt;", which the next
        /// replace deletes, and every "&lt;/b&gt;&lt;/a&gt;" is deleted too. For example, "&lt;a
        /// href=x&gt;&lt;b&gt;Name&lt;/b&gt;&lt;/a&gt;" becomes "Name".
        /// </summary>
        public static string cleanEncyclopediaLine(string encyclopedia)
        {
            string result = RemoveBetween(encyclopedia, "<a", "<b>");
            result = result.Replace("<a<b>", "");
            result = result.Replace("</b></a>", "");
            return result;
        }

        private static string RemoveBetween(string sourceString, string startTag, string endTag)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(string.Format("{0}(.*?){1}", System.Text.RegularExpressions.Regex.Escape(startTag), System.Text.RegularExpressions.Regex.Escape(endTag)), System.Text.RegularExpressions.RegexOptions.RightToLeft);
            return regex.Replace(sourceString, string.Format("{0}{1}", startTag, endTag));
        }

        /// <summary>
        /// Creates the folder when it is missing, then appends the data and a newline to
        /// CMlogger.txt. With deleteFile set, the file is first deleted and restarted with a header
        /// line. Any I/O failure only shows an on-screen error.
        /// </summary>
        public static void writeInLogFile(string data,bool deleteFile=false)
        {
            
            string path = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Mount and Blade II Bannerlord\\CharacterManager\\";
            
            try
            {
                bool exists = System.IO.Directory.Exists(path);

                if (!exists)
                    System.IO.Directory.CreateDirectory(path);

                string fullPath = path + "CMlogger.txt";
                if (deleteFile)
                {
                    System.IO.File.Delete(fullPath);
                    System.IO.File.AppendAllText(fullPath, "Logs of the LAST COMMAND USED (Load/Save only)" + "\n" + "\n");
                }
                
                System.IO.File.AppendAllText(fullPath, data);
                System.IO.File.AppendAllText(fullPath, "\n");


            }
            catch (Exception e)
            {
                userLog("ERROR : Couldn't write in log file");
            }


        }

    }
}
