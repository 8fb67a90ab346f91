// Stand-in for the game KSA: its mods and their XML assets, the universe, the kitten roster and the
// profiler's menu.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA;

public sealed class Mod
{
    public required string Id;
    public required string DirectoryPath;
}

public abstract class Asset
{
    public string Id = "";
    public Mod? Mod;
}

/// <summary>A reference to an asset by id, as the XML writes it (Ref="...").</summary>
public sealed class DataReference<T> where T : class
{
    private T? _value;
    public string Ref = "";
    public T? Value { get => _value ??= ModLibrary.Get<T>(Ref); set => _value = value; }
}

public sealed class Gltf2Reference : Asset
{
    public float Length = 1;
}

public sealed class CharacterReference : Asset
{
    public DataReference<CharacterGroundAnimationsReference>? CharacterGroundAnimations;
    public DataReference<CharacterMMUAnimationsReference>? CharacterMMUAnimations;
    public DataReference<CharacterExpressionsReference>? CharacterExpressions;
    public DataReference<CharacterAttachmentReference>? CharacterMMU;
}

public sealed class CharacterGroundAnimationsReference : Asset
{
    public DataReference<Gltf2Reference>? AnimIdle, AnimWalk, AnimRun, AnimMoonWalk, AnimMoonRun, AnimJump, AnimJumpLand, AnimTumble, AnimLadder, AnimSeatedIdle;
    public List<DataReference<Gltf2Reference>> AnimSeatedIdleActions = [];
}

public sealed class CharacterMMUAnimationsReference : Asset
{
    public DataReference<Gltf2Reference>? MMUIdleAnim, MMUArmRetractAnim;
}

public sealed class CharacterExpressionsReference : Asset;

public sealed class CharacterAttachmentReference : Asset
{
    public readonly List<RocketNozzle> Nozzles = [];
}

public sealed class AssetList<T> : List<T>
{
    public List<T> GetList() => this;
}

public static class ModLibrary
{
    /// <summary>The mods the loader found, in load order.</summary>
    public static List<Mod> Mods = [];
    public static readonly AssetList<CharacterReference> AllCharacters = [];
    private static readonly Dictionary<(Type, string), Asset> Assets = [];

    private static readonly Dictionary<string, Type> Kinds = new()
    {
        ["Character"] = typeof(CharacterReference), ["CharacterGroundAnimations"] = typeof(CharacterGroundAnimationsReference),
        ["CharacterMMUAnimations"] = typeof(CharacterMMUAnimationsReference), ["CharacterExpressions"] = typeof(CharacterExpressionsReference),
        ["GltfFile"] = typeof(Gltf2Reference), ["CharacterAttachment"] = typeof(CharacterAttachmentReference),
    };

    public static T? Get<T>(string id) where T : class => Assets.GetValueOrDefault((typeof(T), id)) as T;

    /// <summary>Reads every *.xml file of every mod; an asset declared again under the same id gets the
    /// new declaration's parts added.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadAll()
    {
        AllCharacters.Clear();
        Assets.Clear();
        foreach (var mod in Mods)
        {
            foreach (var file in Directory.GetFiles(mod.DirectoryPath, "*.xml").Order(StringComparer.Ordinal))
                try { foreach (var e in XDocument.Load(file).Root!.Elements()) Read(mod, e); }
                catch (Exception e) { Console.WriteLine($"[KSA] {mod.Id}/{Path.GetFileName(file)} could not be read: {e.Message}"); }
            Console.WriteLine($"[KSA] mod {mod.Id} loaded");
        }
    }

    private static void Read(Mod mod, XElement e)
    {
        if (!Kinds.TryGetValue(e.Name.LocalName, out var kind) || (string?)e.Attribute("Id") is not { } id) return;
        if (!Assets.TryGetValue((kind, id), out var asset))
        {
            Assets[(kind, id)] = asset = (Asset)Activator.CreateInstance(kind)!;
            (asset.Id, asset.Mod) = (id, mod);
            if (asset is CharacterReference character) AllCharacters.Add(character);
        }
        if (asset is Gltf2Reference clip) clip.Length = (float?)e.Attribute("Length") ?? clip.Length;
        foreach (var child in e.Elements())
        {
            if (asset is CharacterAttachmentReference attachment && child.Name == "RocketNozzle")
                attachment.Nozzles.Add(new() { TemplateId = (string?)child.Attribute("Id") ?? "", FxLocationAsmb = Float3(child, ""), FxExhaustDirectionAsmb = Float3(child, "D") });
            else if (kind.GetField(child.Name.LocalName) is { } field)
                field.SetValue(asset, field.FieldType == typeof(List<DataReference<Gltf2Reference>>)
                    ? child.Elements().Select(c => new DataReference<Gltf2Reference> { Ref = Ref(c) }).ToList()
                    : Reference(field.FieldType, Ref(child)));
        }
    }

    private static object Reference(Type type, string id)
    {
        var reference = Activator.CreateInstance(type)!;
        type.GetField("Ref")!.SetValue(reference, id);
        return reference;
    }

    private static string Ref(XElement e) => (string?)e.Attribute("Ref") ?? "";

    private static float3 Float3(XElement e, string prefix) =>
        new(F(e, prefix + "X"), F(e, prefix + "Y"), F(e, prefix + "Z"));

    private static float F(XElement e, string name) => float.Parse((string?)e.Attribute(name) ?? "0", CultureInfo.InvariantCulture);
}

public static class Constants
{
    /// <summary>The game's documents folder; the stand-in's KSA_DOCUMENTS variable moves it.</summary>
    public static string DocumentsFolderPath => Environment.GetEnvironmentVariable("KSA_DOCUMENTS") is { Length: > 0 } path ? path
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "My Games", "Kitten Space Agency");
}

public readonly record struct KeyHash(ulong Value)
{
    public static KeyHash Make(string text)
    {
        var hash = 14695981039346656037ul;
        foreach (var c in text) hash = (hash ^ c) * 1099511628211ul;
        return new(hash);
    }
}

public static class Universe
{
    public static KittenRosterData? KittenRoster;
    internal static readonly List<Vehicle> Vehicles = [];
    internal static double Time, Warp = 1;
    internal static float FrameDt = 1 / 60f;

    public static double GetSimulationSpeed() => Warp;
}

public sealed class KittenRosterEntryData(string name, string characterId)
{
    public string Name = name;
    public KeyHash NameHash = KeyHash.Make(name);
    public string Character = characterId;
    public bool AssignedToVehicle, Kia;
    public int MissionCount;
}

public sealed class KittenRosterData
{
    private static readonly string[] FixedCrew = ["Hunter", "Banjo", "Polaris"];
    private static readonly string[] GivenNames = ["Mittens", "Socks", "Whiskers", "Pepper", "Ginger", "Shadow", "Tiger", "Luna", "Felix", "Oreo", "Smokey", "Misty"];
    private const int Recruits = 7;

    public readonly List<KittenRosterEntryData> Kittens = [];

    public KittenRosterEntryData? Find(KeyHash hash) => Kittens.FirstOrDefault(k => k.NameHash == hash);

    /// <summary>A new game's roster: the fixed crew wear the first character, recruits a random one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static KittenRosterData Create()
    {
        var roster = new KittenRosterData();
        var first = ModLibrary.AllCharacters.FirstOrDefault()?.Id ?? "";
        roster.Kittens.AddRange(FixedCrew.Select(name => new KittenRosterEntryData(name, first)));
        for (var i = 0; i < Recruits; i++) roster.CreateKitten();
        return roster;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public KittenRosterEntryData CreateKitten()
    {
        var free = GivenNames.Where(n => Kittens.All(k => k.Name != n)).ToArray();
        var name = free.Length > 0 ? free[Random.Shared.Next(free.Length)] : $"Kitten {Kittens.Count + 1}";
        var kitten = new KittenRosterEntryData(name, PickRandomCharacterId());
        Kittens.Add(kitten);
        return kitten;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string PickRandomCharacterId() =>
        ModLibrary.AllCharacters.Count == 0 ? "" : ModLibrary.AllCharacters[Random.Shared.Next(ModLibrary.AllCharacters.Count)].Id;
}

public static class ProfilerUi
{
    /// <summary>The game's items in the main menu bar; the stand-in has none of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DrawMenuItems() { }
}

public static class ImGuiHelper
{
    public static void BeginRegion(ImString label, bool border) => ImGui.Indent(1);
    public static bool BeginRegion(ImString label, ImGuiTreeNodeFlags flags) => ImGui.CollapsingHeader(label, flags) && ImGui.Indent(1);
    public static void EndRegion() => ImGui.Indent(-1);
}
