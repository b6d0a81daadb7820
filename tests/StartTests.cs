/*
 * The start (issue: build and start): the plugin binds every setting into its file and finds both
 * hooks, and a setting changed in the file is the one the next start uses.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartWritesEverySectionAndFindsBothHooks()
    {
        string log = Scene.StartLog, settings = File.ReadAllText(Path.Combine("BepInEx", "config", "belratra.lethalparkour.cfg"));
        foreach (string section in new[] { "Movement", "Sliding", "WallRun", "Controls", "Mantle", "Camera", "Adrenaline", "Audio" }) Assert.Contains("[" + section + "]", settings);
        Assert.Contains("Mantle jump hook found: True", log);
        Assert.Contains("loaded; crouch hook found: True", log);
    }

    [Fact]
    public void ASettingChangedInTheFileIsUsedAtTheNextStart()
    {
        string output = Scene.RunExample("70 W\n1 W Space\n60 W E\n", "[Controls]\nWallRunKey = E\n[Movement]\nSpeed = 12\n");
        Assert.Contains("Started: Wall", output);
        Assert.Contains("speed=12.00", output);
    }
}
