/*
 * Drives the test game through console commands to check the save and load panel on hero pages.
 * The first test opens two heroes in turn and saves through the second hero's panel. It then edits
 * the saved file, loads it back through the panel, and checks that the panel is gone once another
 * page opens. The second test copies the module without its prefab and expects no panel and a UI
 * error in the launcher log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn;
using Xunit;

namespace Bannerlord.Tests
{
    public class PanelTests
    {
        [Fact]
        public void HeroPagePanelSavesAndLoadsThatHeroAndLeavesWithThePage()
        {
            TestGame.Start();
            // Lucon's page is opened first, so the Lucon file check after Save shows that the
            // panel saves only the hero on the current page.
            TestGame.Run("game.open Hero Lucon");

            string page = TestGame.Run("game.open Hero Monchug");
            Assert.Single(Regex.Matches(page, "Panel EncyclopediaHeroPageCM: \\[Save\\] \\[Load\\]"));
            TestGame.Run("game.press Save");
            Assert.True(File.Exists(TestGame.File("Monchug")));
            Assert.False(File.Exists(TestGame.File("Lucon")));

            // Only the gold= line is rewritten, so the page can show 4242 only if Load reads the
            // file back from disk.
            File.WriteAllLines(TestGame.File("Monchug"), File.ReadAllLines(TestGame.File("Monchug")).Select(l => l.StartsWith("gold=") ? "gold=4242" : l));
            TestGame.Run("game.press Load");
            Assert.Contains("gold 4242", TestGame.Run("game.page"));

            Assert.DoesNotContain("Panel", TestGame.Run("game.open Clan"));
        }

        [Fact]
        public void ModuleWithoutThePrefabShowsNoPanel()
        {
            // The copy gets only SubModule.xml and the DLL, so the module loads but has nothing to
            // build the panel from.
            string copy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NoPrefabModule"), bin = Path.Combine("bin", "Win64_Shipping_Client", "CharacterManager.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, bin)));
            File.Copy(Path.Combine(TestGame.Module, "SubModule.xml"), Path.Combine(copy, "SubModule.xml"), true);
            File.Copy(Path.Combine(TestGame.Module, bin), Path.Combine(copy, bin), true);
            TestGame.Start(copy);

            Assert.DoesNotContain("Panel", TestGame.Run("game.open Hero Monchug"));
            Assert.Equal("Error during the UI process", Launcher.Log.Last());
        }
    }
}
