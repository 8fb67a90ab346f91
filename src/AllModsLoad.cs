using HarmonyLib;
using KSA;
using StarMap.API;

namespace CharacterManager;

// Every mod is loaded by now.
[HarmonyPatch(typeof(ModLibrary), nameof(ModLibrary.LoadAll))]
static class AllModsLoad
{
  /// <summary>
  /// A postfix runs after LoadAll returns, so every mod's declarations exist by the time
  /// AllModsLoaded reads them.
  /// </summary>
  static void Postfix() => CharacterManagerMod.AllModsLoaded();
}
