/*
 * Runs an adrenaline surge for the local player by wrapping the player's per-frame Update. Surges
 * start when a hostile enemy is seen or when a patched enemy collision lowers health. The prefix
 * steps a timed state machine of surge, crash, cooldown and recovery, then scales movement speed
 * for that frame. The postfix or finalizer puts back the saved speed and injury flag, and refunds
 * part of any stamina spent. All state is static and tied to one player, and it resets whenever
 * that player changes, dies, or is in the ship phase, or the feature is turned off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(PlayerControllerB), "Update")]
internal static class Adrenaline
{
    private static readonly FieldInfo camera = AccessTools.Field(typeof(PlayerControllerB), "gameplayCamera");
    private static readonly FieldInfo shipPhase = AccessTools.Field(typeof(StartOfRound), "inShipPhase");
    private static readonly FieldInfo health = AccessTools.Field(typeof(PlayerControllerB), "health");
    private static readonly FieldInfo move = AccessTools.Field(typeof(PlayerControllerB), "movementSpeed");
    private static readonly FieldInfo sprint = AccessTools.Field(typeof(PlayerControllerB), "sprintMeter");
    private static readonly FieldInfo injured = AccessTools.Field(typeof(PlayerControllerB), "criticallyInjured");
    private static readonly FieldInfo controller = AccessTools.Field(typeof(PlayerControllerB), "thisController");
    private static readonly FieldInfo enemies = AccessTools.Field(typeof(RoundManager), "SpawnedEnemies");
    private static readonly FieldInfo dead = AccessTools.Field(typeof(EnemyAI), "isEnemyDead");
    private static readonly FieldInfo type = AccessTools.Field(typeof(EnemyAI), "enemyType");
    private static readonly FieldInfo name = AccessTools.Field(typeof(EnemyType), "enemyName");
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> viewDistance;
    private static ConfigEntry<float> duration;
    private static ConfigEntry<float> speed;
    private static ConfigEntry<float> saving;
    private static ConfigEntry<float> threshold;
    private static ConfigEntry<float> crashTime;
    private static ConfigEntry<float> crashSpeed;
    private static ConfigEntry<float> cooldown;
    private static ConfigEntry<float> recoveryTime;
    private static ConfigEntry<float> recoveryStamina;
    private static PlayerControllerB player;
    /// <summary>
    /// Time stamps compare against Time.time. used and total are the seconds spent moving during a
    /// surge and the surge length, and their ratio decides whether a crash follows.
    /// </summary>
    private static float rushEnd, crashEnd, readyAt, nextScan, used, total, recoveryElapsed;
    /// <summary>
    /// armed stays false after a surge until a scan finds no threat, so one long sighting fires
    /// only once.
    /// </summary>
    private static bool armed = true, rushing, bitePending;
    /// <summary>
    /// At most two surges are allowed before the recovery rule resets this count.
    /// </summary>
    private static int surgeCount;
    private static float currentCrashSpeed = 1f;

    internal static void Init(ConfigFile config)
    {
        enabled = config.Bind("Adrenaline", "Enabled", true);
        viewDistance = config.Bind("Adrenaline", "MaximumSightDistance", 0f, "Zero means no additional distance limit beyond the camera far clip plane.");
        duration = config.Bind("Adrenaline", "Duration", 12f);
        speed = config.Bind("Adrenaline", "SpeedMultiplier", 1.3f);
        saving = config.Bind("Adrenaline", "StaminaSaving", 0.5f);
        threshold = config.Bind("Adrenaline", "UsageThreshold", 0.6f);
        crashTime = config.Bind("Adrenaline", "CrashDuration", 5f);
        crashSpeed = config.Bind("Adrenaline", "CrashSpeedMultiplier", 0.8f);
        cooldown = config.Bind("Adrenaline", "Cooldown", 30f);
        recoveryTime = config.Bind("Adrenaline", "RecoveryDuration", 30f, "Continuous seconds above the recovery stamina threshold after the second surge and exhaustion.");
        recoveryStamina = config.Bind("Adrenaline", "RecoveryStaminaThreshold", 0.5f);
    }

    /// <summary>
    /// Looks the field up by name on each call. A missing field or a non-bool value reads as false.
    /// </summary>
    private static bool Flag(PlayerControllerB p, string field) => AccessTools.Field(typeof(PlayerControllerB), field)?.GetValue(p) is bool value && value;
    private static string EnemyName(EnemyAI e) => type?.GetValue(e) is object t ? (name?.GetValue(t) as string ?? "").ToLowerInvariant() : "";
    private static bool IsBug(EnemyAI e) => e.GetType().Name == "HoarderBugAI" || EnemyName(e).Contains("hoarding bug");
    private static bool IsLizard(EnemyAI e) => e.GetType().Name == "PufferAI" || EnemyName(e).Contains("spore lizard");
    /// <summary>
    /// Uses a parameterless bool IsHoarderBugAngry method if the enemy type has one, and otherwise
    /// checks whether its behaviour state index equals 2.
    /// </summary>
    private static bool Angry(EnemyAI e) => AccessTools.Method(e.GetType(), "IsHoarderBugAngry", Type.EmptyTypes) is MethodInfo f && f.ReturnType == typeof(bool)
        ? (bool)f.Invoke(e, null) : AccessTools.Field(e.GetType(), "currentBehaviourStateIndex")?.GetValue(e) is int i && i == 2;

    /// <summary>
    /// A point counts as seen when it projects inside the viewport between the near and far clip
    /// planes, lies within the optional distance cap, and the ray to it hits nothing but the
    /// player's or the enemy's own colliders.
    /// </summary>
    private static bool Visible(PlayerControllerB p, Camera cam, EnemyAI e, Vector3 point)
    {
        Vector3 viewport = cam.WorldToViewportPoint(point);
        if (viewport.z < cam.nearClipPlane || viewport.z > cam.farClipPlane || viewport.x < 0 || viewport.x > 1 || viewport.y < 0 || viewport.y > 1) return false;
        Vector3 offset = point - cam.transform.position;
        if (viewDistance.Value > 0 && offset.magnitude > viewDistance.Value) return false;
        foreach (RaycastHit hit in Physics.RaycastAll(cam.transform.position, offset.normalized, offset.magnitude, WallRun.Solid, QueryTriggerInteraction.Ignore))
            if (hit.collider != null && !hit.collider.transform.IsChildOf(p.transform) && !hit.collider.transform.IsChildOf(e.transform)) return false;
        return true;
    }

    private static bool Threat(PlayerControllerB p)
    {
        // Returns false if the camera or the spawned enemy list can't be read.
        if (!(camera?.GetValue(p) is Camera cam) || RoundManager.Instance == null || !(enemies?.GetValue(RoundManager.Instance) is IEnumerable list)) return false;
        foreach (object item in list)
        {
            if (!(item is EnemyAI e) || e == null || !e.isActiveAndEnabled || dead != null && dead.GetValue(e) is bool isDead && isDead) continue;
            string name = EnemyName(e);
            // Passive creatures are ignored, and hoarding bugs count only when Angry says so.
            if (name.Contains("manticoil") || name.Contains("roaming locust") || name.Contains("docile locust") || IsLizard(e) || IsBug(e) && !Angry(e)) continue;
            // Tests a point slightly above the enemy's origin first, then the bounds centre of
            // each enabled collider, so a partly hidden enemy still counts.
            if (Visible(p, cam, e, e.transform.position + Vector3.up * .7f)) return true;
            foreach (Collider c in e.GetComponentsInChildren<Collider>()) if (c.enabled && Visible(p, cam, e, c.bounds.center)) return true;
        }
        return false;
    }

    /// <summary>
    /// before is the health read before the collision. A lower health now only marks a pending
    /// trigger, and the next Prefix consumes it under the same gating checks.
    /// </summary>
    internal static void RegisterAttack(PlayerControllerB p, int before)
    {
        if (p != null && p == player)
            if (health?.GetValue(p) is int after && after < before && enabled.Value && surgeCount < 2 && !rushing && Time.time >= readyAt && Time.time >= crashEnd) bitePending = true;
    }

    /// <summary>
    /// Returns -1 when health can't be read. The attack postfix ignores that value.
    /// </summary>
    internal static int Health(PlayerControllerB p) => p != null && health != null && health.GetValue(p) is int value ? value : -1;
    internal static PlayerControllerB LocalPlayer => player;
    internal static bool AudioRushing => rushing;
    /// <summary>
    /// Gives the surge multiplier while rushing and the crash multiplier until crashEnd, and 1
    /// otherwise.
    /// </summary>
    internal static float SpeedFactor => rushing ? Mathf.Max(0, speed.Value) : Time.time < crashEnd ? currentCrashSpeed : 1;
    internal static float StaminaFactor => rushing ? 1 - Mathf.Clamp01(saving.Value) : 1;

    [HarmonyPriority(Priority.First)]
    private static void Prefix(PlayerControllerB __instance, out Frame __state)
    {
        __state = null;
        var p = __instance;
        if (!p.IsOwner || !Flag(p, "isPlayerControlled")) return;
        bool ship = StartOfRound.Instance != null && shipPhase?.GetValue(StartOfRound.Instance) is bool s && s;
        // A change of player, death, ship phase or disabled feature wipes all surge state. Only
        // the last three stop processing for this frame.
        if (player != p || Flag(p, "isPlayerDead") || !enabled.Value || ship)
        {
            player = p; rushing = false; readyAt = crashEnd = nextScan = 0; armed = true; used = 0; surgeCount = 0; recoveryElapsed = 0; bitePending = false;
            if (Flag(p, "isPlayerDead") || !enabled.Value || ship) return;
        }
        float now = Time.time;
        if (rushing && now >= rushEnd)
        {
            rushing = false;
            // A crash follows only if the player moved for enough of the surge. For example, 8 of
            // 12 seconds is about 0.67, which meets the 0.6 default.
            if (used / Mathf.Max(.01f, total) >= Mathf.Clamp01(threshold.Value))
            {
                // With defaults, the first surge gives a crash at 0.8 speed for 5 s, and the
                // second gives 0.65 speed for 10 s.
                int penalty = Mathf.Clamp(surgeCount, 1, 2);
                float reduction = penalty == 1 ? 0 : .15f;
                currentCrashSpeed = Mathf.Clamp01(crashSpeed.Value - reduction);
                crashEnd = now + Mathf.Max(0, crashTime.Value + 5 * (penalty - 1));
            }
            // The next surge waits for the crash and the cooldown, whichever ends later. With
            // defaults, that is 30 s after the surge ends.
            readyAt = Mathf.Max(crashEnd, now + Mathf.Max(0, cooldown.Value));
        }
        // After two surges, stamina must stay above the threshold without a break for the recovery
        // time. Any dip restarts the count.
        if (surgeCount >= 2 && !rushing && now >= crashEnd)
        {
            if (sprint?.GetValue(p) is float meter && meter > Mathf.Clamp01(recoveryStamina.Value))
            {
                recoveryElapsed += Time.deltaTime;
                // Clearing armed means the enemy in view must first leave sight before a new surge
                // can fire.
                if (recoveryElapsed >= Mathf.Max(.1f, recoveryTime.Value)) { surgeCount = 0; recoveryElapsed = 0; readyAt = now; bitePending = false; armed = false; nextScan = 0; }
            }
            else recoveryElapsed = 0;
        }
        bool trigger = bitePending; bitePending = false;
        // Scans for threats every 0.2 s rather than every frame.
        if (now >= nextScan) { nextScan = now + .2f; bool threat = Threat(p); if (!threat) armed = true; trigger |= threat && armed; }
        if (trigger && surgeCount < 2 && !rushing && now >= readyAt && now >= crashEnd)
        {
            armed = false; rushing = true; surgeCount++; recoveryElapsed = 0; used = 0; total = Mathf.Max(.1f, duration.Value); rushEnd = now + total;
            // Starting a surge during a wall run fills the sprint meter.
            if (WallRun.IsWallRunning(p) && sprint != null) sprint.SetValue(p, 1f);
        }
        if (!rushing && now >= crashEnd) return;
        if (move == null || sprint == null || injured == null) return;
        // Saves the values that Restore puts back after Update. __state stays null when nothing is
        // changed, so Restore does nothing.
        var frame = new Frame { speed = (float)move.GetValue(p), stamina = (float)sprint.GetValue(p), injury = (bool)injured.GetValue(p), changed = true };
        __state = frame;
        move.SetValue(p, frame.speed * SpeedFactor);
        // The injury flag is cleared only for this Update and set again in Restore.
        if (rushing && frame.injury) { injured.SetValue(p, false); frame.restoreInjury = true; }
        // Surge time counts as used only during parkour movement, or while sprinting with more
        // than 1 unit per second of horizontal speed.
        if (rushing && (WallRun.ParkourMoving || Flag(p, "isSprinting") && controller?.GetValue(p) is CharacterController c && Vector3.ProjectOnPlane(c.velocity, Vector3.up).magnitude > 1)) used += Time.deltaTime;
    }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(PlayerControllerB __instance, Frame __state) => Restore(__instance, __state, true);
    /// <summary>
    /// Runs even if Update throws, so the speed and injury changes never stick. It gives no stamina
    /// refund and passes the exception on unchanged.
    /// </summary>
    private static Exception Finalizer(PlayerControllerB __instance, Frame __state, Exception __exception) { Restore(__instance, __state, false); return __exception; }
    private static void Restore(PlayerControllerB p, Frame f, bool refund)
    {
        if (f == null || !f.changed) return;
        f.changed = false;
        move.SetValue(p, f.speed);
        if (f.restoreInjury) injured.SetValue(p, true);
        // Gives back the saving share of the stamina Update spent. For example, a drop from 0.8 to
        // 0.7 with 0.5 saving ends at 0.75. This is skipped while the wall run controls stamina
        // itself.
        if (refund && rushing && !WallRun.ControlledWallStamina && sprint.GetValue(p) is float value && value < f.stamina)
            sprint.SetValue(p, Mathf.Clamp01(value + (f.stamina - value) * Mathf.Clamp01(saving.Value)));
    }

    /// <summary>
    /// Per-call snapshot passed from Prefix to Postfix or Finalizer. changed keeps the restore from
    /// being applied twice.
    /// </summary>
    internal sealed class Frame { internal float speed, stamina; internal bool injury, changed, restoreInjury; }
}

[HarmonyPatch]
internal static class AdrenalineAttack
{
    /// <summary>
    /// Targets every concrete OnCollideWithPlayer declared directly on an EnemyAI subclass in the
    /// game assembly, so overrides are each patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (Type type in typeof(EnemyAI).Assembly.GetTypes())
        {
            if (!typeof(EnemyAI).IsAssignableFrom(type)) continue;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (method.Name == "OnCollideWithPlayer" && !method.IsAbstract && method.GetMethodBody() != null) yield return method;
        }
    }
    /// <summary>
    /// Reads the local player's health before the collision runs.
    /// </summary>
    private static void Prefix(out int __state) => __state = Adrenaline.Health(Adrenaline.LocalPlayer);
    /// <summary>
    /// A positive value means the player was alive and health could be read.
    /// </summary>
    private static void Postfix(int __state) { if (__state > 0) Adrenaline.RegisterAttack(Adrenaline.LocalPlayer, __state); }
}
