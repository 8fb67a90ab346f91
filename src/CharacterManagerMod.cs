/*
 * Init loads the settings before applying the patches under the mod's Harmony id. Once all mods
 * are loaded, it builds the catalog and then reads the animation extensions of the character mods,
 * and a throw in Build skips the second step. Each GUI frame draws both windows.
 */
using System.Linq;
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
        Settings.Load();
        GameMembers.Patch(new Harmony(Id));
    }

    [StarMapAllModsLoaded]
    public static void AllModsLoaded()
    {
        try { Catalog.Build(); AnimationExtensions.Read(Catalog.Characters.Select(c => c.Reference.Mod).OfType<KSA.Mod>().Distinct()); }
        catch (System.Exception e) { Log.Error("setting up the characters failed", e); }
    }

    [StarMapAfterGui]
    public void Gui(double dt) { Window.Draw(); ExpressionWindow.Draw(); }
}
