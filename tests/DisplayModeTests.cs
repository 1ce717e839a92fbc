/*
 * Tests AccDisplayMode.SwitchToBorderless against scratch settings files made by TempIni. Each
 * file gets its own temp folder, so the single backup file can be found there.
 */
using Acc.App.UI.Services;

namespace Acc.Tests;

public class DisplayModeTests
{
    private const string Section = "[/Script/Engine.GameUserSettings]";

    private static string TempIni(params string[] lines)
    {
        // A fresh folder per file keeps each test's backup on its own.
        var dir = Directory.CreateTempSubdirectory("acc-ini-").FullName;
        var path = Path.Combine(dir, "GameUserSettings.ini");
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void SwitchToBorderlessRewritesKeysInPlaceAndAddsMissingOnes()
    {
        // The section holds one key to rewrite, one key to replace and one unrelated key that must
        // survive as the last line.
        var ini = TempIni("[Other]", "A=1", Section, "FullscreenMode=0", "ResolutionSizeX=800", "B=2");

        var (ok, _) = AccDisplayMode.SwitchToBorderless(ini, resolution: (2560, 1440));

        Assert.True(ok);
        var lines = File.ReadAllLines(ini);
        Assert.Equal(new[] { "[Other]", "A=1", Section }, lines[..3]);
        // FullscreenMode=1 is expected six lines below the section header.
        Assert.Equal("FullscreenMode=1", lines[Array.IndexOf(lines, Section) + 6]);
        Assert.Contains("ResolutionSizeX=2560", lines);
        Assert.DoesNotContain("ResolutionSizeX=800", lines);
        Assert.Contains("LastUserConfirmedResolutionSizeY=1440", lines);
        Assert.Contains("PreferredFullscreenMode=1", lines);
        Assert.Equal("B=2", lines[^1]);
        // Exactly one backup matching *.bak-* is expected, and it still holds the old setting.
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(ini)!, "*.bak-*"));
        Assert.Contains("FullscreenMode=0", File.ReadAllLines(backup));
    }

    [Fact]
    public void MissingSectionIsAppendedWithTheKeys()
    {
        var ini = TempIni("[Other]", "A=1");

        AccDisplayMode.SwitchToBorderless(ini, resolution: (1920, 1080));

        var lines = File.ReadAllLines(ini);
        Assert.Equal(Section, lines[2]);
        // Ten lines are the two original lines, the appended header and seven keys.
        Assert.Equal(10, lines.Length);
        Assert.Contains("LastConfirmedFullscreenMode=1", lines);
    }

    [Fact]
    public void MissingFileAnswersFalseWithItsPath()
    {
        // A random folder name ensures that the path does not exist.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "GameUserSettings.ini");

        var (ok, message) = AccDisplayMode.SwitchToBorderless(missing, resolution: (1920, 1080));

        Assert.False(ok);
        Assert.Contains(missing, message);
    }
}
