/*
 * Builds the list of characters the game has registered, which it reads by reflection from
 * ModLibrary's AllCharacters field, then reads each owning mod's characters.toml to add display
 * names, name pools and a fixed crew. Build clears and refills the shared static Characters and
 * Crew lists, so Find and every reader of those lists only see data after Build has run. A
 * declaration entry can only refer to a character of the same mod.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using KSA;
using Tomlet;
using Tomlet.Models;

namespace CharacterManager;

/// <summary>A character from a mod, with the declaration file's extras.</summary>
internal sealed class CharacterInfo
{
    public required CharacterReference Reference;
    public required string Id;
    public required string ModId;
    public NamePool? Names;
    public string DisplayName = "";
}

internal static class Catalog
{
    internal const string DeclarationFile = "characters.toml";

    internal static CharacterInfo? Find(string id) => Characters.FirstOrDefault(c => c.Id == id);
    internal static List<CharacterReference> Registered() => GetList<CharacterReference>(AllCharactersField);

    /// <summary>
    /// Reads the static field's value, finds a "GetList" method on its runtime type and invokes it
    /// without arguments; a missing field, a null value, a missing method or a result that is not
    /// List&lt;T&gt; all give an empty list.
    /// </summary>
    private static List<T> GetList<T>(FieldInfo? field)
        => field?.GetValue(null)?.GetType().GetMethod("GetList")?.Invoke(field.GetValue(null), null) as List<T> ?? [];

    internal static void Build()
    {
        Characters.Clear();
        Crew.Clear();
        // Each reference starts with DisplayName equal to its Id, and with ModId "?" when it has
        // no mod.
        foreach (var reference in Registered())
            Characters.Add(new() {Reference = reference, Id = reference.Id, ModId = reference.Mod?.Id ?? "?", DisplayName = reference.Id});

        // Distinct makes each mod's file read once, and OfType drops null mods, so "?" characters
        // never get extras.
        foreach (var mod in Characters.Select(c => c.Reference.Mod).OfType<Mod>().Distinct())
        {
            var path = Path.Combine(mod.DirectoryPath, DeclarationFile);
            // A parse or read failure is logged for that mod and the remaining mods still load.
            if (File.Exists(path))
                try { ReadDeclaration(mod, path); }
                catch (System.Exception e) { Log.Error($"{mod.Id}/{DeclarationFile} could not be read", e); }
        }

        Log.Info($"{Characters.Count} characters: " + string.Join(", ", Characters.Select(c => $"{c.Id} ({c.ModId}{(c.Names == null ? "" : ", named")})")));
        if (Crew.Count > 0)
            Log.Info("fixed crew: " + string.Join(", ", Crew.Select(c => c.name + " (" + c.character.Id + ")")));
    }

    private static void ReadDeclaration(Mod mod, string path)
    {
        var document = TomlParser.ParseFile(path);

        // Each crew entry is a table with both name and character; entries missing either key are
        // skipped without a log, and duplicate names are kept here.
        if (document.TryGetValue("crew", out var crew) && crew is TomlArray crewArray)
            foreach (var value in crewArray)
            {
                if (value is not TomlTable t || !t.ContainsKey("name") || !t.ContainsKey("character")) continue;
                var character = Characters.FirstOrDefault(c => c.Id == t.GetString("character") && c.ModId == mod.Id);
                if (character == null) { Log.Error($"{mod.Id}/{DeclarationFile}: crew '{t.GetString("name")}': '{t.GetString("character")}' is not a character of {mod.Id}"); continue; }
                Crew.Add((t.GetString("name"), character));
            }

        // Each character entry needs an id; when two entries share an id, the later one overwrites
        // the earlier one's name and name pool.
        if (document.TryGetValue("character", out var extras) && extras is TomlArray extrasArray)
            foreach (var value in extrasArray)
            {
                if (value is not TomlTable t || !t.ContainsKey("id")) continue;
                var character = Characters.FirstOrDefault(c => c.Id == t.GetString("id") && c.ModId == mod.Id);
                if (character == null) { Log.Error($"{mod.Id}/{DeclarationFile}: '{t.GetString("id")}' is not a character of {mod.Id}"); continue; }
                // "names" is a path relative to the mod directory, surname defaults to empty, and
                // non-string "pools" entries are dropped; a failed load sets Names to null.
                if (t.ContainsKey("name")) character.DisplayName = t.GetString("name");
                if (t.ContainsKey("names"))
                    character.Names = NamePool.Load(Path.Combine(mod.DirectoryPath, t.GetString("names")), t.ContainsKey("surname") ? t.GetString("surname") : "", t.TryGetValue("pools", out var pools) && pools is TomlArray a ? a.OfType<TomlString>().Select(x => x.Value).ToList() : null);
            }
    }

    /// <summary>
    /// Resolves to null when ModLibrary has no such field, and then Registered returns an empty
    /// list.
    /// </summary>
    private static readonly FieldInfo? AllCharactersField = AccessTools.Field(typeof(ModLibrary), "AllCharacters");
    internal static readonly List<CharacterInfo> Characters = [];
    internal static readonly List<(string name, CharacterInfo character)> Crew = [];
}
