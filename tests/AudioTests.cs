/*
 * The plugin's sounds (src/ParkourAudio.cs), heard as the audio stand-in's "[audio]" lines: the
 * rush loop lasts as long as a surge or the plugin, and [Audio] Enabled = false silences
 * everything. The jump cue of a wall jump is heard in WallRunTests.
 */
using System.Text.RegularExpressions;
using Xunit;

public class AudioTests
{
    [Fact]
    public void RushLoopPlaysForTheSurgeAndStopsAtItsEnd()
    {
        using var s = new Scene();
        using var duration = Scene.Set("Adrenaline", "Duration", 1f);
        s.Host.Enemy(0, -10, "beast"); s.Step(1); s.Host.Bite(); s.Step(30);
        Assert.Single(Regex.Matches(s.Log, @"\[audio\] loop parkour_rush"));
        Assert.DoesNotContain("[audio] stop", s.Log);
        s.Step(40);
        Assert.Contains("[audio] stop parkour_rush", s.Log);
    }

    [Fact]
    public void AudioOffPlaysNothing()
    {
        using var s = new Scene();
        using var off = Scene.Set("Audio", "Enabled", false);
        s.StartRun(20); s.Step(1, "W", "Q", "Space");
        s.Host.Enemy(0, -10, "beast"); s.Host.Bite(); s.Step(30);
        Assert.True(Adrenaline.AudioRushing);
        Assert.DoesNotContain("[audio]", s.Log);
    }

    [Fact]
    public void DestroyingThePluginStopsTheLoop()
    {
        string output = Scene.RunExample("enemy 0 10 beast\n30 W\n");
        Assert.EndsWith("[audio] stop parkour_rush", output.TrimEnd());
    }
}
