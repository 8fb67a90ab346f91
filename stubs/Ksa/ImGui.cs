// Stand-in for the game's ImGui binding: a text ImGui. Each frame's widgets are printed as lines;
// the stand-in's typed commands click, hover or set them by their visible label.
using System.Globalization;
using System.Text;

namespace Brutal.ImGuiApi;

public readonly record struct ImString(string Text)
{
    public static implicit operator ImString(string text) => new(text);
}

[Flags]
public enum ImGuiTreeNodeFlags { DefaultOpen = 1 << 5, SpanAllColumns = 1 << 14 }

public sealed class ImGuiDisabledScope : IDisposable
{
    public ImGuiDisabledScope(bool disabled) => ImGui.BeginDisabled(disabled);
    public void Dispose() => ImGui.EndDisabled();
}

public static class ImGui
{
    private static readonly StringBuilder Lines = new();
    /// <summary>What the user did to a label for the next frame: "" for a click, a slider's value.</summary>
    private static readonly Dictionary<string, string> Actions = [];
    private static readonly Dictionary<string, bool> Open = [];
    private static readonly Stack<bool> Disabled = [];
    private static readonly Stack<string> Menus = [];
    private static int _indent;
    private static string _item = "";
    internal static string? Hovered;

    internal static void Act(string label, string value = "") => Actions[label] = value;

    internal static void NewFrame()
    {
        Lines.Clear();
        (_indent, _item) = (0, "");
    }

    /// <summary>The frame's lines, and the actions that found no enabled item.</summary>
    internal static string EndFrame()
    {
        foreach (var label in Actions.Keys) Line($"(nothing enabled is labelled '{label}')");
        Actions.Clear();
        return Lines.ToString();
    }

    internal static bool Indent(int by) => (_indent += by) >= 0;

    private static string Visible(ImString label) => label.Text.Split("##")[0];

    private static void Line(string text)
    {
        foreach (var line in text.Split('\n'))
            Lines.Append(' ', 2 * _indent).Append(Disabled.Contains(true) ? "(disabled) " : "").AppendLine(line);
    }

    private static bool Take(string item, out string value)
    {
        _item = item;
        value = "";
        return !Disabled.Contains(true) && Actions.Remove(item, out value!);
    }

    private static bool Take(ImString label) => Take(Visible(label), out _);

    internal static bool BeginMainMenuBar() => true;
    internal static void EndMainMenuBar() { }

    /// <summary>
    /// Always returns true and ignores enabled, while ImGui returns true only while the menu is
    /// open.
    /// </summary>
    public static bool BeginMenu(ImString label, bool enabled = true)
    {
        Menus.Push(Visible(label));
        return true;
    }

    public static void EndMenu() => Menus.Pop();

    public static bool MenuItem(ImString label, ImString shortcut, ref bool selected)
    {
        var path = string.Join(" > ", Menus.Reverse().Append(Visible(label)));
        var hit = Take(path, out _);
        if (hit) selected = !selected;
        Line($"menu {path} [{(selected ? "x" : " ")}]");
        return hit;
    }

    /// <summary>
    /// Always returns true while the indent is not negative, and open is never cleared, while ImGui
    /// returns false for a collapsed or clipped window and clears open on its close button.
    /// </summary>
    public static bool Begin(ImString name, ref bool open)
    {
        Line($"== window {Visible(name)} ==");
        return Indent(1);
    }

    public static void End() => Indent(-1);

    public static void Text(ImString text) => Line(text.Text);
    public static void TextWrapped(ImString text) => Line(text.Text);
    public static void Separator() => Line("---");
    /// <summary>
    /// There is no layout here, since every widget prints its own line, while in ImGui SameLine and
    /// Columns place the items that follow.
    /// </summary>
    public static void SameLine() { }
    public static void Columns(int count) { }
    public static void BeginDisabled(bool disabled) => Disabled.Push(disabled);
    public static void EndDisabled() => Disabled.Pop();
    public static bool IsItemHovered() => _item == Hovered;
    public static void SetTooltip(ImString text) => Line("  tooltip: " + text.Text.Replace("\n", "\n           "));

    public static bool CollapsingHeader(ImString label, ImGuiTreeNodeFlags flags)
    {
        var open = Open.GetValueOrDefault(label.Text, flags.HasFlag(ImGuiTreeNodeFlags.DefaultOpen));
        if (Take(label)) open = !open;
        Line($"{(open ? "v" : ">")} {Visible(label)}");
        return Open[label.Text] = open;
    }

    public static bool Checkbox(ImString label, ref bool value)
    {
        var hit = Take(label);
        if (hit) value = !value;
        Line($"[{(value ? "x" : " ")}] {Visible(label)}");
        return hit;
    }

    public static bool RadioButton(ImString label, bool active)
    {
        var hit = Take(label);
        Line($"({(active ? "*" : " ")}) {Visible(label)}");
        return hit;
    }

    public static bool Button(ImString label)
    {
        var hit = Take(label);
        Line($"<{Visible(label)}>");
        return hit;
    }

    public static bool SliderFloat(ImString label, ref float value, float min, float max)
    {
        var hit = Take(Visible(label), out var typed);
        // A typed value is always clamped here, while in ImGui a Ctrl+click typed value may leave
        // the range unless the slider has the AlwaysClamp flag.
        if (hit) value = Math.Clamp(float.Parse(typed, CultureInfo.InvariantCulture), min, max);
        Line($"{Visible(label)}: {value:0.00} ({min}..{max})");
        return hit;
    }

    public static bool SliderInt(ImString label, ref int value, int min, int max)
    {
        var hit = Take(Visible(label), out var typed);
        if (hit) value = Math.Clamp(int.Parse(typed, CultureInfo.InvariantCulture), min, max);
        Line($"{Visible(label)}: {value} ({min}..{max})");
        return hit;
    }
}
