/*
 * Mantle (src/WallRun.cs: TryMantle, BeforeJump and the mantle frames), through the started plugin
 * and the example's scene: the player walks up to an obstacle and presses Space.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class MantleTests
{
    [Fact]
    public void MantleClimbsOntoTheCrate()
    {
        using var s = new Scene();
        s.Host.Turn(180); s.Step(20, "W"); s.Step(1, "Space");
        Assert.Contains("Mantle: started over Crate", s.Log);
        Assert.True(s.Player.isCrouching);
        s.Step(40);
        Assert.Contains("Mantle: completed on landing", s.Log);
        Assert.Equal(1, s.Position.y, 2);
        Assert.InRange(s.Position.z, -3, -2);
        Assert.False(s.Player.isCrouching);
    }

    /// <summary>
    /// Nothing in reach; the tall wall, higher than MaxHeight; a fence at the edge of a drop, with
    /// nothing to land on. Each is refused with its reason, and the game's jump goes through.
    /// </summary>
    [Theory]
    [InlineData("nothing", "no obstacle detected")]
    [InlineData("wall", "forward clearance blocked")]
    [InlineData("fence", "no safe landing beyond Fence")]
    public void RefusedMantleLetsTheJumpThrough(string obstacle, string reason)
    {
        using var s = new Scene();
        if (obstacle == "wall") s.Player.transform.position = new Vector3(0, 0, 10);
        if (obstacle == "fence")
        {
            s.Host.Box("Ledge", new Vector3(95, 0, -10), new Vector3(105, 5, 0));
            s.Host.Box("Fence", new Vector3(95, 5, 0), new Vector3(105, 6, .1f));
            s.Player.transform.position = new Vector3(100, 5, -1); s.Host.Turn(-90);
        }
        s.Host.Turn(90); s.Step(20, "W"); s.Step(1, "Space");
        Assert.Contains("Mantle: " + reason, s.Log);
        Assert.False(WallRun.ParkourMoving);
        s.Step(10);
        Assert.True(s.Player.fallValue > 0);
        Assert.False(s.Player.thisController.isGrounded);
    }

    /// <summary>A jump from any binding, through the game's Jump_performed, starts the mantle in its place.</summary>
    [Fact]
    public void JumpIsSuppressedWhileAMantleStartsAndRuns()
    {
        using var s = new Scene();
        s.Host.Turn(180); s.Step(20, "W");
        s.Player.Jump_performed(default);
        Assert.Equal(3, WallRun.AnimationState);
        Assert.True(s.Player.fallValue < GameNetcodeStuff.PlayerControllerB.JumpForce);
        s.Step(10);
        Assert.Equal(3, WallRun.AnimationState);
        Assert.False(WallRun.BeforeJump(s.Player));
    }

    /// <summary>With the mantle on another key, a jump during the climb is suppressed all the same.</summary>
    [Fact]
    public void JumpIsSuppressedWhileMantlingOnAnotherKey()
    {
        using var s = new Scene();
        using var key = Scene.Set("Controls", "MantleKey", Key.E);
        s.Host.Turn(180); s.Step(20, "W"); s.Step(1, "E");
        Assert.Equal(3, WallRun.AnimationState);
        Assert.False(WallRun.BeforeJump(s.Player));
    }
}
