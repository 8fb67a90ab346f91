using System;
using System.IO;
using System.Linq;
using StandIn;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.Core;
using Xunit;

namespace Bannerlord.Tests
{
    /// <summary>
    /// The console commands of the mod (jobs B2 to B11 and B13) as the stand-in game runs them, and
    /// the rules of the save file and of PointReseter's refunds.
    /// </summary>
    public class ManagerTests
    {
        /// <summary>
        /// The six attributes. Tests that check an attribute on every hero assert against each of
        /// these, since Skills.All and TraitObject.All have no attribute counterpart here.
        /// </summary>
        private static readonly CharacterAttribute[] Attributes = { DefaultCharacterAttributes.Vigor, DefaultCharacterAttributes.Control, DefaultCharacterAttributes.Endurance, DefaultCharacterAttributes.Cunning, DefaultCharacterAttributes.Social, DefaultCharacterAttributes.Intelligence };

        /// <summary>
        /// Inside this class the simple name Hero means this method, so the game type has to be
        /// written out in full. The search covers living heroes first, then dead or disabled ones,
        /// and matches the full display name exactly. It returns null when nothing matches, which
        /// B6 relies on for "Loner".
        /// </summary>
        private static Hero Hero(string name) => TaleWorlds.CampaignSystem.Hero.AllAliveHeroes.Concat(TaleWorlds.CampaignSystem.Hero.DeadOrDisabledHeroes).FirstOrDefault(h => h.Name.ToString() == name);

        /// <summary>
        /// First throws on an unknown id, so a mistyped skill id fails the test at once rather than
        /// passing silently.
        /// </summary>
        private static SkillObject Skill(string id) => Skills.All.First(s => s.StringId == id);

        private static string[] Lines(string name) => File.ReadAllLines(TestGame.File(name));

        /// <summary>Replaces the lines whose key is given (perk lines all go when "perk" is given) and adds the others.</summary>
        private static void Edit(string name, params string[] lines)
        {
            // A line's key is its text before the first '=', or the whole line if it has none. So
            // "gold=7" drops the saved gold line and appends the new one at the end of the file.
            // The bare line "perk=" drops every saved perk line and is itself filtered out of the
            // output. Any perk lines that follow it become the hero's whole perk list.
            string[] keys = lines.Select(l => l.Split('=')[0]).ToArray();
            File.WriteAllLines(TestGame.File(name), Lines(name).Where(l => !keys.Contains(l.Split('=')[0])).Concat(lines.Where(l => l != "perk=")));
        }

        [Fact]
        public void B2_SaveWritesTheHeroFile()
        {
            TestGame.Start();
            Hero main = TaleWorlds.CampaignSystem.Hero.MainHero;

            Assert.StartsWith("Export of main successful !", TestGame.Run("character_manager.save main"));

            string[] lines = Lines("main");
            Assert.Subset(lines.ToHashSet(), new[] { "companion=false", "culture=" + main.Culture.Name, "level=" + main.Level, "xp=" + main.HeroDeveloper.TotalXp,
                "gold=" + main.Gold, "attributePoints=1", "focusPoints=2", "attribute.control=" + main.GetAttributeValue(DefaultCharacterAttributes.Control),
                "skill.Crafting=" + main.GetSkillValue(Skill("Crafting")), "focus.OneHanded=2", "trait.Honor=" + main.GetTraitLevel(TraitObject.All[2]) }.ToHashSet());
            // Perk lines must appear in PerkObject.All order, one for each perk the hero has and
            // nothing more.
            Assert.Equal(PerkObject.All.Where(main.GetPerkValue).Select(p => "perk=" + p.StringId), lines.Where(l => l.StartsWith("perk=")));
            // Counts the lines that are not perk lines. The 7 is the fixed keys companion,
            // culture, level, xp, gold, attributePoints and focusPoints. The 6 is one line per
            // attribute. Each skill has a skill line and a focus line, and each trait has one
            // line. Any extra key therefore fails the count.
            Assert.Equal(7 + 6 + 2 * Skills.All.Count + TraitObject.All.Count, lines.Count(l => !l.StartsWith("perk=")));
        }

        [Fact]
        public void B3_SaveCompanionsWritesOneFilePerCompanion()
        {
            TestGame.Start();

            Assert.Equal("All companions exported", TestGame.Run("character_manager.save companions"));

            // Each file is named after its hero's display name. CMlogger is the command log kept
            // in the same folder, so it is left out before the names are sorted.
            Assert.Equal(new[] { "Ira the Swift", "Monchug", "Vadrios the Scholar" }, Directory.GetFiles(TestGame.Documents, "*.txt").Select(Path.GetFileNameWithoutExtension).Where(n => n != "CMlogger").OrderBy(n => n));
            Assert.Contains("companion=true", Lines("Vadrios the Scholar"));
        }

        [Fact]
        public void B4_LoadSetsTheHandEditedValues()
        {
            TestGame.Start();
            Hero monchug = Hero("Monchug");
            // The edit below leaves skill.TwoHanded and focusPoints as they were saved. Loading
            // must write those two back unchanged, and these captured values check that.
            int twoHanded = monchug.GetSkillValue(Skill("TwoHanded")), unspentFocus = monchug.HeroDeveloper.UnspentFocusPoints;
            TestGame.Run("character_manager.save monchug");
            // The bare "perk=" clears the saved perks, so after the load the hero has exactly
            // Basher and Strong.
            Edit("monchug", "culture=Empire", "level=10", "xp=81000", "gold=4242", "attribute.vigor=9", "skill.OneHanded=123", "focus.OneHanded=3", "trait.Mercy=2", "perk=", "perk=Basher", "perk=Strong");

            Assert.Equal("Import of monchug successful !", TestGame.Run("character_manager.load monchug"));

            // TraitObject.All[0] is the trait written as trait.Mercy. The last two entries are the
            // untouched values captured above.
            Assert.Equal(new object[] { "Empire", 10, 81000, 4242, 9, 123, 3, 2, twoHanded, unspentFocus }, new object[] { monchug.Culture.Name.ToString(), monchug.Level, monchug.HeroDeveloper.TotalXp, monchug.Gold,
                monchug.GetAttributeValue(DefaultCharacterAttributes.Vigor), monchug.GetSkillValue(Skill("OneHanded")), monchug.HeroDeveloper.GetFocus(Skill("OneHanded")),
                monchug.GetTraitLevel(TraitObject.All[0]), monchug.GetSkillValue(Skill("TwoHanded")), monchug.HeroDeveloper.UnspentFocusPoints });
            Assert.Equal(new[] { "Basher", "Strong" }, PerkObject.All.Where(monchug.GetPerkValue).Select(p => p.StringId));
            // Saving after the load must write the loaded gold, closing the round trip.
            TestGame.Run("character_manager.save monchug");
            Assert.Contains("gold=4242", Lines("monchug"));
            // The log file is rewritten on each load or save and always starts with this fixed
            // header line.
            Assert.Equal("Logs of the LAST COMMAND USED (Load/Save only)", File.ReadLines(Path.Combine(TestGame.Documents, "CMlogger.txt")).First());
        }

        [Fact]
        public void B5_LoadCompanionsLoadsEachFromItsFile()
        {
            TestGame.Start();
            TestGame.Run("character_manager.save companions");
            foreach (string name in new[] { "Monchug", "Vadrios the Scholar", "Ira the Swift" }) Edit(name, "gold=7");

            Assert.Equal("All companions imported", TestGame.Run("character_manager.load companions"));

            // Lucon was not edited here and keeps the 5000 gold he starts with.
            Assert.Equal(new[] { 7, 7, 7, 5000 }, new[] { "Monchug", "Vadrios the Scholar", "Ira the Swift", "Lucon" }.Select(n => Hero(n).Gold));
        }

        [Fact]
        public void B6_LoadAllCompanionsLoadsCompanionFilesAndCreatesMissingHeroes()
        {
            TestGame.Start();
            TestGame.Run("character_manager.save main");
            TestGame.Run("character_manager.save Monchug");
            // The copy holds Monchug's lines, including companion=true, under a name no hero has.
            // The created hero's name can therefore only come from the file name, and its first
            // name from the first word of that name.
            File.Copy(TestGame.File("Monchug"), TestGame.File("New Friend"));
            // The main hero's file says companion=false, so after the rename no hero called Loner
            // may be created from it.
            File.Move(TestGame.File("main"), TestGame.File("Loner"));
            Edit("Monchug", "gold=11");
            Edit("New Friend", "gold=55", "skill.Bow=140");

            Assert.Equal("All companions loaded", TestGame.Run("character_manager.load_all_companions"));

            Hero created = Hero("New Friend");
            Assert.Equal(new object[] { 11, true, "New", 55, 140 }, new object[] { Hero("Monchug").Gold, created.IsPlayerCompanion, created.FirstName.ToString(), created.Gold, created.GetSkillValue(Skill("Bow")) });
            Assert.Null(Hero("Loner"));
        }

        [Fact]
        public void B7_ResetRefundsFocusAttributeAndPerkPoints()
        {
            TestGame.Start();
            // An empty perk list gives the baseline. Focus is 2 unspent plus Bow 6 and Riding 4
            // spent, which makes 12 after the refund. Attributes are 3 unspent plus 5+5+4+2+2+2 =
            // 20 spent, and each attribute drops back to 1, so 3 + 20 - 6 = 17.
            Hero lucon = Load("Lucon", "");

            Assert.Equal("Lucon reset successful !", TestGame.Run("character_manager.reset Lucon"));

            // The expected values are the totals traced in the comment on Load above.
            Assert.Equal(new[] { 12, 17 }, new[] { lucon.HeroDeveloper.UnspentFocusPoints, lucon.HeroDeveloper.UnspentAttributePoints });
            Assert.All(Skills.All, s => Assert.Equal(0, lucon.HeroDeveloper.GetFocus(s)));
            Assert.All(Attributes, a => Assert.Equal(1, lucon.GetAttributeValue(a)));
            Assert.DoesNotContain(PerkObject.All, lucon.GetPerkValue);
        }

        /// <summary>
        /// PointReseter's examples: 2 unspent plus 10 spent focus with Fencer Smith refunds 10; 3
        /// unspent plus attributes summing to 20 with Vigorous Smith refunds 16. Perk-granted points
        /// are kept out of the refund, each bonus perk by its own flag.
        /// </summary>
        [Theory]
        [InlineData("FencerSmith", 10, 17)]
        [InlineData("VigorousSmith", 12, 16)]
        [InlineData("EnduringSmith,ControlledSmith,HealthyCitizens,Steady,Strong,Basher", 12, 12)]
        public void ResetKeepsPerkGrantedPointsOutOfTheRefund(string perks, int focusRefund, int attributeRefund)
        {
            TestGame.Start();
            Hero lucon = Load("Lucon", perks);

            TestGame.Run("character_manager.reset Lucon");

            // The InlineData names say "refund", but they are compared with the unspent totals
            // after the reset. FencerSmith gives 10 rather than the baseline 12 focus.
            // VigorousSmith gives 16 rather than 17 attribute points. The six-perk row keeps 5
            // attribute points out and no focus.
            Assert.Equal(new[] { focusRefund, attributeRefund }, new[] { lucon.HeroDeveloper.UnspentFocusPoints, lucon.HeroDeveloper.UnspentAttributePoints });
        }

        /// <summary>Loads the hero from its hand-edited file: 2 unspent focus plus 10 in skills, 3 unspent attribute points plus 20 in attributes.</summary>
        private static Hero Load(string name, string perks)
        {
            TestGame.Run("character_manager.save " + name);
            // Every skill gets a focus line: Bow 6, Riding 4, all others 0. So any focus the hero
            // had before is replaced, not added to.
            Edit(name, Skills.All.Select(s => "focus." + s.StringId + "=" + (s.StringId == "Bow" ? 6 : s.StringId == "Riding" ? 4 : 0))
                .Concat(new[] { "focusPoints=2", "attributePoints=3", "attribute.vigor=5", "attribute.control=5", "attribute.endurance=4", "attribute.cunning=2", "attribute.social=2", "attribute.intelligence=2", "perk=" })
                .Concat(perks.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => "perk=" + p)).ToArray());
            // A rejected file would return an ERROR message, and the test would then go on with a
            // hero that was never set up.
            Assert.StartsWith("Import", TestGame.Run("character_manager.load " + name));
            return Hero(name);
        }

        [Fact]
        public void B8_FullResetGoesBackToLevelOne()
        {
            TestGame.Start();
            Hero main = TaleWorlds.CampaignSystem.Hero.MainHero;

            Assert.Equal("main reset successful !", TestGame.Run("character_manager.resetfull main"));

            // After a full reset the expected values are level 1, total XP 1, 12 unspent attribute
            // points and 13 unspent focus points.
            Assert.Equal(new[] { 1, 1, 12, 13 }, new[] { main.Level, main.HeroDeveloper.TotalXp, main.HeroDeveloper.UnspentAttributePoints, main.HeroDeveloper.UnspentFocusPoints });
            Assert.All(Skills.All, s => Assert.Equal(new[] { 0, 0 }, new[] { main.GetSkillValue(s), main.HeroDeveloper.GetFocus(s) }));
            Assert.All(Attributes, a => Assert.Equal(1, main.GetAttributeValue(a)));
            Assert.DoesNotContain(PerkObject.All, main.GetPerkValue);
        }

        [Fact]
        public void B9_GodModeMaxesOutTheHero()
        {
            TestGame.Start();
            Hero lucon = Hero("Lucon");
            int gold = lucon.Gold;

            // The message echoes the name as typed, in lower case, while the hero is still found.
            Assert.Equal("Import of lucon successful ! lucon is a god now !", TestGame.Run("character_manager.godmode lucon"));

            Assert.All(Skills.All, s => Assert.Equal(new[] { 500, 5 }, new[] { lucon.GetSkillValue(s), lucon.HeroDeveloper.GetFocus(s) }));
            Assert.All(Attributes, a => Assert.Equal(20, lucon.GetAttributeValue(a)));
            Assert.All(TraitObject.All, t => Assert.Equal(2, lucon.GetTraitLevel(t)));
            // God mode must give every perk except the one named Rogue Extraordinaire.
            Assert.Equal(new[] { "Rogue Extraordinaire" }, PerkObject.All.Where(p => !lucon.GetPerkValue(p)).Select(p => p.Name.ToString()));
            // God mode adds 1,000,000 gold to what the hero had; it does not set a fixed amount.
            Assert.Equal(gold + 1000000, lucon.Gold);
        }

        [Fact]
        public void B10_GodModeForAllMaxesOutEveryLivingHero()
        {
            TestGame.Start();
            Hero dead = Hero("Olek the Old");
            // Skills.All[5] is just a sample skill. Olek the Old is dead, and the command must not
            // touch him.
            int deadSkill = dead.GetSkillValue(Skills.All[5]);

            Assert.Equal("Everyone is a god now !", TestGame.Run("character_manager.godmode_for_all"));

            // Every living hero, not only companions, must reach 500 in the sample skill and 20
            // Social.
            Assert.All(TaleWorlds.CampaignSystem.Hero.AllAliveHeroes, h => Assert.Equal(new[] { 500, 20 }, new[] { h.GetSkillValue(Skills.All[5]), h.GetAttributeValue(DefaultCharacterAttributes.Social) }));
            Assert.Equal(deadSkill, dead.GetSkillValue(Skills.All[5]));
        }

        [Fact]
        public void B11_RenameChangesFullAndFirstName()
        {
            TestGame.Start();
            Hero lucon = Hero("Lucon");

            // The hero's current name and the new one are separated by " , ". The new first name
            // is the first word of the new full name.
            Assert.Equal("Rename of lucon successful !", TestGame.Run("character_manager.rename lucon , Anna Maria"));

            Assert.Equal(new[] { "Anna Maria", "Anna" }, new[] { lucon.Name.ToString(), lucon.FirstName.ToString() });
        }

        [Fact]
        public void B13_UnlockCraftOpensTheNamedPieceThenAllPieces()
        {
            TestGame.Start();
            ICraftingCampaignBehavior crafting = Campaign.Current.GetCampaignBehavior<ICraftingCampaignBehavior>();
            // A piece counts as opened only when it is opened for every crafting template. The
            // result keeps CraftingPiece.All order.
            Func<string[]> opened = () => CraftingPiece.All.Where(p => CraftingTemplate.All.All(t => crafting.IsOpened(p, t))).Select(p => p.Name.ToString()).ToArray();

            // The piece is named in lower case and still matches "Noble Pommel". Plain Blade and
            // Plain Grip are expected to be opened as well, which the next assert shows.
            Assert.Equal("noble pommel piece unlocked", TestGame.Run("character_manager_cheats.unlock_craft noble pommel"));
            Assert.Equal(new[] { "Plain Blade", "Plain Grip", "Noble Pommel" }, opened());
            // With no argument every piece gets opened and the reply is "Done".
            Assert.Equal("Done", TestGame.Run("character_manager_cheats.unlock_craft"));
            Assert.Equal(CraftingPiece.All.Select(p => p.Name.ToString()), opened());
        }

        /// <summary>CompanionsLoader takes a file as a companion's only on the exact line companion=true.</summary>
        [Fact]
        public void LoadAllCompanionsSkipsFilesWithoutTheExactCompanionLine()
        {
            TestGame.Start();
            TestGame.Run("character_manager.save Monchug");
            foreach (string line in new[] { "companion=True", "companion = true" })
                File.WriteAllLines(TestGame.File("Ghost " + line.Length), Lines("Monchug").Select(l => l == "companion=true" ? line : l));

            TestGame.Run("character_manager.load_all_companions");

            // Monchug's own file loads onto the existing hero. The two ghost files must create no
            // one, so only the three starting companions remain.
            Assert.Equal(3, TaleWorlds.CampaignSystem.Hero.AllAliveHeroes.Count(h => h.IsPlayerCompanion));
        }

        /// <summary>A line that can't be read (no value, unknown key, perk or culture) stops the load before anything changes, even the lines above it.</summary>
        [Theory]
        [InlineData("gold")]
        [InlineData("skill.Flying=5")]
        [InlineData("perk=Flying")]
        [InlineData("culture=Atlantis")]
        public void LoadRefusesAFileWithALineItCannotRead(string line)
        {
            TestGame.Start();
            Hero monchug = Hero("Monchug");
            TestGame.Run("character_manager.save Monchug");
            // The readable gold=99 and skill.Bow=1 come before the saved lines and the bad line
            // comes last. Gold 2000 and Bow 104 after the load therefore prove that nothing was
            // applied, not even the lines read before the error.
            File.WriteAllLines(TestGame.File("Monchug"), new[] { "gold=99", "skill.Bow=1" }.Concat(Lines("Monchug")).Concat(new[] { line }));

            string result = TestGame.Run("character_manager.load Monchug");

            Assert.StartsWith("ERROR : Can't read the line \"" + line + "\"", result);
            // The error is also the last entry in Launcher.Log, so failures are logged as well as
            // returned.
            Assert.Equal(result, Launcher.Log.Last());
            Assert.Equal(new[] { 2000, 104 }, new[] { monchug.Gold, monchug.GetSkillValue(Skill("Bow")) });
        }

        [Theory]
        [InlineData("character_manager.load Lucon", "ERROR : Can't find the file ")]
        [InlineData("character_manager.load Nobody", "ERROR : Can't retrieve the hero you wanted. Are you sure about the name ?")]
        [InlineData("character_manager.save Nobody", "ERROR : Can't retrieve the hero you wanted. Are you sure about the name ?")]
        public void MissingFileOrUnknownHeroGivesAnError(string command, string error)
        {
            TestGame.Start();

            string result = TestGame.Run(command);

            Assert.StartsWith(error, result);
            Assert.Equal(result, Launcher.Log.Last());
            // Lucon exists but was never saved. Nobody exists nowhere. Neither command may leave
            // any .txt file other than the log.
            Assert.DoesNotContain(Directory.GetFiles(TestGame.Documents, "*.txt"), f => !f.EndsWith("CMlogger.txt"));
        }
    }
}
