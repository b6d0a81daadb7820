/*
 * Slide, slide boost and slide jump (src/WallRun.cs), through the started plugin and the
 * example's scene.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Tests sliding, the slide boost and the slide jump by holding keys frame by frame in a fresh
/// scene, then checking the plugin's log lines, its animation state, the controller's height,
/// crouch flag, speed and stamina. Sliding comes from a sprint followed by holding C. The boost is
/// two clicks in quick succession, and pressing Space during a slide gives the slide jump. Settings
/// changed through Scene.Set apply only inside their using scope, so later steps in the same test
/// see the earlier values again.
/// </summary>
public class SlideTests
{
    /// <summary>
    /// Presses Click on two frames three frames apart while W, LeftShift and C stay held, so the
    /// slide continues between the clicks.
    /// </summary>
    private static void DoubleClick(Scene s)
    {
        s.Step(1, "W", "LeftShift", "C", "Click"); s.Step(3, "W", "LeftShift", "C"); s.Step(1, "W", "LeftShift", "C", "Click");
    }

    [Fact]
    public void SlideStartsFromASprintStaysLowSlowsAndEnds()
    {
        using var s = new Scene();
        s.StartSlide(30);
        Assert.Contains("Slide: started at 10.0 m/s", s.Log);
        Assert.Equal(2, WallRun.AnimationState);
        Assert.Equal(.85f, s.Player.thisController.height, 3);
        Assert.True(s.Player.isCrouching);
        // Thirty frames after the 10 m/s start, the speed has fallen to about 9, which shows the
        // slide slows down.
        Assert.InRange(s.Host.Speed, 8.8f, 9.2f);
        s.Step(1, "W");
        Assert.Contains("Slide: ended", s.Log);
        s.Step(2);
        Assert.Equal(2, s.Player.thisController.height, 3);
        Assert.False(s.Player.isCrouching);
    }

    [Fact]
    public void BoostRaisesTheSpeedForItsStaminaCost()
    {
        using var s = new Scene();
        s.StartSlide(10);
        // Values are taken after ten frames of sliding so the boost can be measured as a
        // difference.
        float stamina = s.Player.sprintMeter, speed = s.Host.Speed;
        DoubleClick(s);
        Assert.Contains("Slide: boosted to", s.Log);
        Assert.InRange(s.Host.Speed - speed, 3.8f, 4);
        // The measured stamina cost is 0.14 to 0.15, which BoostIsRefusedWithoutStamina relies on.
        Assert.InRange(stamina - s.Player.sprintMeter, .14f, .15f);
    }

    [Fact]
    public void SlideJumpLeavesTheGroundCarryingTheSpeed()
    {
        using var s = new Scene();
        s.StartSlide(10);
        s.Step(1, "C", "Space");
        Assert.False(WallRun.ParkourMoving);
        s.Step(5);
        Assert.False(s.Player.thisController.isGrounded);
        Assert.True(s.Position.y > .3f);
        Assert.InRange(s.Host.Speed, 2, 6);
        s.Step(20);
        // Twenty idle frames later no input keeps any speed.
        Assert.Equal(0, s.Host.Speed, 3);
    }

    [Fact]
    public void NoSlideWithoutSprintingOrBelowTheMinimumRunSpeed()
    {
        using var s = new Scene();
        s.Step(40, "W"); s.Step(5, "W", "C");
        Assert.Contains("Slide: activation rejected", s.Log);
        Assert.Equal(0, WallRun.AnimationState);
        // A sprint that reaches 10 m/s falls short of a minimum of 12, so no slide starts.
        using (Scene.Set("Sliding", "MinimumRunSpeed", 12f)) s.StartSlide(5);
        Assert.DoesNotContain("Slide: started", s.Log);
    }

    [Fact]
    public void OnePressGivesOneSlide()
    {
        using var s = new Scene();
        // High friction ends the slide while C is still held, and the single "started" match shows
        // that holding C does not start a second slide.
        using (Scene.Set("Sliding", "Friction", 30f)) s.StartSlide(60);
        Assert.Contains("Slide: ended", s.Log);
        Assert.Equal(0, WallRun.AnimationState);
        Assert.Single(Regex.Matches(s.Log, "Slide: started"));
        // Releasing C for five frames and pressing it again starts a new slide.
        s.Step(5, "W", "LeftShift");
        s.Step(1, "W", "LeftShift", "C");
        Assert.Equal(2, WallRun.AnimationState);
    }

    [Fact]
    public void OwnCrouchIsBlockedWhileSlidingAndFreeAfter()
    {
        using var s = new Scene();
        s.StartSlide(5);
        // A direct call to Crouch(false) during the slide leaves the player crouching.
        s.Player.Crouch(false);
        Assert.True(s.Player.isCrouching);
        s.Step(5);
        // Once the slide has ended, LeftCtrl works as usual: the first press crouches and the next
        // press stands up.
        s.Step(1, "LeftCtrl");
        Assert.True(s.Player.isCrouching);
        s.Step(1); s.Step(1, "LeftCtrl");
        Assert.False(s.Player.isCrouching);
    }

    [Fact]
    public void BoostIsRefusedWithoutStamina()
    {
        using var s = new Scene();
        s.StartSlide(10);
        // 0.1 is below the 0.14 to 0.15 cost measured in the boost test.
        s.Player.sprintMeter = .1f;
        float speed = s.Host.Speed;
        DoubleClick(s);
        Assert.Contains("boost rejected", s.Log);
        // With the boost refused, the slide keeps slowing down.
        Assert.True(s.Host.Speed < speed);
        Assert.True(s.Player.sprintMeter < .15f);
    }
}
