/*
 * Adrenaline surge (src/Adrenaline.cs), through the started plugin and the example's scene: enemies
 * spawned as the example's "enemy" step does, bites as its "bite" step does.
 */
using System;
using UnityEngine;
using Xunit;

/// <summary>
/// Adrenaline.AudioRushing is static and is read after each Step as the sign that a surge is
/// running, so each test builds its own Scene.
/// </summary>
public class AdrenalineTests
{
    /// <summary>Short surges, cooldowns and recovery, so a rule plays out in a few seconds.</summary>
    private static IDisposable[] Quick() => new[] { Scene.Set("Adrenaline", "Duration", 1f), Scene.Set("Adrenaline", "Cooldown", 1f), Scene.Set("Adrenaline", "RecoveryDuration", 1f) };

    /// <summary>
    /// Called from finally, so each Quick scope is disposed even when an assertion throws.
    /// </summary>
    private static void End(IDisposable[] scopes) { foreach (IDisposable d in scopes) d.Dispose(); }

    private static bool Bitten(Scene s)
    {
        // Health goes back to 100 so each bite starts from the same health, and one Step follows
        // because a bite's surge only shows on the next frame.
        s.Player.health = 100; s.Host.Bite(); s.Step(1);
        return Adrenaline.AudioRushing;
    }

    [Fact]
    public void SightingStartsASurgeThatSpeedsUpTheWalk()
    {
        using var s = new Scene();
        s.Step(10, "W");
        float walk = s.Host.Speed;
        s.Host.Enemy(0, 10, "beast"); s.Step(15, "W");
        Assert.True(Adrenaline.AudioRushing);
        // The surge raises walking speed to 1.3 times the speed measured before the enemy
        // appeared, compared to two decimal places.
        Assert.Equal(walk * 1.3f, s.Host.Speed, 2);
    }

    [Fact]
    public void BiteStartsASurgeOnTheNextFrame()
    {
        using var s = new Scene();
        // The enemy is placed out of view, where it starts no surge by sight, so only the bite can
        // start one; 80 is 100 less the 20 of EnemyAI.Damage.
        s.Host.Enemy(0, -10, "beast"); s.Step(1);
        s.Host.Bite();
        Assert.Equal(80, s.Player.health);
        Assert.False(Adrenaline.AudioRushing);
        s.Step(1);
        Assert.True(Adrenaline.AudioRushing);
    }

    [Fact]
    public void CrashFollowsASurgeSpentMoving()
    {
        using var s = new Scene();
        s.Host.Enemy(0, 10, "beast"); s.Step(30, "W");
        s.Host.Turn(-90); s.Step(720, "W", "LeftShift");
        Assert.False(Adrenaline.AudioRushing);
        s.Step(30, "W", "LeftShift");
        // During the crash the sprint runs at 8, four fifths of the 10 it reaches once the crash
        // is over.
        Assert.Equal(8, s.Host.Speed, 2);
        // The meter is refilled so that the sprint, which needs more than 0.01 of it, can go on
        // for the 300 frames.
        s.Player.sprintMeter = 1; s.Step(300, "W", "LeftShift");
        Assert.Equal(10, s.Host.Speed, 2);
    }

    /// <summary>Passive creatures, a calm hoarding bug, an enemy behind the wall or out of view start nothing.</summary>
    [Theory]
    [InlineData("manticoil", 0, 10, 0, false)]
    [InlineData("Hoarding bug", 0, 10, 0, false)]
    [InlineData("Hoarding bug", 0, 10, 2, true)]
    [InlineData("beast", 5, 20, 0, false)]
    [InlineData("beast", 0, -10, 0, false)]
    public void OnlyAHostileEnemyInSightStartsASurge(string name, float x, float z, int state, bool surge)
    {
        using var s = new Scene();
        // Each case places the enemy at x, z, sets its behaviour state and gives it 20 frames to
        // be seen; by the summary's order the cases are a passive creature, a calm hoarding bug, a
        // hoarding bug in state 2 that counts as hostile, an enemy behind the wall and one out of
        // view.
        s.Host.Enemy(x, z, name).currentBehaviourStateIndex = state; s.Step(20);
        Assert.Equal(surge, Adrenaline.AudioRushing);
    }

    [Fact]
    public void AnEnemyStillInViewStartsNoSecondSurge()
    {
        using var s = new Scene();
        var quick = Quick();
        try
        {
            s.Host.Enemy(0, 10, "beast"); s.Step(20);
            Assert.True(Adrenaline.AudioRushing);
            // With a 1 s surge, 150 frames end it while the enemy is still in view, and that same
            // sighting does not start another.
            s.Step(150);
            Assert.False(Adrenaline.AudioRushing);
            // Turning away and back makes the enemy a new sighting, which starts a surge again.
            s.Host.Turn(180); s.Step(20); s.Host.Turn(180); s.Step(20);
            Assert.True(Adrenaline.AudioRushing);
        }
        finally { End(quick); }
    }

    [Fact]
    public void CooldownAndTheTwoSurgeLimitWithItsRecovery()
    {
        using var s = new Scene();
        var quick = Quick();
        using var threshold = Scene.Set("Adrenaline", "RecoveryStaminaThreshold", .9f);
        try
        {
            s.Host.Enemy(0, -10, "beast"); s.Step(1);
            Assert.True(Bitten(s));
            // 70 frames after the first bite the surge or its 1 s cooldown is still running, so
            // the bite is refused; 60 more frames end both and the second surge starts.
            s.Step(70);
            Assert.False(Bitten(s));
            s.Step(60);
            Assert.True(Bitten(s));
            // That was the second surge of the limit; with stamina at 0.4, below the 0.9
            // threshold, no bite in the next 250 frames starts a third.
            s.Player.sprintMeter = .4f; s.Step(130);
            Assert.False(Bitten(s));
            s.Step(120);
            Assert.False(Bitten(s));
            // With stamina back above the threshold the 1 s recovery can run, and 70 frames later
            // a bite starts a surge again.
            s.Player.sprintMeter = 1;
            s.Step(70);
            Assert.True(Bitten(s));
        }
        finally { End(quick); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DeathAndTheShipPhaseResetTheSurge(bool death)
    {
        using var s = new Scene();
        s.Host.Enemy(0, -10, "beast"); s.Step(1);
        Assert.True(Bitten(s));
        if (death) s.Player.isPlayerDead = true; else StartOfRound.Instance.inShipPhase = true;
        s.Step(1);
        Assert.False(Adrenaline.AudioRushing);
        // StartOfRound.Instance is shared by every test, so its phase and the player's death are
        // put back before the Scene ends.
        s.Player.isPlayerDead = false; StartOfRound.Instance.inShipPhase = false;
    }

    [Fact]
    public void SurgeFillsStaminaOnAWallAndSavesItAfter()
    {
        using var s = new Scene();
        s.StartRun(10);
        s.Player.sprintMeter = .5f;
        // The enemy comes into view during a wall run begun with half a sprint meter, and the
        // surge fills the meter to nearly 1.
        s.Host.Enemy(-5, 20, "beast"); s.Step(15, "W", "Q");
        Assert.True(WallRun.active);
        Assert.InRange(s.Player.sprintMeter, .99f, 1);
        s.Step(60, "W", "LeftShift");
        float stamina = s.Player.sprintMeter;
        s.Step(60, "W", "LeftShift");
        // Over the second 60 sprinting frames the meter falls by 0.05, checked to three places.
        Assert.Equal(.05f, stamina - s.Player.sprintMeter, 3);
    }
}
