/*
 * Emote animations and body alignment (src/ParkourAnimation.cs), through the started plugin, the
 * emotes library stand-in and the example's player, whose model carries the bone mapper.
 */
using System.Text.RegularExpressions;
using EmotesAPI;
using LethalEmotesAPI.ImportV2;
using UnityEngine;
using Xunit;

public class AnimationTests
{
    private static string Emote => CustomEmotesAPI.localMapper.currentClipName;
    private static float Yaw(Transform t) => Mathf.DeltaAngle(0, t.rotation.eulerAngles.y);

    [Fact]
    public void SlidePlaysTheSlideEmoteAndItsEndStopsIt()
    {
        Assert.Contains("Registered slide: parkour_slide", Scene.StartLog);
        Assert.Contains("Registered wall run: parkour_wallrun_left", Scene.StartLog);
        Assert.Contains("Registered wall run: parkour_wallrun_right", Scene.StartLog);
        using var s = new Scene();
        s.StartSlide(10);
        Assert.Equal("parkour_slide", Emote);
        s.Step(2);
        Assert.Null(Emote);
    }

    /// <summary>The wall is on the right of the travel; the invert option swaps the pose.</summary>
    [Theory]
    [InlineData(false, "parkour_wallrun_right")]
    [InlineData(true, "parkour_wallrun_left")]
    public void WallRunPlaysThePoseOfTheWallsSide(bool invert, string pose)
    {
        using var s = new Scene();
        using (Scene.Set("Animations", "WallRunInvertSide", invert)) s.StartRun(20);
        Assert.Equal(pose, Emote);
        s.Step(5);
        Assert.Null(Emote);
    }

    [Fact]
    public void HipsFaceTheTravelWhileThePlayerLooksAway()
    {
        using var s = new Scene();
        s.StartRun(20); s.Host.Turn(30); s.Step(10, "W", "Q");
        Assert.Contains("Wall constraint alignment", s.Log);
        Assert.Equal(30, Yaw(s.Player.transform), 1);
        Assert.Equal(0, Yaw(s.Host.Hips), 1);
    }

    [Fact]
    public void AnotherEmoteThatReplacedTheSlideIsNotStopped()
    {
        using var s = new Scene();
        EmoteImporter.ImportEmote(new CustomEmoteParams { internalName = "wave" });
        s.StartSlide(10);
        CustomEmotesAPI.PlayAnimation("wave"); s.Step(2);
        Assert.Equal("wave", Emote);
    }

    /// <summary>
    /// Animations turned off, or no bundle (with one warning): no emote plays and the slide goes on.
    /// </summary>
    [Theory]
    [InlineData("[Animations]\nEnabled = false\n", true)]
    [InlineData("", false)]
    public void WithoutAnimationsTheMovementGoesOn(string settings, bool bundle)
    {
        string output = Scene.RunExample("40 W LeftShift\n10 W LeftShift C\n", settings, bundle);
        Assert.DoesNotContain("Registered", output);
        Assert.Contains("Slide: started", output);
        Assert.Contains("crouch=True height=0.85", output);
        Assert.Contains("emote=-", output);
        Assert.DoesNotContain("emote=parkour", output);
        Assert.Equal(bundle ? 0 : 1, Regex.Matches(output, @"\[Warning:LethalParkour.EmotesAPI\] API animation disabled").Count);
    }
}
