using System;
using System.IO;
using StandIn;
using Xunit;

// The stand-in game is one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bannerlord.Tests
{
    /// <summary>
    /// Starts the stand-in game on the built module folder (out/Modules/CharacterManager) with an
    /// empty documents folder, and runs console lines as the game's console does.
    /// </summary>
    internal static class TestGame
    {
        public static readonly string Documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Mount and Blade II Bannerlord", "CharacterManager");

        public static string Module
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "out", "Modules", "CharacterManager"))) dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "out", "Modules", "CharacterManager");
            }
        }

        /// <summary>Loads the module folder (the built one by default) and starts a new campaign.</summary>
        public static void Start(string module = null)
        {
            if (!Documents.Contains("Bannerlord.Tests")) throw new InvalidOperationException("HOME is not the test home; run the tests with dotnet test");
            if (Directory.Exists(Documents)) Directory.Delete(Documents, true);
            Launcher.Start(module ?? Module);
        }

        public static string Run(string line) => Launcher.Run(line);

        public static string File(string name) => Path.Combine(Documents, name + ".txt");
    }
}
