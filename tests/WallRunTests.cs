/*
 * Wall run, wall jump and camera tilt (src/WallRun.cs, src/WallCamera.cs), through the started
 * plugin and the example's scene.
 */
using UnityEngine;
using Xunit;

/// <summary>
/// Tests the wall run, the wall jump and the camera roll by stepping a fresh scene with held keys
/// and checking the log, WallRun's flags, the player's position and stamina, and the camera's z
/// angle. StartRun brings the player up beside the wall, jumps and holds Q. Each test then changes
/// a single thing: a released key, a jump, a setting inside a Scene.Set scope, or a wall collider
/// disabled for a set number of frames.
/// </summary>
public class WallRunTests
{
    /// <summary>
    /// DeltaAngle from 0 turns Unity's 0 to 360 euler z into a signed roll, so 355 reads as -5.
    /// </summary>
    private static float Roll(Scene s) => Mathf.DeltaAngle(0, s.Player.gameplayCamera.transform.localEulerAngles.z);

    [Fact]
    public void RunMovesAlongTheWallAndDrainsStamina()
    {
        using var s = new Scene();
        s.StartRun(60);
        Assert.Contains("Started: Wall", s.Log);
        Assert.True(WallRun.IsWallRunning(s.Player));
        // The player advances along z but stays within 0.9 to 1.11 on x, so the run holds its
        // distance from the wall.
        Assert.InRange(s.Position.z, 12.5f, 15f);
        Assert.InRange(s.Position.x, .9f, 1.11f);
        Assert.InRange(s.Player.sprintMeter, .9f, .95f);
    }

    [Fact]
    public void WallJumpPushesOffTheWallAndPlaysTheCue()
    {
        using var s = new Scene();
        s.StartRun(30);
        float x = s.Position.x;
        s.Step(1, "W", "Q", "Space");
        Assert.Contains("[audio] play parkour_jump", s.Log);
        Assert.False(WallRun.active);
        s.Step(15, "W");
        // In 15 frames x drops by more than 0.7, away from the wall on the positive x side, while
        // y stays above 0.5.
        Assert.True(s.Position.x < x - .7f);
        Assert.True(s.Position.y > .5f);
    }

    [Fact]
    public void TiltRollsTowardTheWallAndRestoresTheCameraRoll()
    {
        using var s = new Scene();
        // A preset roll of 5 degrees checks that the tilt returns to the player's own roll rather
        // than to 0.
        s.Player.gameplayCamera.transform.localEulerAngles = new Vector3(0, 0, 5);
        s.StartRun(40);
        Assert.InRange(Roll(s), 19, 20.1f);
        s.Step(60);
        // Sixty idle frames after the run, the roll is back at 5.
        Assert.InRange(Roll(s), 4.99f, 5.01f);
        s.StartRun(40);
        // Restore called during a run puts the roll back at once.
        WallCamera.Restore();
        Assert.InRange(Roll(s), 4.99f, 5.01f);
    }

    [Fact]
    public void RunEndsOnReleaseAndDurationAndWaitsTheCooldown()
    {
        using var s = new Scene();
        s.StartRun(20);
        s.Step(1, "W");
        Assert.Contains("Ended: key released", s.Log);
        Assert.False(WallRun.active);

        s.StartRun(35);
        // Q held after the jump does not restart the run, and the log shows the cooldown.
        s.Step(1, "W", "Q", "Space"); s.Step(5, "W", "Q");
        Assert.False(WallRun.active);
        Assert.Contains("cooldown=0.", s.Log);

        // A 0.5 s limit is shorter than 45 frames of Q (0.75 s at 60 frames per second), so the
        // limit ends the run.
        using (Scene.Set("Movement", "WallRunMaximumDuration", .5f)) s.StartRun(45);
        Assert.Contains("Ended: duration limit", s.Log);
        Assert.False(WallRun.active);
    }

    [Fact]
    public void NoRunStartsOnTheGroundWhileCrouchingOrWhenTurnedOff()
    {
        using var s = new Scene();
        s.Step(70, "W"); s.Step(30, "W", "Q");
        Assert.Contains("Waiting for jump: controller grounded", s.Log);
        Assert.False(WallRun.active);

        // Jump, crouch with LeftCtrl while in the air, then hold Q.
        s.Step(1, "W", "Space"); s.Step(1, "W", "LeftCtrl"); s.Step(40, "W", "Q");
        Assert.Contains("Rejected: crouching", s.Log);
        Assert.False(WallRun.active);
        // Pressing LeftCtrl again stands up so the next part starts upright.
        s.Step(30, "LeftCtrl");

        using (Scene.Set("Movement", "Enabled", false)) s.StartRun(20);
        Assert.False(WallRun.active);
    }

    /// <summary>
    /// The wall's collider drops out for a moment, as at a seam: under the grace (0.32 s at the
    /// least) the run goes on, past it the run ends.
    /// </summary>
    [Theory]
    [InlineData(10, true)]
    [InlineData(30, false)]
    public void SeamGraceCarriesTheRunOverAMissingWall(int frames, bool kept)
    {
        using var s = new Scene();
        s.StartRun(20);
        // A thin capsule at x 1.75, z 10 overlaps the wall, and the first non-trigger hit is taken
        // as its collider.
        Collider wall = Physics.OverlapCapsule(new Vector3(1.75f, 1, 10), new Vector3(1.75f, 2, 10), .1f, ~0, QueryTriggerInteraction.Ignore)[0];
        wall.enabled = false;
        // The finally block re-enables the collider even if stepping throws. Ten frames (about
        // 0.17 s) stay under the 0.32 s grace, while thirty frames (0.5 s) go past it.
        try { s.Step(frames, "W", "Q"); } finally { wall.enabled = true; }
        s.Step(1, "W", "Q");
        Assert.Equal(kept, WallRun.active);
        Assert.Equal(!kept, s.Log.Contains("Rejected: no valid wall within reach"));
    }
}
