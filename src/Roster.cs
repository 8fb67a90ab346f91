using System;
using System.Linq;
using KSA;

namespace CharacterManager;

/// <summary>The vanilla roster's tweaks: recruits come from the selected mods, the declared crew joins
/// after the fixed recruits, and recruits get their names from their character's name list.</summary>
[HarmonyLib.HarmonyPatch(typeof(KittenRosterData), "PickRandomCharacterId")]
internal static class PickCharacter
{
    /// <summary>
    /// Returning true lets the game pick normally; that happens when nothing is skipped or every
    /// mod is skipped.
    /// </summary>
    private static bool Prefix(ref string __result)
    {
        if (Settings.Current.SkippedMods.Count == 0) return true;
        var allowed = Catalog.Characters.Where(c => !Settings.Current.SkippedMods.Contains(c.ModId)).Select(c => c.Id).ToList();
        if (allowed.Count == 0) return true;
        __result = allowed[Random.Shared.Next(allowed.Count)];
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(KittenRosterData), "Create")]
internal static class CreateRoster
{
    private static void Postfix(KittenRosterData __result)
    {
        var kittens = __result.Kittens;

        // declared fixed crew, after the real fixed crew (Hunter, Banjo, Polaris).
        // Declared crew are inserted right after the three built-in crew, in declaration order.
        var at = Roster.FixedCrew;
        foreach (var (name, character) in Catalog.Crew)
        {
            if (Settings.Current.SkippedMods.Contains(character.ModId)) continue;
            if (kittens.Any(k => k.Name == name)) { Log.Error($"fixed crew: '{name}' is already in the roster"); continue; }
            kittens.Insert(at++, new(name, character.Id));
            // Drops the last entry so the roster keeps its original size; for example 10 kittens
            // plus 1 inserted becomes 11, then the 11th is removed.
            if (kittens.Count - 1 >= at) kittens.RemoveAt(kittens.Count - 1);
        }

        // everyone else: names from their character's name list
        foreach (var kitten in kittens.Skip(at)) Roster.Rename(__result, kitten);
    }
}

/// <summary>recruits created later on</summary>
[HarmonyLib.HarmonyPatch(typeof(KittenRosterData), "CreateKitten")]
internal static class CreateCrewMember
{
    private static void Postfix(KittenRosterData __instance, KittenRosterEntryData __result) => Roster.Rename(__instance, __result);
}

internal static class Roster
{
    internal const int FixedCrew = 3;

    internal static void Rename(KittenRosterData roster, KittenRosterEntryData entry)
    {
        // Characters without a name list keep the name the game gave them.
        if (Catalog.Find(entry.Character)?.Names is not { } pool) return;
        // The entry itself is excluded so its current name can be drawn again.
        var used = roster.Kittens.Where(k => k != entry).Select(k => k.Name).ToHashSet(System.StringComparer.Ordinal);
        if (pool.Next(used.Contains) is not { } name) return;
        entry.Name = name;
        // The hash is updated with the name so the two stay consistent.
        entry.NameHash = KeyHash.Make(name);
    }
}
