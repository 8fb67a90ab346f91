/*
 * Show is shared state: the "Characters" item that the Harmony postfix adds to the Mods menu
 * toggles it, and closing the window clears it.
 */
using Brutal.ImGuiApi;
using HarmonyLib;
using KSA;

namespace CharacterManager;

internal static class Window
{
    internal static bool Show;

    internal static void Draw()
    {
        if (!Show) return;
        if (ImGui.Begin("Characters", ref Show)) Options.Draw();
        // Called whatever Begin returns, as ImGui requires.
        ImGui.End();
    }
}

/// <summary>"Mods > Characters" in the KSA menu.</summary>
[HarmonyPatch(typeof(ProfilerUi), "DrawMenuItems")]
internal static class CharactersMenu
{
    private static void Postfix()
    {
        if (!ImGui.BeginMenu("Mods")) return;
        ImGui.MenuItem("Characters", "", ref Window.Show);
        ImGui.EndMenu();
    }
}
