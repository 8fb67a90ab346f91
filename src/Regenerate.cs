/*
 * Counts the roster entries that can be replaced safely and, after two clicks, swaps them for
 * newly created recruits. An entry counts as unused when it is not assigned to a vehicle, not
 * killed and has no missions, and its name is neither a built-in crew name nor a declared crew
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using Brutal.ImGuiApi;
using KSA;

namespace CharacterManager;

/// <summary>Replaces the uncommitted roster entries (never flown, not seated, not on EVA).</summary>
internal static class Regenerate
{
    private static readonly string[] FixedNames = ["Hunter", "Banjo", "Polaris"];

    /// <summary>
    /// Keeps the confirm state between frames: the first click arms, and the second click runs and
    /// disarms.
    /// </summary>
    private static bool _armed;

    internal static List<KittenRosterEntryData> Unused(KittenRosterData roster) => roster.Kittens
        .Where(k => !k.AssignedToVehicle && !k.Kia && k.MissionCount == 0
                    && !FixedNames.Contains(k.Name)
                    && !Catalog.Crew.Any(c => c.name == k.Name)).ToList();

    internal static void Draw()
    {
        // Returns before calling EndRegion when there is no roster or the region is closed.
        if (Universe.KittenRoster is not { } roster || !ImGuiHelper.BeginRegion("Current Game", ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns)) return;
        ImGui.Columns(1);

        var unused = Unused(roster).Count;
        ImGui.TextWrapped($"{roster.Kittens.Count} crew, {unused} unused recruits (never flown, not seated, not on EVA).");
        using (var _ = new ImGuiDisabledScope(unused == 0))
        {
            ImString label = _armed ? $"Click again to replace {unused} recruits" : (ImString) "Regenerate unused recruits";
            if (ImGui.Button(label))
            {
                if (_armed) Run(roster);
                _armed = !_armed;
            }
        }
        ImGuiHelper.EndRegion();
    }

    private static void Run(KittenRosterData roster)
    {
        // Recomputes the list at click time and creates as many entries as it removed, so the
        // roster size stays the same; for example, 5 unused entries give 5 removals and 5
        // CreateKitten calls, each renamed by that method's postfix.
        var remove = Unused(roster);
        foreach (var r in remove) roster.Kittens.Remove(r);
        for (var i = 0; i < remove.Count; i++) roster.CreateKitten();
        Log.Info($"replaced {remove.Count} unused recruits");
    }
}
