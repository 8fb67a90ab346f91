/*
 * Plays each job end to end through KsaGame console commands on the example mods, then checks the
 * returned log, the GUI frame dumps or the live roster and settings. Every test first calls Fresh,
 * which restarts the game with a chosen mods folder and default settings, so no state carries over
 * from earlier tests. RuleTests reuses Fresh, WriteSettings and SettingsFile. Last cuts a
 * multi-frame dump down to its final frame, so checks see the state after every command in the
 * run.
 */
using System.Text.RegularExpressions;
using CharacterManager;
using HarmonyLib;
using KSA;

namespace Ksa.Tests;

/// <summary>One test a KSA job of shared/JOBS.md, played as the player does on examples/ksa-mods;
/// kitten 5 of a new roster is the declared crew Captain Stripes, a tabby.</summary>
public class JobTests
{
    /// <summary>
    /// Anchored only at the start, so callers append "$" to match a whole name, or " - tabby," to
    /// match inside a recruit line.
    /// </summary>
    internal const string TabbyName = "^(Marmalade|Biscuit|Pumpkin|Toffee|Rusty|Saffron|Clementine|Paprika|Cinnamon|Nutmeg|Sir Whiskerton) Tabbyson";
    /// <summary>
    /// The file that WriteSettings writes and Settings.Load reads; tests also read it to check what
    /// the windows saved.
    /// </summary>
    internal static string SettingsFile => Path.Combine(KsaGame.Documents, "CharacterManager.json");

    /// <summary>The folder's mods loaded again, default settings, no window open, nothing hovered, and
    /// the faces of earlier tests' kittens collected so that the readout shows only this test's.</summary>
    internal static string Fresh(string? mods = null)
    {
        // "new" runs before the forced collection, so the previous game's objects are already
        // unreachable and their finalizers have run before the mods load again.
        KsaGame.Run("new");
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // A null mods folder means the shipped examples. The returned text is what loading logged,
        // and K2 and the rule tests search it for ERROR lines.
        var log = KsaGame.Start(mods ?? KsaGame.Examples);
        // An empty JSON object gives all defaults and replaces whatever an earlier test saved.
        WriteSettings("{}");
        Window.Show = ExpressionWindow.Show = false;
        (FaceBlend.Wander, FaceBlend.Expression, FaceBlend.Variance) = (true, 0, 0.5f);
        // A hover command with no target is how the state ends with nothing hovered. warp 1 undoes
        // a time warp an earlier test may have left on.
        KsaGame.Run("hover\nwarp 1");
        return log;
    }

    internal static void WriteSettings(string json)
    {
        File.WriteAllText(SettingsFile, json);
        // Reloads at once, so Settings.Current matches the JSON as soon as this returns.
        Settings.Load();
    }

    /// <summary>
    /// Every call makes a new uniquely named temp folder. Fresh pointed at one loads no mods, and
    /// K2 fills one with a copy of the examples.
    /// </summary>
    internal static string Empty() => Directory.CreateTempSubdirectory("ksa-no-mods-").FullName;

    /// <summary>
    /// Keeps the text from the last "--- frame" marker to the end. With no marker, LastIndexOf
    /// returns -1, and turning -1 into an Index throws.
    /// </summary>
    private static string Last(string frames) => frames[frames.LastIndexOf("--- frame", StringComparison.Ordinal)..];

    [Fact]
    public void K1_InitReadsTheSettingsAndAppliesEveryPatchClass()
    {
        Fresh();
        // Removes the patches that Fresh's start applied, so the count below sees only what this
        // Init call patches again.
        new Harmony(CharacterManagerMod.Id).UnpatchAll(CharacterManagerMod.Id);
        // Written without a reload, so Init must read the file itself; the FaceMode value 2 has to
        // come back as FaceMode.Ksp.
        File.WriteAllText(SettingsFile, """{"SkippedMods":["Tabbies"],"FaceMode":2,"IdleSeconds":4,"IdleChancePercent":30,"RcsPuffsAtJetpack":false}""");
        Assert.DoesNotContain("ERROR", KsaGame.Capture(new CharacterManagerMod().Init));
        var s = Settings.Current;
        Assert.Equal(("Tabbies", FaceMode.Ksp, 4f, 30, false), (string.Join(",", s.SkippedMods), s.FaceMode, s.IdleSeconds, s.IdleChancePercent, s.RcsPuffsAtJetpack));
        // Counts every type that carries HarmonyPatch, inherited attributes included.
        var classes = typeof(CharacterManagerMod).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), true));
        // Takes the prefixes and postfixes this mod owns on every patched method and counts their
        // distinct declaring classes. Equality means every patch class applied at least one of
        // them.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i!.Prefixes.Concat(i.Postfixes)).Where(p => p.owner == CharacterManagerMod.Id)
            .Select(p => p.PatchMethod.DeclaringType).Distinct().Count();
        Assert.Equal(classes, applied);
    }

    [Fact]
    public void K2_TheCatalogLogsEveryModsCharactersAndDeclarations_ABadFileOnlySkipsItself()
    {
        var log = Fresh();
        Assert.DoesNotContain("ERROR", log);
        Assert.Contains("5 characters: nova (Spacecats, named), comet (Spacecats), tabby (Tabbies, named), ginger (Tabbies, named), calico (Tabbies)", log);
        Assert.Contains("fixed crew: Commander Nova (nova), Captain Stripes (tabby)", log);
        Assert.Contains("tabby_ground: 2 idle actions, ladder idle, ladder down, 4 RCS clips, RCS on, RCS off", log);
        Assert.Contains("tabby_face: face blend of 5 bones, head blend of 2", log);
        Assert.Contains("tabby_mmu: jetpack arm extend clip, floating clip, floating RCS toggles", log);
        Assert.Contains("tabby_jetpack: 2 RCS puff positions", log);

        // The broken files below go into this copy, so the shared examples folder stays intact.
        var mods = Empty();
        foreach (var file in Directory.GetFiles(KsaGame.Examples, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(mods, Path.GetRelativePath(KsaGame.Examples, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        // An unclosed table header breaks the TOML, and an unclosed element breaks the XML. Each
        // file should then be logged and skipped while the Tabbies files still load.
        File.AppendAllText(Path.Combine(mods, "Spacecats", "characters.toml"), "[[crew");
        File.WriteAllText(Path.Combine(mods, "Spacecats", "CharacterManager.xml"), "<Assets><CharacterGroundAnimations Id=\"x\">");
        log = Fresh(mods);
        Assert.Contains("ERROR Spacecats/characters.toml could not be read", log);
        Assert.Contains("ERROR Spacecats/CharacterManager.xml could not be read", log);
        // Commander Nova was declared in the broken Spacecats file, so only the Tabbies crew is
        // left.
        Assert.Contains("fixed crew: Captain Stripes (tabby)", log);
        Assert.Contains("tabby_ground: 2 idle actions", log);
    }

    [Fact]
    public void K3_TheCharactersWindowSkipsAnUntickedModAndSavesIt()
    {
        Fresh(Empty());
        Assert.Contains("No characters found yet.", KsaGame.Run("click Mods > Characters"));

        Fresh();
        // The pattern captures the label of each checkbox row, ticked or not, and the list must
        // contain exactly the two example mods.
        Assert.Equal(["Spacecats (2 characters)", "Tabbies (3 characters)"],
            Regex.Matches(KsaGame.Run("click Mods > Characters"), @"^ *\[[x ]\] (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value.TrimEnd()));
        // Hover and click go in one run, so the final frame shows both the unticked box and the
        // tooltip.
        var gui = KsaGame.Run("hover Spacecats (2 characters)\nclick Spacecats (2 characters)");
        Assert.Contains("[ ] Spacecats (2 characters)", Last(gui));
        Assert.Contains("tooltip: Select from which mods to pull characters from.", Last(gui));
        // The skipped mod is written to the settings file straight away, with no separate save
        // step.
        Assert.Contains("\"Spacecats\"", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void K4_RegenerateReplacesTheUnusedRecruitsOnTheSecondClick()
    {
        Fresh();
        // The first Regenerate click only arms the button, which then asks for a second click.
        // With 6 of the 10 kittens seated, 10 − 6 = 4 recruits are to be replaced.
        KsaGame.Run("new\nseat 6\nclick Mods > Characters\nclick Regenerate unused recruits");
        var before = Universe.KittenRoster!.Kittens.ToList();
        Assert.Contains("replaced 4 unused recruits", KsaGame.Run("click Click again to replace 4 recruits"));
        var after = Universe.KittenRoster.Kittens;
        // The six seated kittens stay in order, the roster stays at ten, and none of the last four
        // is an old kitten.
        Assert.Equal(before.Take(6), after.Take(6));
        Assert.Equal(10, after.Count);
        Assert.DoesNotContain(after.Skip(6), before.Contains);
    }

    [Fact]
    public void K5_ANewRosterHasTheDeclaredCrewAfterTheFixedCrewAndRecruitsOfTickedMods()
    {
        Fresh();
        // Spacecats is unticked before the new game, so Commander Nova is missing and Captain
        // Stripes comes right after the three fixed crew.
        KsaGame.Run("click Mods > Characters\nclick Spacecats (2 characters)\nnew");
        var kittens = Universe.KittenRoster!.Kittens;
        Assert.Equal(["Hunter", "Banjo", "Polaris", "Captain Stripes"], kittens.Take(4).Select(k => k.Name));
        // calico maps to an empty pattern, which matches any name. Any other character, Spacecats
        // ones included, gets "^$", which no non-empty name matches, so a recruit from an unticked
        // mod fails the check.
        Assert.All(kittens.Skip(4), k => Assert.True(Regex.IsMatch(k.Name, k.Character switch
        {
            "tabby" => TabbyName + "$", "ginger" => "^(Rusty|Saffron|Clementine|Paprika|Cinnamon|Nutmeg|Sir Whiskerton)$", "calico" => "", _ => "^$"
        }), $"{k.Name} - {k.Character}"));
    }

    [Fact]
    public void K6_ALaterRecruitIsNamedFromItsCharactersList()
    {
        Fresh();
        KsaGame.Run("new");
        // Recruits up to 80 kittens and keeps the first tabby line; First throws if none of them
        // is a tabby.
        var line = Enumerable.Range(0, 80).Select(_ => KsaGame.Run("recruit")).First(l => l.Contains(" - tabby,"));
        // Drops the text up to the first ". ", so the name starts the string where TabbyName is
        // anchored.
        Assert.Matches(TabbyName + " - tabby,", line[(line.IndexOf(". ", StringComparison.Ordinal) + 2)..]);
    }

    [Fact]
    public void K7_TheExpressionWindowSavesModeAndIdleValuesAndShowsAReadoutPerFace()
    {
        Fresh(Empty());
        Assert.Contains("No character has a face blend", KsaGame.Run("click Mods > Expression"));

        Fresh();
        // Last keeps only the final frame, taken after every click and setting in the run.
        var gui = Last(KsaGame.Run("new\nseat 5\nclick Mods > Expression\nclick Like KSP\nset Idle check every (s) = 2\nset Idle chance (%) = 40"));
        foreach (var item in new[] { "( ) Game's own", "( ) Sliders", "(*) Like KSP", "Idle check every (s): 2.00", "Idle chance (%): 40",
                     "(disabled) Expression: 0.00", "(disabled) Secondary variance:", "v Captain Stripes (seat)" })
            Assert.Contains(item, gui);
        // A reload from disk must give a new instance holding the same values, which shows that
        // the window wrote them to the file.
        var before = Settings.Current;
        Settings.Load();
        Assert.NotSame(before, Settings.Current);
        Assert.Equal((FaceMode.Ksp, 2f, 40), (Settings.Current.FaceMode, Settings.Current.IdleSeconds, Settings.Current.IdleChancePercent));
    }

    [Fact]
    public void K8_FaceWeightsFollowTheSlidersOrTheBrainOrNothingByMode()
    {
        Fresh();
        // Expression 0.5 sits halfway between the thresholds 0 and 1, so grin gets 50%. The other
        // 50% is split by variance 0.25: calm 0.5 × 0.75 = 37.5% and smirk 0.5 × 0.25 = 12.5%,
        // shown rounded as 38% and 13%.
        KsaGame.Run("new\nseat 5\nclick Mods > Expression\nclick Sliders\nclick Variances wander like in KSP\nset Expression = 0.5\nset Variance = 0.25");
        var sliders = KsaGame.Run("frames");
        Assert.Contains("50%  face_grin", sliders);
        Assert.Contains("38%  face_calm", sliders);
        Assert.Contains("13%  face_smirk", sliders);
        Assert.Contains("50%  head_right", sliders);
        // In FaceMode.Ksp the brain drives the weights, and a calm kitten shows calm but no grin.
        var brain = Last(KsaGame.Run("click Like KSP\nframes 10"));
        Assert.Contains("face_calm", brain);
        Assert.DoesNotContain("face_grin", brain);
        // In the game's own mode the mod writes no face weights, so no percentage lines appear.
        Assert.DoesNotContain("%  face_", Last(KsaGame.Run("click Game's own\nframes 30")));
    }

    [Fact]
    public void K9_ASeatedKittenPlaysItsIdleClipWhenTheBrainAsks_FreeFallCheersIt()
    {
        Fresh();
        // A 0.5 s idle check with a 100% chance makes the idle roll succeed within 40 frames.
        KsaGame.Run("new\nseat 5\nclick Mods > Expression\nclick Like KSP\nset Idle check every (s) = 0.5\nset Idle chance (%) = 100\nframes 40");
        Assert.Matches("Captain Stripes seated: model seated_(stretch|yawn) ", KsaGame.Run("show"));
        // Takes the expression value from the last frame after 60 frames of free fall. It is
        // parsed with the invariant culture, so "." is the decimal mark in any locale.
        var mood = Regex.Match(Last(KsaGame.Run("vehicle 5 0 1000 0 0\nframes 60")), @"expression +([-\d.]+)");
        Assert.True(float.Parse(mood.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 0.5f, mood.Value);
    }

    [Fact]
    public void K10_AnimationExtensionsPlayOnEva()
    {
        Fresh();
        KsaGame.Run("new\neva 5");
        // Each step runs 30 frames and counts as half a second. The first groom or look_around
        // clip must start between 10 and 20.5 s after the kitten goes on EVA.
        var seconds = Enumerable.Range(1, 44).First(i => Regex.IsMatch(KsaGame.Run("frames 30\nshow"), "model (groom|look_around) ")) / 2.0;
        Assert.InRange(seconds, 10, 20.5);
        Assert.Contains("model ladder_idle ", KsaGame.Run("loco 5 ladder 0 0.5\nframes 20\nshow"));
        Assert.Contains("model ladder_down ", KsaGame.Run("loco 5 ladder 0 0.4\nframes 1\nshow"));
        // Turning RCS on while standing must pick the RCS-on clip, the RCS walk and run clips and
        // the extended arm. After 60 more frames the kitten settles into idle_rcs.
        var rcs = KsaGame.Run("loco 5 ground 0\nframes 1\nrcs 5 on\nframes 2\nshow");
        Assert.Contains("model rcs_on ", rcs);
        Assert.Contains("walk walk_rcs/moon_walk_rcs, run run/moon_run_rcs", rcs);
        Assert.Contains("arm arm_extend ", rcs);
        Assert.Contains("model idle_rcs ", KsaGame.Run("frames 60\nshow"));
        Assert.Contains("MMU idle float,", KsaGame.Run("loco 5 floating\nframes 2\nshow"));
    }

    [Fact]
    public void K11_PuffsMoveTheNozzles_TheOriginalsComeBackWhenTheSettingsFileTurnsThemOff()
    {
        Fresh();
        // With RcsPuffsAtJetpack at its default, the nozzles use the tabby_jetpack puff positions.
        // Once the file turns it off, both nozzles are back at their own positions and point
        // straight down.
        Assert.Contains("nozzles nozzle_l at (-0.2, 0.7, -0.35) to (-0.6, 0, -0.8); nozzle_r at (0.2, 0.7, -0.35) to (0, -1, 0)",
            KsaGame.Run("new\neva 5\nframes 1\nshow"));
        WriteSettings("""{"RcsPuffsAtJetpack":false}""");
        Assert.Contains("nozzles nozzle_l at (-0.3, 1, -0.2) to (0, -1, 0); nozzle_r at (0.3, 1, -0.2) to (0, -1, 0)",
            KsaGame.Run("frames 1\nshow"));
    }
}
