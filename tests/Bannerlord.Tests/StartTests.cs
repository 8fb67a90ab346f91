/*
 * Starts the test game with the module, expects exactly the three startup lines in the launcher
 * log, and checks that both help commands list their save and cheat entries.
 */
using StandIn;
using Xunit;

namespace Bannerlord.Tests
{
    public class StartTests
    {
        [Fact]
        public void ModuleLoadsAndAnswersItsHelpCommands()
        {
            TestGame.Start();

            Assert.Equal(new[] { "Character Manager ready !", "> Activate console : Alt + <key over tab>", "> Use character_manager.help for information" }, Launcher.Log);
            Assert.Contains("character_manager.save HeroName > export to a file named HeroName.txt", TestGame.Run("character_manager.help"));
            Assert.Contains("character_manager_cheats.unlock_craft > unlock all craft parts", TestGame.Run("character_manager_cheats.help"));
        }
    }
}
