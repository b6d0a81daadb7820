/*
 * Tilts the owning player's gameplay camera about its view axis while a wall run is active. A
 * postfix on the player's Update eases a roll value toward a target, and Apply writes that roll on
 * top of the camera's own z angle. Apply records the base angle the first time it tilts, so
 * Restore can put it back.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
internal static class WallCamera
{
    private static readonly FieldInfo cameraField = AccessTools.Field(typeof(GameNetcodeStuff.PlayerControllerB), "gameplayCamera");
    private static Camera camera;
    private static float roll;
    private static float baseRoll;
    private static bool applied;
    internal static void Restore() { if (applied && camera != null) { Vector3 r = camera.transform.localEulerAngles; r.z = baseRoll; camera.transform.localEulerAngles = r; } applied = false; }
    [HarmonyPriority(Priority.Last)] private static void Postfix(GameNetcodeStuff.PlayerControllerB __instance)
    {
        if (!__instance.IsOwner) return;
        // When the camera object changes, the tilt is undone on the old camera and the roll starts
        // again from zero.
        Camera c = cameraField?.GetValue(__instance) as Camera; if (camera != c) { Restore(); camera = c; roll = 0; }
        if (c == null) return;
        var cfg = LethalParkour.Mod; float target = 0;
        // The side is the dot of the player's right with the direction into the wall, so a wall to
        // the right gives positive roll; near zero (below 0.1) it defaults to positive. Tilt is
        // clamped to 0–30 degrees.
        if (WallRun.active && cfg.Enabled.Value) { float side = Vector3.Dot(__instance.transform.right, -WallRun.WallNormal); if (Mathf.Abs(side) < .1f) side = 1; target = Mathf.Sign(side) * Mathf.Clamp(cfg.Tilt.Value, 0, 30); }
        // Exponential smoothing that does not depend on frame rate: at speed 10 and 0.016 s the
        // step is about 0.15 of the gap. Tiny values snap to 0 so Apply can restore the camera.
        roll = Mathf.Lerp(roll, target, 1 - Mathf.Exp(-Mathf.Max(.1f, cfg.TiltSpeed.Value) * Time.deltaTime)); if (Mathf.Abs(roll) < .01f) roll = 0;
    }
    /// <summary>
    /// Recording the base angle only on the first frame keeps the tilt from stacking. DeltaAngle
    /// maps a base of 350 to -10.
    /// </summary>
    internal static void Apply() { if (camera == null) return; if (roll == 0) { Restore(); return; } Vector3 r = camera.transform.localEulerAngles; if (!applied) { baseRoll = Mathf.DeltaAngle(0, r.z); applied = true; } r.z = baseRoll + Mathf.Clamp(roll, -30, 30); camera.transform.localEulerAngles = r; }
}
