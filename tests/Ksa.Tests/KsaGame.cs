using CharacterManager;
using StarMap;

// The game is one per process: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ksa.Tests;

/// <summary>The stand-in game as StarMap starts it, once per test process (the mod's patches apply
/// once); its settings folder is a new temporary one.</summary>
internal static class KsaGame
{
    internal static readonly string Documents = Directory.CreateTempSubdirectory("ksa-tests-").FullName;
    internal static readonly string Examples = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../examples/ksa-mods"));
    private static bool _started;

    /// <summary>The first call starts the game on the mods folder ([StarMapBeforeMain], LoadAll,
    /// [StarMapAllModsLoaded]); later calls load that folder's mods again. Returns what was printed.</summary>
    internal static string Start(string modsFolder) => Capture(() =>
    {
        if (_started) { Loader.Load(modsFolder); return; }
        Environment.SetEnvironmentVariable("KSA_DOCUMENTS", Documents);
        Loader.Start(modsFolder, typeof(CharacterManagerMod).Assembly);
        _started = true;
    });

    /// <summary>Runs typed commands, one a line, as the player types them; returns what they printed.</summary>
    internal static string Run(string commands) => Capture(() =>
    {
        foreach (var line in commands.Split('\n')) Loader.Run(line);
    });

    internal static string Capture(Action action)
    {
        var console = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { action(); }
        finally { Console.SetOut(console); }
        return text.ToString();
    }
}
