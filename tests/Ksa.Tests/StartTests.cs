using System.Text.RegularExpressions;
using CharacterManager;

namespace Ksa.Tests;

public class StartTests
{
    [Fact]
    public void StartLogsTheCatalogAndTheMenuOpensOneCheckboxPerMod()
    {
        var log = KsaGame.Start(KsaGame.Examples);
        Assert.DoesNotContain("ERROR", log);
        Assert.Matches(@"\[CharacterManager\] 5 characters: nova \(Spacecats.*comet \(Spacecats.*tabby \(Tabbies.*ginger \(Tabbies.*calico \(Tabbies", log);

        Window.Show = false;
        var gui = KsaGame.Run("click Mods > Characters");
        Assert.Contains("== window Characters ==", gui);
        Assert.Equal(["Spacecats (2 characters)", "Tabbies (3 characters)"],
            Regex.Matches(gui, @"^ *\[[x ]\] (.*)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value.TrimEnd()));
    }
}
