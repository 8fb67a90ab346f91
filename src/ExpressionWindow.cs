/*
 * Draws an ImGui window that picks the face mode, edits the idle and manual face values, and shows
 * what each live face blend is doing. Draw depends on Show, which both the window's close button
 * and the Mods menu item write through ref. Controls runs only while at least one face blend is
 * registered. Mode and idle changes go to Settings.Current and are saved at once, while the manual
 * sliders write straight into FaceBlend's static fields. Readout then runs once per live
 * processor, after the dead weak references are pruned.
 */
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using HarmonyLib;


namespace CharacterManager;


// A window for the face: the game's own expressions, manual sliders, or KSP mode, where KSP's
// face clips are driven by what the Kerbal is going through (g-force, speed, spin, jetpack use).
// Also shows what each face blend is doing.
internal static class ExpressionWindow
{
    internal static bool Show;


    internal static void Draw()
    {
        if (!Show)
            return;
        // When the window is collapsed, Begin returns false, but End must still pair it, so it is
        // called before returning.
        if (!ImGui.Begin("Expression", ref Show))
        {
            ImGui.End();
            return;
        }
        if (FaceBlend.ByExpressions.Count == 0)
            ImGui.TextWrapped("No character has a face blend (a mod declares one in its CharacterManager.xml).");
        else
            Controls();
        ImGui.End();
    }


    private static void Controls()
    {
        var settings = Settings.Current;
        var mode = settings.FaceMode;
        ImGui.Text("Face");
        if (ImGui.RadioButton("Game's own###faceOff", mode == FaceMode.Off))
            mode = FaceMode.Off;
        ImGui.SameLine();
        if (ImGui.RadioButton("Sliders###faceManual", mode == FaceMode.Manual))
            mode = FaceMode.Manual;
        ImGui.SameLine();
        if (ImGui.RadioButton("Like KSP###faceKsp", mode == FaceMode.Ksp))
            mode = FaceMode.Ksp;
        // The settings are saved only on the frame a radio button changed the mode, not every
        // frame.
        if (mode != settings.FaceMode)
        {
            settings.FaceMode = mode;
            Settings.Save();
        }
        // IsItemHovered checks the last item drawn, so this tooltip shows over the "Like KSP"
        // button only.
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Game's own: the game's face expressions.\n" +
                             "Sliders: KSP's face clips, with the values set here.\n" +
                             "Like KSP: KSP's face clips, driven by what the Kerbal is going through " +
                             "(weightlessness, speed, spin, jetpack),\n" +
                             "and a seated Kerbal's idle clips on KSP's schedule.");
        ImGui.Separator();

        // How often, and with what chance, an idle clip takes over. Only the KSP mode uses them.
        ImGui.BeginDisabled(mode != FaceMode.Ksp);
        var idleSeconds = settings.IdleSeconds;
        var idleChance = settings.IdleChancePercent;
        // The non-short-circuit | draws both sliders every frame; with || the second would be
        // skipped on a frame the first changed. Both values are then written back together.
        if (ImGui.SliderFloat("Idle check every (s)###idleSeconds", ref idleSeconds, 0.5f, 10f) | ImGui.SliderInt("Idle chance (%)###idleChance", ref idleChance, 0, 100))
        {
            settings.IdleSeconds = idleSeconds;
            settings.IdleChancePercent = idleChance;
            Settings.Save();
        }
        // This tooltip belongs to the idle chance slider, the last item drawn.
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("A seated Kerbal who stays calm checks this often whether to play an idle clip, with this chance.\n" +
                             "KSP: every 10 s, 10 %. Idle clips wait while time warp is on.");
        ImGui.EndDisabled();
        ImGui.Separator();

        ImGui.BeginDisabled(mode != FaceMode.Manual);
        ImGui.SliderFloat("Expression###faceExpression", ref FaceBlend.Expression, -1f, 1f);
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("KSP's expression: -1 panic, -0.3 sad, 0 calm, 0.3..0.6 happy, 1 excited.");
        ImGui.Checkbox("Variances wander like in KSP###faceWander", ref FaceBlend.Wander);
        // This is nested in the outer disabled block, so the variance sliders are greyed out
        // unless the mode is Manual and Wander is unchecked.
        ImGui.BeginDisabled(FaceBlend.Wander);
        ImGui.SliderFloat("Variance###faceVariance", ref FaceBlend.Variance, 0f, 1f);
        ImGui.SliderFloat("Secondary variance###faceSecondary", ref FaceBlend.SecondaryVariance, 0f, 1f);
        ImGui.EndDisabled();
        ImGui.EndDisabled();

        // Prune the dead ones, read what the live ones are doing.
        FaceBlend.All.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var weak in FaceBlend.All)
            if (weak.TryGetTarget(out var blend))
                Readout(blend);
    }


    /// <summary>
    /// One collapsible block per live face blend. When TryGetInputs yields null, the speed and
    /// g-force lines are left out.
    /// </summary>
    private static void Readout(FaceBlend.Processor face)
    {
        var brain = face.Brain;
        // The bool result is ignored; inputs can come back null, and Readout checks that further
        // down.
        ExpressionAI.TryGetInputs(face.Owner, out var inputs);

        // The text after ### is the ImGui ID, built from the processor's hash code. This keeps two
        // headers apart even when their visible names match, such as two placeholder names.
        if (!ImGui.CollapsingHeader($"{(brain.Kitten.Length > 0 ? brain.Kitten : "(not seated or on EVA yet)")}" +
                                    $"{(inputs is { Seated: true } ? " (seat)" : "")}###face{face.GetHashCode()}",
                                    ImGuiTreeNodeFlags.DefaultOpen))
            return;

        ImGui.Text($"expression {brain.Expression,6:0.00}   whee {brain.Whee:0.00}   panic {brain.Panic:0.00}   " +
                   $"{(brain.IsIdle ? "idle" : "")}");
        ImGui.Text($"courage {brain.Courage:0.00}  stupidity {brain.Stupidity:0.00}" +
                   $"{(brain.Badass ? "  badass" : "")}");
        if (inputs is not null)
        {
            ImGui.Text($"speed {inputs.Speed:0.0} m/s (surface {inputs.SurfaceSpeed:0.0})  " +
                       $"climb {inputs.VerticalSpeed:0.0}  height {inputs.RadarAltitude:0}");
            ImGui.Text($"g-force {inputs.Gee:0.00} (smoothed {brain.Gee:0.00})  " +
                       $"G-LOC {brain.GNormalized * 100:0}%  spin {inputs.Rates:0.00} rad/s" +
                       $"{(inputs.Jetpack ? "  RCS on" : "")}");
        }
        // Lists the five heaviest active face clips, with the weight as a whole percent
        // right-aligned in five characters, so 0.25 prints as "   25%". A null clip id prints as
        // blank.
        foreach (var (runtime, weight) in face.Face.Active.OrderByDescending(a => a.Weight).Take(5))
            ImGui.Text($"{weight * 100,5:0}%  {runtime.ClipId ?? ""}");
        // The head block is skipped when there is no head or no head clip is active.
        if (face.Head is { } head && head.Active.Count > 0)
        {
            ImGui.Text("head:");
            foreach (var (runtime, weight) in head.Active.OrderByDescending(a => a.Weight).Take(3))
                ImGui.Text($"{weight * 100,5:0}%  {runtime.ClipId ?? ""}");
        }
    }
}


// Adds a Mods menu with the Expression window's item to the menu items ProfilerUi.DrawMenuItems draws.
[HarmonyPatch(typeof(KSA.ProfilerUi), nameof(KSA.ProfilerUi.DrawMenuItems))]
internal static class ExpressionMenu
{
    private static void Postfix()
    {
        if (!ImGui.BeginMenu("Mods", true))
            return;
        // Passing Show by ref makes the menu item toggle the window directly.
        ImGui.MenuItem("Expression", "", ref ExpressionWindow.Show);
        ImGui.EndMenu();
    }
}
