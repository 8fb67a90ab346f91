using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CharacterManager;

/// <summary>A list of names for a character. The first word of a line (before the first space)
/// selects its pool; names in pools starting with "special" are special.
/// The surname goes on the end of every name that is used.</summary>
internal sealed class NamePool
{
    /// <summary>
    /// One in 20 picks comes from the special pool when both pools have names.
    /// </summary>
    private const int SpecialChance = 20;

    private readonly string[] _common;
    private readonly string[] _special;
    private readonly string _surname;

    private NamePool(string[] common, string[] special, string surname)
    {
        _common = common;
        _special = special;
        _surname = surname;
    }

    internal int Count => _common.Length + _special.Length;

    internal static NamePool? Load(string path, string surname, IReadOnlyCollection<string>? pools)
    {
        if (!File.Exists(path)) { Log.Error($"name list {path} does not exist"); return null; }
        // Each file is parsed once and cached by path; characters that share a list reuse the
        // parsed lines with their own pool filter.
        if (!Files.TryGetValue(path, out var all)) Files[path] = all = Read(path);
        var common = new List<string>();
        var special = new List<string>();
        foreach (var (prefix, name) in all)
        {
            // With no pools given, every pool except "veteran" is used; with pools given, only the
            // listed ones are.
            var used = pools is { Count: > 0 } ? pools.Contains(prefix) : prefix != "veteran";
            if (!used) continue;
            (prefix.StartsWith("special", StringComparison.Ordinal) ? special : common).Add(name);
        }
        if (common.Count + special.Count == 0) { Log.Error($"name list {path} has no names" + (pools is { Count: > 0 } ? " in " + string.Join(", ", pools) : "")); return null; }
        // Duplicates are removed so a name listed twice is not drawn more often.
        return new(common.Distinct().ToArray(), special.Distinct().ToArray(), surname);
    }

    private static List<(string prefix, string name)> Read(string path)
    {
        var result = new List<(string, string)>();
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            // Blank lines and lines starting with '#' are comments.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var space = line.IndexOf(' ');
            var name = (space < 0 ? line : line[(space + 1)..]).Trim();
            // A line with no space is a bare name in the "common" pool; for example "special Ace"
            // puts "Ace" in pool "special".
            if (name.Length > 0) result.Add((space < 0 ? "common" : line[..space], name));
        }
        return result;
    }

    /// <summary>A name that isUsed doesn't know, with the surname attached; null if none found.</summary>
    internal string? Next(Func<string, bool> isUsed)
    {
        // Gives up after 200 draws so a list whose names are all taken cannot loop forever.
        for (var i = 0; i < 200; i++)
        {
            // An empty common pool always draws from special; Load ensures at least one pool has
            // names.
            var pool = _special.Length > 0 && (_common.Length == 0 || Random.Shared.Next(SpecialChance) == 0) ? _special : _common;
            var given = pool[Random.Shared.Next(pool.Length)];
            var full = _surname.Length > 0 ? given + " " + _surname : given;
            if (!isUsed(full)) return full;
        }
        return null;
    }

    private static readonly Dictionary<string, List<(string prefix, string name)>> Files = new();
}
