using HarmonyLib;
using StarMap.API;

namespace CharacterManager;

[StarMapMod]
public class CharacterManagerMod
{
    internal const string Id = "CharacterManager";

    [StarMapBeforeMain]
    public void Init()
    {
        // Settings load before patching so the patches read the saved skip list from the start.
        Settings.Load();
        (new Harmony(Id)).PatchAll(typeof(CharacterManagerMod).Assembly);
    }

    [StarMapAllModsLoaded]
    public void AllModsLoaded()
    {
        // Runs only once all mods are registered, since the catalog depends on every mod's
        // characters.
        try { Catalog.Build(); }
        catch (System.Exception e) { Log.Error("setting up the characters failed", e); }
    }

    [StarMapAfterGui]
    public void Gui(double dt) => Window.Draw();
}
