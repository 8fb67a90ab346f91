/*
 * Draws the Characters window body: a collapsible region with a checkbox for each mod that owns
 * characters, followed by the current game's regenerate section. A checked box means the mod is
 * used, and settings are saved only on a frame where a checkbox changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.ImGuiApi;
using KSA;

namespace CharacterManager;

internal static class Options
{
    private const string RosterRegion = "Roster Character Models";

    internal static void Draw()
    {
        if (Catalog.Characters.Count == 0) { ImGui.TextWrapped("No characters found yet."); return; }
        var settings = Settings.Current;
        var changed = false;

        var open = ImGui.CollapsingHeader(RosterRegion, ImGuiTreeNodeFlags.DefaultOpen | ImGuiTreeNodeFlags.SpanAllColumns);
        RosterTooltip();
        if (open)
        {
            ImGuiHelper.BeginRegion(RosterRegion, true);
            ImGui.Columns(1);
            // Groups come out in catalog order, and characters without a mod are grouped under
            // "?".
            foreach (var group in from c in Catalog.Characters group c by c.ModId)
            {
                var on = !settings.SkippedMods.Contains(group.Key);
                // The "###load" suffix keeps the ImGui ID stable while the visible count changes;
                // unchecking passes true to Toggle, which adds the mod to SkippedMods.
                if (ImGui.Checkbox($"{group.Key} ({group.Count()} characters)###load{group.Key}", ref on)) { Toggle(settings.SkippedMods, group.Key, !on); changed = true; }
                RosterTooltip();
            }
            ImGuiHelper.EndRegion();
        }
        Regenerate.Draw();
        if (changed) Settings.Save();
    }

    private static void RosterTooltip() { if (ImGui.IsItemHovered()) ImGui.SetTooltip("Select from which mods to pull characters from. Persists across New Games.\n\"Regenerate unused recruits\" below will pick random characters from selected mods."); }

    private static void Toggle(HashSet<string> set, string id, bool on)
    {
        if (on) set.Add(id); else set.Remove(id);
    }
}
