/*
 * Holds the user options in Current. Load replaces Current from CharacterManager.json in the
 * documents folder and keeps the defaults when the file is missing, deserialises to null or fails
 * to read. Save writes indented JSON and only logs a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using KSA;

namespace CharacterManager;

/// <summary>Saved in the documents folder: which mods to skip when picking the recruits.</summary>
internal sealed class Settings
{
    private static string FilePath => Path.Combine(Constants.DocumentsFolderPath, "CharacterManager.json");

    internal static Settings Current { get; private set; } = new();

    internal static void Load()
    {
        try { if (File.Exists(FilePath)) Current = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception e) { Log.Error($"{FilePath} could not be read; using defaults", e); }
    }

    internal static void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Current, new JsonSerializerOptions {WriteIndented = true})); }
        catch (Exception e) { Log.Error($"{FilePath} could not be written", e); }
    }

    public HashSet<string> SkippedMods { get; set; } = new(StringComparer.Ordinal);
    public FaceMode FaceMode { get; set; }
    /// <summary>
    /// The initialisers run before deserialisation, so a file that lacks these keys keeps 10 here
    /// and in IdleChancePercent.
    /// </summary>
    public float IdleSeconds { get; set; } = 10;
    public int IdleChancePercent { get; set; } = 10;
    public bool RcsPuffsAtJetpack { get; set; } = true;
}
