/*
 * Checks the rules the jobs rest on by building objects directly where possible. Name pools, the
 * blend tree, layers and the expression brain are created in memory and driven with fixed inputs
 * and time steps. Tests that need loaded mods, settings or a roster call JobTests.Fresh first and
 * then work on the loaded catalog and settings. A private game-member check is reached by
 * reflection.
 */
using System.Numerics;
using CharacterManager;
using HarmonyLib;
using KSA;
using RenderCore;
using RenderCore.Animation;

namespace Ksa.Tests;

/// <summary>The rules the KSA jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Each call makes a new uniquely named temp folder, so tests never share files.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("ksa-rules-").FullName;

    private static string NamesFile()
    {
        var path = Path.Combine(Folder(), "names.txt");
        // Holds a comment line, a blank line, a name with no pool word, Bo listed twice under
        // common, and one name each under other, veteran and special.
        File.WriteAllText(path, "# a comment\n\nAmy\ncommon Bo\ncommon Bo\nother Cy\nveteran Old Vet\nspecial Ace\n");
        return path;
    }

    [Theory]
    [InlineData(null, "Amy|Bo|Cy|Ace")]   // every pool but "veteran"; Bo listed twice counts once
    [InlineData("special,other", "Cy|Ace")]
    [InlineData("special", "Ace")]        // no common names: always the special pool
    public void ANamePoolDrawsOnlyItsPoolsWithTheSurname(string? pools, string names)
    {
        // Load returns null when no names load, hence the "!". Each name gets the surname after a
        // space.
        var pool = NamePool.Load(NamesFile(), "Cat", pools?.Split(','))!;
        // Count is of distinct names, so the duplicate Bo counts once.
        Assert.Equal(names.Split('|').Length, pool.Count);
        // Draws 400 times with a check that reports no name as taken. Subset then requires every
        // drawn name to be one of the expected names.
        var drawn = Enumerable.Range(0, 400).Select(_ => pool.Next(_ => false)!).ToHashSet();
        Assert.Subset(names.Split('|').Select(n => n + " Cat").ToHashSet(), drawn);
    }

    [Fact]
    public void ANamePoolIsNullWithoutNames_ItsNamesAreBareWithoutSurname_AndRunOutWhenAllAreTaken()
    {
        var file = NamesFile();
        Assert.Null(NamePool.Load(file + ".missing", "", null));
        // A pool list that names no pool in the file gives null, just as a missing file does.
        Assert.Null(NamePool.Load(file, "", ["none"]));
        var pool = NamePool.Load(file, "", ["veteran"])!;
        Assert.Equal("Old Vet", pool.Next(_ => false));
        // Once the check reports every name as taken, Next returns null.
        Assert.Null(pool.Next(_ => true));
    }

    [Fact]
    public void ADeclarationCitesOnlyItsOwnModsCharacters()
    {
        var mods = Folder();
        // Alpha gets characters a1 and a2 and Beta gets b1, each declared in an XML file named
        // after its mod.
        foreach (var (mod, ids) in new[] { ("Alpha", "a1 a2"), ("Beta", "b1") })
        {
            Directory.CreateDirectory(Path.Combine(mods, mod));
            File.WriteAllText(Path.Combine(mods, mod, mod + ".xml"), $"<Assets>{string.Concat(ids.Split(' ').Select(id => $"<Character Id=\"{id}\"/>"))}</Assets>");
        }
        File.WriteAllText(Path.Combine(mods, "Alpha", "names.txt"), "Amy\n");
        // Thief and the b1 character entry point at Beta's b1, and Nobody names no character. Only
        // Cap and the a2 entry should survive.
        File.WriteAllText(Path.Combine(mods, "Alpha", Catalog.DeclarationFile), """
            [[crew]]
            name = "Cap"
            character = "a1"
            [[crew]]
            name = "Thief"
            character = "b1"
            [[crew]]
            name = "Nobody"
            [[character]]
            id = "a2"
            name = "Second"
            names = "names.txt"
            [[character]]
            id = "b1"
            name = "Stolen"
            """);
        var log = JobTests.Fresh(mods);
        Assert.Contains("ERROR Alpha/characters.toml: crew 'Thief': 'b1' is not a character of Alpha", log);
        Assert.Contains("ERROR Alpha/characters.toml: 'b1' is not a character of Alpha", log);
        Assert.Equal([("Cap", "a1")], Catalog.Crew.Select(c => (c.name, c.character.Id)));
        Assert.Equal(("Second", true), (Catalog.Find("a2")!.DisplayName, Catalog.Find("a2")!.Names != null));
        // The rejected entry leaves b1 with its id as display name and no name pool.
        Assert.Equal(("b1", false), (Catalog.Find("b1")!.DisplayName, Catalog.Find("b1")!.Names != null));
    }

    [Fact]
    public void AnUnreadableSettingsFileIsLoggedAndTheSettingsStay()
    {
        JobTests.Fresh();
        var settings = Settings.Current;
        File.WriteAllText(JobTests.SettingsFile, "{\"IdleSeconds\":");
        Assert.Contains("CharacterManager.json could not be read; using defaults", KsaGame.Capture(Settings.Load));
        // A failed load keeps the very same instance as Current.
        Assert.Same(settings, Settings.Current);
    }

    [Theory]
    [InlineData("", "Spacecats,Tabbies")]
    [InlineData("Spacecats", "Tabbies")]
    [InlineData("Spacecats,Tabbies", "Spacecats,Tabbies")]   // every mod skipped: the game picks
    public void RecruitsComeFromTheModsNotSkipped(string skipped, string mods)
    {
        JobTests.Fresh();
        // Changes the live set without a reload, so CreateKitten sees it directly. Removing empty
        // entries makes "" skip nothing.
        Settings.Current.SkippedMods.UnionWith(skipped.Split(',', StringSplitOptions.RemoveEmptyEntries));
        var roster = new KittenRosterData();
        // Maps each of 60 new kittens' characters back to its mod, which should give every mod
        // that is not skipped.
        var picked = Enumerable.Range(0, 60).Select(_ => Catalog.Find(roster.CreateKitten().Character)!.ModId).ToHashSet();
        Assert.Equal(mods.Split(',').ToHashSet(), picked);
    }

    private static FaceBlend.Runtime Clip(string id) => new() { Clip = new AnimationAssetRef(id, 2), ClipId = id };

    /// <summary>Expression: panic at -1, a Variance blend of calm and smirk at 0, grin at 1.</summary>
    private static FaceBlend.Layer Face() => new()
    {
        BoneNames = ["JAW", "nose"],
        Root = new()
        {
            Param = 0,
            Children = [(-1, Clip("panic")), (0, new() { Param = 1, Children = [(0, Clip("calm")), (1, Clip("smirk"))] }), (1, Clip("grin"))]
        }
    };

    /// <summary>
    /// Only jaw matches the layer's JAW, so matching ignores case; nose is not in this skeleton and
    /// is passed over.
    /// </summary>
    private static readonly Skeleton Head = new(["root", "jaw"]);

    [Theory]
    [InlineData(-2f, 0.5f, "panic 1")]                        // below the first threshold
    [InlineData(-0.5f, 0.5f, "panic 0.5|calm 0.25|smirk 0.25")]
    [InlineData(0f, 0.25f, "calm 0.75|smirk 0.25")]           // on a threshold: the other side weighs 0
    [InlineData(2f, 0.5f, "grin 1")]                          // above the last threshold
    public void TheBlendTreeWeighsItsClipsByTheInputs(float expression, float variance, string weights)
    {
        var face = Face();
        // Param indexes the inputs: the root reads 0 (expression) and the inner node reads 1
        // (variance). For -0.5 with variance 0.5: panic 0.5, and the 0 node's 0.5 splits into calm
        // 0.25 and smirk 0.25.
        face.Apply(Head, new TransformTRS[2], 1, [expression, variance, 0], shown: true);
        Assert.Equal(weights, string.Join("|", face.Active.Select(a => FormattableString.Invariant($"{a.Clip.ClipId} {a.Weight}"))));
    }

    [Fact]
    public void ALayerPosesOnlyItsBonesAndFadesOutBeforeItStops()
    {
        var face = Face();
        var pose = new TransformTRS[2];
        face.Apply(Head, pose, 1, [1, 0, 0], shown: true);
        Assert.Equal(default, pose[0]);
        Assert.NotEqual(default, pose[1]);
        // A hidden layer keeps its clips while it fades. They are still active after 0.2 s and
        // gone after 0.4 s.
        face.Apply(Head, pose, 0.2f, [1, 0, 0], shown: false);
        Assert.NotEmpty(face.Active);
        face.Apply(Head, pose, 0.2f, [1, 0, 0], shown: false);
        Assert.Empty(face.Active);
    }

    /// <summary>
    /// gee is turned into an upward acceleration in m/s² using standard gravity.
    /// </summary>
    private static ExpressionAI.Inputs Feel(float gee, bool contact = false, bool seated = true) =>
        new() { Seated = seated, Contact = contact, Acceleration = new Vector3(0, gee * 9.80665f, 0) };

    [Theory]
    [InlineData(6.5f, 0f, true)]    // 6.5^4 is over 1500 × tolerance 1
    [InlineData(6.5f, 1f, false)]   // courage 1 tolerates 2250
    public void GLoadBuildsOnlyAboveTheTolerance(float gee, float courage, bool builds)
    {
        var brain = new ExpressionAI.Brain { Courage = courage };
        // 20 steps of 0.1 s give two seconds under a constant load.
        for (var i = 0; i < 20; i++) brain.Update(0.1f, Feel(gee));
        Assert.Equal(builds, brain.GNormalized > 0);
    }

    [Fact]
    public void AFullGLoadPanics_OneGDrainsIt()
    {
        var brain = new ExpressionAI.Brain { Courage = 0 };
        // Ten seconds at 10 g saturate GNormalized at 1, and one second at 1 g below drains it to
        // 0.
        for (var i = 0; i < 100; i++) brain.Update(0.1f, Feel(10));
        Assert.Equal(1f, brain.GNormalized);
        Assert.True(brain.Panic > 0.35f, $"panic {brain.Panic}");
        for (var i = 0; i < 10; i++) brain.Update(0.1f, Feel(1));
        Assert.Equal(0f, brain.GNormalized);
    }

    [Theory]
    [InlineData(false, true)]   // weightless: cheerful
    [InlineData(true, false)]   // contact counts as 1 g, whatever the accelerometer says
    public void WeightlessnessCheersUnlessInContact(bool contact, bool cheers)
    {
        var brain = new ExpressionAI.Brain();
        brain.Update(0.1f, Feel(0, contact));
        Assert.Equal(cheers, brain.Whee > 0);
    }

    [Theory]
    [InlineData(100, 1, true, true, true)]
    [InlineData(0, 1, true, true, false)]     // a failed roll asks for nothing
    [InlineData(100, 4, true, false, false)]  // time warp restarts the wait
    [InlineData(100, 1, false, false, false)] // only seated kittens idle
    public void ACalmSeatedKittenGoesIdleAfterTheIdleSecondsAndRollsForAnAction(int chance, int warp, bool seated, bool idle, bool asks)
    {
        JobTests.Fresh();
        (Settings.Current.IdleSeconds, Settings.Current.IdleChancePercent) = (1, chance);
        KsaGame.Run($"warp {warp}");
        var brain = new ExpressionAI.Brain();
        for (var i = 0; i < 11; i++) brain.Update(0.1f, Feel(1, contact: true, seated));
        KsaGame.Run("warp 1");
        Assert.Equal((idle, asks), (brain.IsIdle, brain.TakeActionRequest()));
    }

    [Theory]
    [InlineData("loco 5 ladder 0 0.5\nframes 12", "ladder")]                 // still under 0.25 s: the climb goes on
    [InlineData("loco 5 ladder 0 0.5\nframes 1\nloco 5 ladder 0 0.4\nframes 1\nloco 5 ladder 0 0.6\nframes 1", "ladder")]
    [InlineData("loco 5 ladder 0 0.5\nframes 1\nloco 5 ladder 0 0.4\nframes 1\nloco 5 ladder 0 1.5\nframes 1", "ladder_down")] // a whole-unit step keeps the direction
    [InlineData("rcs 5 on\nframes 2", "idle_rcs")]                            // out with RCS on: no RCS-on clip
    [InlineData("loco 5 ground 1\nframes 1\nrcs 5 on\nframes 2", "walk_rcs")] // walking: no RCS-on clip
    [InlineData("loco 5 floating\nframes 1\nrcs 5 on\nframes 2", "float_rcs_on")]
    public void AnEvaKittensClipFollowsItsState(string commands, string clip)
    {
        JobTests.Fresh();
        Assert.Contains($"model {clip} at", KsaGame.Run($"new\neva 5\n{commands}\nshow"));
    }

    [Fact]
    public void AFeatureWhoseGameMembersAreMissingIsLoggedOff()
    {
        // Check is not public, so it is fetched by reflection and called with a member list and a
        // feature label. It is false when any member is missing and true when the first member
        // alone is checked.
        var check = AccessTools.Method(typeof(GameMembers), "Check");
        var members = new[] { (typeof(KittenRenderable), "_seated"), (typeof(KittenRenderable), "_gone") };
        var on = true;
        var log = KsaGame.Capture(() => on = (bool)check.Invoke(null, [members, "test features"])!);
        Assert.False(on);
        Assert.Contains("ERROR test features are off: this game version has no KittenRenderable._gone", log);
        Assert.True((bool)check.Invoke(null, [members[..1], "test features"])!);
    }
}
