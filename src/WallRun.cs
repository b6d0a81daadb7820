/*
 * Runs wall running, sliding and mantling for the locally owned player by hooking the player
 * controller's Update. Prefix picks the move that applies this frame and records the start
 * position, then Postfix moves the CharacterController to carry it out. All state sits in static
 * fields tied to one owner, and it resets when a different owned player shows up. During a wall
 * run or slide, Prefix sets carryWeight to 1, and Postfix or Finalizer puts the saved value back.
 * Helpers probe the physics scene for walls, ground, clear paths and landings, and they toggle
 * crouch and a shortened collider to keep the body low.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Patches PlayerControllerB.Update. Harmony finds Prefix, Postfix and Finalizer by name, and the
/// WeightFrame made in Prefix reaches the other two through __state.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "Update")]
internal static class WallRun
{
    /// <summary>Every layer except Ignore Raycast.</summary>
    internal const int Solid = ~(1 << 2);

    /// <summary>
    /// Reflected private player members, read and written every frame. The two fall-value fields
    /// are always written together through Gravity.
    /// </summary>
    private static readonly FieldInfo weight = AccessTools.Field(typeof(PlayerControllerB), "carryWeight");
    private static readonly ManualLogSource wallLog = BepInEx.Logging.Logger.CreateLogSource("LethalParkour.WallRun");
    private static readonly FieldInfo controllerField = AccessTools.Field(typeof(PlayerControllerB), "thisController");
    private static readonly FieldInfo fall = AccessTools.Field(typeof(PlayerControllerB), "fallValue");
    private static readonly FieldInfo uncapped = AccessTools.Field(typeof(PlayerControllerB), "fallValueUncapped");
    private static readonly FieldInfo stamina = AccessTools.Field(typeof(PlayerControllerB), "sprintMeter");
    private static readonly MethodInfo crouchMethod = AccessTools.Method(typeof(PlayerControllerB), "Crouch", new[] { typeof(bool) });

    /// <summary>
    /// The player whose frames drive every static field below. It is assigned on the first owned
    /// Update and replaced, with a reset, whenever another owned player runs Update.
    /// </summary>
    private static PlayerControllerB owner;
    internal static bool active;
    /// <summary>
    /// Per-frame flags. UpdateMovementFrame clears them first, and Prefix sets at most one of them.
    /// Postfix acts only on the move whose flag is set for this same frame.
    /// </summary>
    private static bool runningFrame;
    /// <summary>
    /// Stamina read in Prefix. Postfix writes back this value minus the drain, so any stamina
    /// change the game makes during Update on a wall-run frame is overwritten.
    /// </summary>
    private static float wallEnergy;
    private static bool sliding;
    private static bool slidingFrame;
    private static float nextBoost;
    /// <summary>
    /// Starts at -100 so the first click of a slide can never pair up with an older one into a
    /// double click.
    /// </summary>
    private static float lastBoostClick = -100f;
    /// <summary>
    /// Set only inside SetCrouch, so BeforeCrouch lets this code's own crouch changes through while
    /// it blocks the player's.
    /// </summary>
    private static bool allowCrouchChange;
    private static float slideSpeed;
    /// <summary>
    /// After jumping out of a slide, airborne momentum is carried until this time, and crouching
    /// does not block a wall run before it.
    /// </summary>
    private static float slideCarryUntil;
    /// <summary>
    /// Time the player last touched ground, with -100 meaning long ago. Slides tolerate a 0.12 s
    /// gap from it.
    /// </summary>
    private static float slideGroundTime;
    /// <summary>
    /// Set when a slide starts or is jumped out of, and cleared only when the slide key is
    /// released, so one key press gives at most one slide.
    /// </summary>
    private static bool slideConsumed;
    private static Vector3 slideDirection;
    private static Vector3 slideVelocity;
    private static Vector3 lastGroundNormal = Vector3.up;
    private static float elapsed;
    /// <summary>
    /// Wall-run cooldown end, set by Stop. It blocks only starting a run, not continuing one.
    /// </summary>
    private static float blockedUntil;
    private static float pushUntil;
    /// <summary>
    /// Last time a wall was found. It lets a running player cross short gaps or seams without
    /// stopping.
    /// </summary>
    private static float lastWall;
    private static float nextWallLog;
    /// <summary>
    /// Mantle state. The body goes first to mantleUp, then across to mantleEnd, then down to
    /// mantleLandingFeet; mantleRaised and mantleCrossed mark the finished phases.
    /// </summary>
    private static bool mantling;
    private static bool mantleFrame;
    private static bool mantleRaised;
    private static bool mantleCrossed;
    private static Vector3 mantleUp;
    private static Vector3 mantleEnd;
    private static Vector3 mantleLandingFeet;
    /// <summary>
    /// Deadline and stall timers abort a mantle that takes over 3 s or stops getting closer for
    /// 0.35 s. mantleRetry spaces out attempts.
    /// </summary>
    private static float mantleDeadline;
    private static float mantleRetry;
    private static float mantleStall;
    private static float mantleBestDistance;
    private static Vector3 normal;
    private static Vector3 tangent;
    /// <summary>
    /// Controller position when Prefix commits to a move. Postfix subtracts the drift since then,
    /// so the game's own movement in Update does not add to the parkour step.
    /// </summary>
    private static Vector3 start;
    private static Vector3 pushDirection;
    /// <summary>
    /// True while crouch is forced by this code rather than by the player, so only forced crouches
    /// are released automatically.
    /// </summary>
    private static bool forcedCrouch;
    private static float standingHeight;
    /// <summary>
    /// True while the collider is shortened for a slide. savedHeight and savedCenter hold the
    /// original shape for restoring.
    /// </summary>
    private static bool compact;
    private static float savedHeight;
    private static Vector3 savedCenter;
    private static float nextMantleLog;

    /// <summary>
    /// True only on frames where Prefix committed to a wall run.
    /// </summary>
    internal static bool ControlledWallStamina => runningFrame;

    internal static bool IsWallRunning(PlayerControllerB player) => owner == player && active;

    internal static bool ParkourMoving => active || sliding || mantling;

    internal static PlayerControllerB AnimationOwner => owner;

    /// <summary>0 idle, 1 wall run, 2 slide, 3 mantle.</summary>
    internal static int AnimationState => mantling ? 3 : sliding ? 2 : active ? 1 : 0;

    internal static Vector3 WallNormal => normal;

    internal static Vector3 WallDirection => tangent;

    /// <summary>
    /// Used as a Harmony prefix on Crouch, where false skips the game's method. Crouch changes for
    /// the owner are blocked while sliding, compact or mantling, except through SetCrouch.
    /// </summary>
    internal static bool BeforeCrouch(PlayerControllerB __instance, bool __0)
    {
        return allowCrouchChange || __instance != owner || !__instance.IsOwner || !sliding && !compact && !mantling;
    }

    /// <summary>
    /// Finds the nearest walkable surface under the player with a sphere cast down from just above
    /// the collider centre. It skips the player's own colliders, hits at zero distance (already
    /// overlapping) and slopes with normal.y at or below 0.35. With height 2 and radius 0.5, the
    /// sphere radius is 0.375 and the cast length 1.125, so it reaches 0.35 below the feet.
    /// </summary>
    private static bool Ground(CharacterController controller, out RaycastHit hit)
    {
        Vector3 center = controller.transform.TransformPoint(controller.center);
        float radius = Mathf.Max(0.05f, controller.radius * 0.75f);
        hit = default;
        bool found = false;
        foreach (RaycastHit candidate in Physics.SphereCastAll(center + Vector3.up * 0.15f, radius, Vector3.down, Mathf.Max(0.1f, controller.height * 0.5f - radius + 0.5f), Solid, QueryTriggerInteraction.Ignore))
        {
            if (OwnCollider(controller, candidate.collider) || candidate.normal.y <= 0.35f || candidate.distance <= 0.001f)
            {
                continue;
            }
            if (!found || candidate.distance < hit.distance)
            {
                hit = candidate;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Throttles diagnostics to one every 0.5 s. Immediate messages bypass the throttle but still
    /// push the next throttled message back.
    /// </summary>
    private static void WallLog(string message, bool immediate = false)
    {
        if (!LethalParkour.Mod.WallDebug.Value || !immediate && Time.time < nextWallLog)
        {
            return;
        }
        nextWallLog = Time.time + 0.5f;
        wallLog.LogInfo(message);
    }

    /// <summary>
    /// Reads a bool field of the player by name, and gives false when the field is missing or not a
    /// bool.
    /// </summary>
    private static bool Flag(PlayerControllerB player, string name)
    {
        FieldInfo field = AccessTools.Field(typeof(PlayerControllerB), name);
        return field != null && field.FieldType == typeof(bool) && (bool)field.GetValue(player);
    }

    /// <summary>
    /// The cooldown starts only when a run actually ends, so calling Stop every idle frame does not
    /// keep extending it.
    /// </summary>
    private static void Stop()
    {
        if (active)
        {
            blockedUntil = Time.time + Mathf.Max(0f, LethalParkour.Mod.Cooldown.Value);
        }
        active = false;
    }

    private static void Gravity(PlayerControllerB player, float value)
    {
        fall.SetValue(player, value);
        uncapped.SetValue(player, value);
    }

    /// <summary>
    /// Finds a wall in the given direction with three sphere casts. While running they are offset
    /// along the tangent; otherwise they are offset up or down. Nearly flat surfaces (|normal.y| at
    /// least 0.75) and surfaces not facing back against the cast (dot above -0.15) are dropped.
    /// </summary>
    private static bool Wall(CharacterController controller, Vector3 side, out RaycastHit best)
    {
        best = default;
        Vector3 center = controller.transform.TransformPoint(controller.center);
        bool found = false;
        float bestScore = float.PositiveInfinity;
        foreach (float offset in new[] { 0f, 0.35f, -0.25f })
        {
            foreach (RaycastHit hit in Physics.SphereCastAll(center + (active ? tangent * offset : Vector3.up * offset), 0.12f, side, controller.radius + Mathf.Clamp(LethalParkour.Mod.WallReach.Value, 0.2f, 3f), Solid, QueryTriggerInteraction.Ignore))
            {
                if (OwnCollider(controller, hit.collider) || hit.distance <= 0.001f || Mathf.Abs(hit.normal.y) >= 0.75f || Vector3.Dot(hit.normal, side) > -0.15f)
                {
                    continue;
                }
                // While running, a hit turned away from the current wall gets a score penalty. A
                // hit at 0.3 whose normal is 60° off scores 0.3 + 0.5 × 0.45 = 0.525, so a
                // same-plane hit at 0.45 wins and the run sticks to the current surface.
                float score = hit.distance + (active ? (1f - Vector3.Dot(normal, hit.normal)) * 0.45f : 0f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = hit;
                    found = true;
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Anything under any PlayerControllerB counts as its own, so other players are never taken as
    /// walls, ground, obstacles or blockers.
    /// </summary>
    private static bool OwnCollider(CharacterController controller, Collider other)
    {
        return other == controller || other.transform.IsChildOf(controller.transform) || other.GetComponentInParent<PlayerControllerB>() != null;
    }

    /// <summary>
    /// Shortens the collider while needed and keeps the feet fixed, so the body shrinks from the
    /// top. The original height is saved only on entering the compact state. When no longer needed,
    /// it is restored only if a capsule of the saved height fits; otherwise it stays low and is
    /// retried each frame.
    /// </summary>
    private static void Compact(CharacterController controller, bool needed)
    {
        if (needed && !compact)
        {
            savedHeight = controller.height;
            savedCenter = controller.center;
            compact = true;
        }
        if (!compact)
        {
            return;
        }
        Vector3 feet = controller.transform.TransformPoint(controller.center) - Vector3.up * controller.height * 0.5f;
        // Low height is the larger of the collider diameter and SlideHeight clamped to 0.5–1.3.
        // With radius 0.4, a SlideHeight of 1.0 gives 1.0, but 0.5 gives 0.8.
        float low = Mathf.Max(controller.radius * 2f, Mathf.Clamp(LethalParkour.Mod.SlideHeight.Value, 0.5f, 1.3f));
        if (!needed && Clear(controller, feet, Solid, savedHeight))
        {
            controller.height = savedHeight;
            controller.center = controller.transform.InverseTransformPoint(feet + Vector3.up * savedHeight * 0.5f);
            compact = false;
            return;
        }
        controller.height = low;
        controller.center = controller.transform.InverseTransformPoint(feet + Vector3.up * low * 0.5f);
    }

    /// <summary>
    /// Goes through the game's Crouch, so its own side effects run, with allowCrouchChange letting
    /// it past BeforeCrouch. The finally resets the flag even if Crouch throws. Without the method,
    /// it falls back to writing the field.
    /// </summary>
    private static void SetCrouch(PlayerControllerB player, bool value)
    {
        if (Flag(player, "isCrouching") == value)
        {
            return;
        }
        if (crouchMethod != null)
        {
            allowCrouchChange = true;
            try
            {
                crouchMethod.Invoke(player, new object[] { value });
            }
            finally
            {
                allowCrouchChange = false;
            }
        }
        else
        {
            AccessTools.Field(typeof(PlayerControllerB), "isCrouching")?.SetValue(player, value);
        }
    }

    /// <summary>
    /// Forces crouch while needed and remembers the standing height, using the saved height if the
    /// collider is already compact. On release it stands up only when the head has room.
    /// forcedCrouch stays set if the crouch did not actually end, so the release is retried.
    /// </summary>
    private static void LowPose(PlayerControllerB player, CharacterController controller, bool needed)
    {
        if (needed)
        {
            if (!forcedCrouch && !Flag(player, "isCrouching"))
            {
                standingHeight = compact ? savedHeight : controller.height;
                forcedCrouch = true;
            }
            SetCrouch(player, true);
            return;
        }
        if (forcedCrouch)
        {
            Vector3 feet = controller.transform.TransformPoint(controller.center) - Vector3.up * controller.height * 0.5f;
            if (StandingHeadClear(controller, feet, Mathf.Max(standingHeight, controller.height)))
            {
                SetCrouch(player, false);
                forcedCrouch = Flag(player, "isCrouching");
            }
        }
    }

    /// <summary>
    /// Tests the band from the current top up to the standing top with a slightly thinner capsule.
    /// Only colliders rising above the feet plus the skin width block, so the floor being touched
    /// does not.
    /// </summary>
    private static bool StandingHeadClear(CharacterController controller, Vector3 feet, float height)
    {
        float radius = Mathf.Max(0.05f, controller.radius - Mathf.Max(0.06f, controller.skinWidth));
        float top = Mathf.Max(radius, height - radius - 0.03f);
        float bottom = Mathf.Min(top, Mathf.Max(radius, controller.height - radius));
        foreach (Collider hit in Physics.OverlapCapsule(feet + Vector3.up * bottom, feet + Vector3.up * top, radius, Solid, QueryTriggerInteraction.Ignore))
        {
            if (OwnCollider(controller, hit))
            {
                continue;
            }
            if (hit.bounds.max.y > feet.y + Mathf.Max(0.08f, controller.skinWidth))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Ends any mantle. It sets a 0.4 s retry delay and a small downward fall value, and it keeps
    /// the low pose if a slide or short collider still needs it.
    /// </summary>
    private static void FinishMantle(PlayerControllerB player, CharacterController controller, string reason)
    {
        mantling = false;
        mantleFrame = false;
        mantleRaised = false;
        mantleCrossed = false;
        mantleRetry = Time.time + 0.4f;
        Gravity(player, -2f);
        LowPose(player, controller, compact || sliding);
        LethalParkour.Mod.MantleLog(reason);
    }

    /// <summary>
    /// Capsule overlap from just above the feet up to the pose height. The controller height is
    /// used when none is given. Any collider that is not the player's own fails it.
    /// </summary>
    private static bool Clear(CharacterController controller, Vector3 feet, int mask, float poseHeight = 0f)
    {
        float radius = Mathf.Max(0.05f, controller.radius - 0.06f);
        float top = Mathf.Max(radius + 0.08f, (poseHeight > 0f ? poseHeight : controller.height) - radius - 0.03f);
        foreach (Collider hit in Physics.OverlapCapsule(feet + Vector3.up * (radius + 0.08f), feet + Vector3.up * top, radius, mask, QueryTriggerInteraction.Ignore))
        {
            if (!OwnCollider(controller, hit))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Same capsule as Clear, swept along a direction. It fails when anything foreign lies in the
    /// path.
    /// </summary>
    private static bool Route(CharacterController controller, Vector3 feet, Vector3 direction, float distance, int mask, float poseHeight = 0f)
    {
        float radius = Mathf.Max(0.05f, controller.radius - 0.06f);
        float top = Mathf.Max(radius + 0.08f, (poseHeight > 0f ? poseHeight : controller.height) - radius - 0.03f);
        foreach (RaycastHit hit in Physics.CapsuleCastAll(feet + Vector3.up * (radius + 0.08f), feet + Vector3.up * top, radius, direction, distance, mask, QueryTriggerInteraction.Ignore))
        {
            if (!OwnCollider(controller, hit.collider))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Lets the crossing phase end early, within 0.24 m horizontally of mantleEnd, if real floor
    /// lies below near the planned landing height. Depth follows the height above the landing: feet
    /// 1.0 above give a 1.25 m search, clamped to 0.25–3. The floor must be walkable, within 0.2 m
    /// of the planned height, and leave room for the full collider.
    /// </summary>
    private static bool NearbyMantleLanding(CharacterController controller, Vector3 feet, out Vector3 landingFeet)
    {
        landingFeet = feet;
        if (Vector3.ProjectOnPlane(feet - mantleEnd, Vector3.up).magnitude > 0.24f)
        {
            return false;
        }
        float depth = Mathf.Clamp(feet.y - mantleLandingFeet.y + 0.25f, 0.25f, 3f);
        RaycastHit floor = default;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(feet + Vector3.up * 0.08f, Vector3.down, depth + 0.08f, Solid, QueryTriggerInteraction.Ignore))
        {
            if (OwnCollider(controller, hit.collider))
            {
                continue;
            }
            if (!found || hit.distance < floor.distance)
            {
                floor = hit;
                found = true;
            }
        }
        if (!found || floor.normal.y < 0.5f || Mathf.Abs(floor.point.y - mantleLandingFeet.y) > 0.2f)
        {
            return false;
        }
        Vector3 supported = floor.point + Vector3.up * Mathf.Max(0.03f, controller.skinWidth);
        if (!Clear(controller, supported, Solid, controller.height))
        {
            return false;
        }
        landingFeet = supported;
        return true;
    }

    /// <summary>
    /// Throttles mantle rejection messages to one every 0.7 s so a held key does not flood the log.
    /// </summary>
    private static void Reject(string reason)
    {
        if (Time.time < nextMantleLog)
        {
            return;
        }
        nextMantleLog = Time.time + 0.7f;
        LethalParkour.Mod.MantleLog(reason);
    }

    /// <summary>
    /// Plans a climb in three steps. It scans heights from 0.22 m up to MantleHeight for the
    /// nearest near-vertical face within reach. It then tries lifts from 0.3 m upward in 0.1 m
    /// steps, and for each lift, forward distances past the face in 0.15 m steps. The first lift
    /// with a clear rise, a clear crossing and a walkable, roomy floor below is used.
    /// </summary>
    private static bool TryMantle(PlayerControllerB player, CharacterController controller, Vector3 direction = default)
    {
        LethalParkour mod = LethalParkour.Mod;
        Vector3 forward = Vector3.ProjectOnPlane(direction.sqrMagnitude > 0.01f ? direction : player.transform.forward, Vector3.up).normalized;
        Vector3 feet = controller.transform.TransformPoint(controller.center) - Vector3.up * controller.height * 0.5f;
        float reach = controller.radius + Mathf.Clamp(mod.MantleReach.Value, 0.2f, 2f);
        float maxHeight = Mathf.Clamp(mod.MantleHeight.Value, 0.4f, 2.5f);
        RaycastHit obstacle = default;
        bool found = false;
        for (float height = 0.22f; height <= maxHeight; height += 0.18f)
        {
            foreach (RaycastHit hit in Physics.SphereCastAll(feet + Vector3.up * height, 0.12f, forward, reach, Solid, QueryTriggerInteraction.Ignore))
            {
                if (OwnCollider(controller, hit.collider) || hit.distance <= 0.001f || Mathf.Abs(hit.normal.y) > 0.85f)
                {
                    continue;
                }
                if (!found || hit.distance < obstacle.distance)
                {
                    obstacle = hit;
                    found = true;
                }
            }
        }
        if (!found)
        {
            Reject("no obstacle detected");
            return false;
        }
        // Clearance is tested at 60 % of the collider height, which is the crouched pose kept
        // during the climb. A height of 2 tests 1.2.
        float poseHeight = Mathf.Max(controller.radius * 2f, controller.height * 0.6f);
        bool upClear = false;
        bool forwardClear = false;
        for (float lift = 0.3f; lift <= maxHeight + 0.15f; lift += 0.1f)
        {
            Vector3 raised = feet + Vector3.up * lift;
            if (!Clear(controller, raised, Solid, poseHeight) || !Route(controller, feet, Vector3.up, lift, Solid, poseHeight))
            {
                continue;
            }
            upClear = true;
            for (float extra = 0.35f; extra <= 1.5f; extra += 0.15f)
            {
                float distance = obstacle.distance + controller.radius + extra;
                Vector3 across = raised + forward * distance;
                if (!Clear(controller, across, Solid, poseHeight) || !Route(controller, raised, forward, distance, Solid, poseHeight))
                {
                    continue;
                }
                forwardClear = true;
                RaycastHit floor = default;
                bool grounded = false;
                // The floor ray starts 0.1 above the crossed position and reaches lift + 1.2, so
                // landings as far as 1.1 below the starting feet are accepted.
                foreach (RaycastHit hit in Physics.RaycastAll(across + Vector3.up * 0.1f, Vector3.down, lift + 1.2f, Solid, QueryTriggerInteraction.Ignore))
                {
                    if (OwnCollider(controller, hit.collider))
                    {
                        continue;
                    }
                    if (!grounded || hit.distance < floor.distance)
                    {
                        floor = hit;
                        grounded = true;
                    }
                }
                if (!grounded || floor.normal.y < 0.5f || !Clear(controller, floor.point + Vector3.up * 0.08f, Solid, poseHeight))
                {
                    continue;
                }
                mantleLandingFeet = floor.point + Vector3.up * Mathf.Max(0.03f, controller.skinWidth);
                // Commits the mantle. It crouches, stops any wall run with its cooldown, and
                // cancels the wall-jump push and slide carry so they do not fight the climb.
                LowPose(player, controller, true);
                mantleUp = raised;
                mantleEnd = across;
                mantleStall = 0f;
                mantleBestDistance = float.PositiveInfinity;
                mantling = true;
                mantleRaised = false;
                mantleCrossed = false;
                mantleDeadline = Time.time + 3f;
                Stop();
                pushUntil = 0f;
                slideCarryUntil = 0f;
                mod.MantleLog("started over " + obstacle.collider.name + ", lift=" + lift.ToString("F2"));
                return true;
            }
        }
        // Reports the earliest stage that failed across all tries.
        Reject(!upClear ? "upward clearance blocked" : !forwardClear ? "forward clearance blocked" : "no safe landing beyond " + obstacle.collider.name);
        return false;
    }

    /// <summary>
    /// Used as a Harmony prefix on the jump, where false skips it. The game's jump is suppressed
    /// while wall running, because Prefix does wall jumps itself, and while mantling. When the
    /// mantle key is Space, a jump press tries a mantle first, and the jump goes through only if no
    /// mantle starts.
    /// </summary>
    internal static bool BeforeJump(PlayerControllerB __instance)
    {
        LethalParkour mod = LethalParkour.Mod;
        if (__instance.IsOwner && owner == __instance && active && mod.Enabled.Value)
        {
            return false;
        }
        if (!__instance.IsOwner || !mod.Enabled.Value || mod.MantleKey.Value != Key.Space && !mantling || !Flag(__instance, "isPlayerControlled") || Flag(__instance, "isPlayerDead") || Flag(__instance, "isClimbingLadder") || Flag(__instance, "inSpecialInteractAnimation") || sliding)
        {
            return true;
        }
        CharacterController controller = controllerField.GetValue(__instance) as CharacterController;
        if (controller == null || !controller.enabled)
        {
            return true;
        }
        if (mantling && owner == __instance)
        {
            return false;
        }
        if (Time.time < mantleRetry || forcedCrouch)
        {
            return true;
        }
        if (owner != __instance)
        {
            return true;
        }
        return !TryMantle(__instance, controller);
    }

    /// <summary>
    /// Decides the frame's move before the game's Update runs. Only on wall-run or slide frames is
    /// carryWeight set to 1 for this Update, with the real value saved for restoring.
    /// </summary>
    private static void Prefix(PlayerControllerB __instance, out WeightFrame __state)
    {
        __state = new WeightFrame();
        UpdateMovementFrame(__instance);
        if (__instance != owner || !__instance.IsOwner || !runningFrame && !slidingFrame)
        {
            return;
        }
        if (weight?.GetValue(__instance) is float original)
        {
            __state.original = original;
            __state.changed = true;
            weight.SetValue(__instance, 1f);
        }
    }

    /// <summary>
    /// Clears changed after restoring, so the second call from Postfix or Finalizer with the same
    /// frame does nothing.
    /// </summary>
    private static void RestoreWeight(PlayerControllerB player, WeightFrame frame)
    {
        if (frame != null && frame.changed)
        {
            frame.changed = false;
            weight.SetValue(player, frame.original);
        }
    }

    /// <summary>
    /// Runs even when Update throws, so carryWeight is always restored. The exception is handed
    /// back, and it is rethrown unchanged.
    /// </summary>
    private static Exception Finalizer(PlayerControllerB __instance, WeightFrame __state, Exception __exception)
    {
        RestoreWeight(__instance, __state);
        return __exception;
    }

    /// <summary>
    /// Per-frame state machine for the owner. Order matters: slide start, stop and jump are handled
    /// first, then collider and crouch, then either slide physics, or mantle timeout and attempt,
    /// or wall-run checks. Each path sets at most one frame flag and a start position for Postfix.
    /// </summary>
    private static void UpdateMovementFrame(PlayerControllerB player)
    {
        if (!player.IsOwner)
        {
            return;
        }
        runningFrame = false;
        mantleFrame = false;
        slidingFrame = false;
        if (owner != player)
        {
            owner = player;
            compact = false;
            forcedCrouch = false;
            active = false;
            mantling = false;
            sliding = false;
            slideCarryUntil = 0f;
            blockedUntil = pushUntil = 0f;
            slideConsumed = false;
            slideGroundTime = -100f;
            nextBoost = 0f;
            lastBoostClick = -100f;
        }
        LethalParkour mod = LethalParkour.Mod;
        CharacterController controller = controllerField.GetValue(player) as CharacterController;
        // Any state where the player cannot move freely cancels all moves. The collider shape and
        // forced crouch are left to the Compact and LowPose logic later.
        if (!mod.Enabled.Value || controller == null || !controller.enabled || !Flag(player, "isPlayerControlled") || Flag(player, "isPlayerDead") || Flag(player, "isClimbingLadder") || Flag(player, "inSpecialInteractAnimation"))
        {
            Stop();
            mantling = false;
            sliding = false;
            slideCarryUntil = 0f;
            pushUntil = 0f;
            return;
        }
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
            Stop();
            sliding = false;
            return;
        }

        bool slideHeld = mod.SlideKey.Value != Key.None && keyboard[mod.SlideKey.Value].isPressed;
        bool onGround = Ground(controller, out RaycastHit groundHit);
        if (onGround)
        {
            lastGroundNormal = groundHit.normal;
        }
        // A 0.12 s grace after the last ground contact keeps small bumps from ending a slide.
        if (controller.isGrounded || onGround)
        {
            slideGroundTime = Time.time;
        }
        bool recentlyGrounded = Time.time - slideGroundTime < 0.12f;
        if (!slideHeld)
        {
            slideConsumed = false;
        }
        // Jumping out of a slide sets the fall value to the jump strength. It nudges the body up
        // 0.08 so it leaves the ground, and it starts 0.35 s of momentum carry.
        if (sliding && keyboard.spaceKey.wasPressedThisFrame)
        {
            sliding = false;
            slideConsumed = true;
            slideCarryUntil = Time.time + 0.35f;
            Gravity(player, Mathf.Max(0f, mod.Jump.Value));
            controller.Move(Vector3.up * 0.08f);
        }
        // A slide ends when the key is released, when the player stays off the ground past the
        // grace time, or when the speed drops below 2.5 m/s.
        if (sliding && (!slideHeld || !recentlyGrounded || slideSpeed < 2.5f))
        {
            sliding = false;
            mod.SlideLog("ended");
        }

        Vector3 flat = Vector3.ProjectOnPlane(controller.velocity, Vector3.up);
        // A slide needs sprinting on the ground with horizontal speed of at least the larger of
        // 2.5 and SlideMinRun. The initial speed is that speed capped at max(3, SlideMax): running
        // at 6 with SlideMax 10 starts at 6, but SlideMax 2 caps it at 3.
        if (!sliding && !slideConsumed && slideHeld && !mantling && !active && recentlyGrounded && Flag(player, "isSprinting") && flat.magnitude >= Mathf.Max(2.5f, mod.SlideMinRun.Value))
        {
            sliding = true;
            slideConsumed = true;
            lastBoostClick = -100f;
            slideSpeed = Mathf.Min(Mathf.Max(3f, mod.SlideMax.Value), flat.magnitude);
            Vector3 input = player.transform.forward * ((keyboard.wKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed ? 1f : 0f))
                + player.transform.right * ((keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f));
            // Direction follows the current motion when moving faster than 1 m/s; otherwise it
            // comes from WASD.
            slideDirection = flat.magnitude > 1f ? flat.normalized : Vector3.ProjectOnPlane(input, Vector3.up).normalized;
            slideCarryUntil = 0f;
            mod.SlideLog("started at " + slideSpeed.ToString("F1") + " m/s");
        }
        else if (!sliding && slideHeld && keyboard[mod.SlideKey.Value].wasPressedThisFrame)
        {
            mod.SlideLog("activation rejected: grounded=" + recentlyGrounded + ", speed=" + flat.magnitude.ToString("F1") + ", mantle=" + mantling + ", wallrun=" + active);
        }

        // Compact runs before LowPose, so a forced crouch records the saved full height instead of
        // the shortened one.
        Compact(controller, sliding);
        LowPose(player, controller, sliding || mantling || compact);

        if (sliding)
        {
            Stop();
            pushUntil = 0f;
            float delta = Time.deltaTime;
            float steer = (keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f);
            // A/D turn the slide by SlideSteer degrees per second. The direction is then laid on
            // the last ground plane to follow the slope.
            slideDirection = Quaternion.AngleAxis(steer * Mathf.Max(0f, mod.SlideSteer.Value) * delta, Vector3.up) * slideDirection;
            Vector3 downhill = Vector3.ProjectOnPlane(slideDirection, lastGroundNormal).normalized;
            // The slope's downward share times SlideGravity, minus SlideFriction. A slope with
            // 0.26 down share, SlideGravity 20 and friction 3 gains 2.2 m/s²; flat ground loses 3
            // m/s² until the slide ends below 2.5.
            float acceleration = Vector3.Dot(Vector3.down, downhill) * Mathf.Max(0f, mod.SlideGravity.Value) - Mathf.Max(0f, mod.SlideFriction.Value);
            slideSpeed = Mathf.Clamp(slideSpeed + acceleration * delta, 0f, Mathf.Max(3f, mod.SlideMax.Value));

            bool doubleClick = false;
            if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                // Unscaled time keeps the click window the same under time-scale changes. After a
                // double click the timestamp resets, so a third click starts a new pair.
                float now = Time.unscaledTime;
                doubleClick = now - lastBoostClick <= Mathf.Clamp(mod.BoostClickWindow.Value, 0.1f, 0.8f);
                lastBoostClick = doubleClick ? -100f : now;
            }
            if (doubleClick && Time.time >= nextBoost)
            {
                // BoostCost is a fraction of the 0–1 stamina. The boost needs that much stamina
                // and must raise the speed under the cap: SlideMax 12, speed 10 and BoostSpeed 4
                // boost to 12.
                float cost = Mathf.Clamp01(mod.BoostCost.Value);
                float energy = (float)stamina.GetValue(player);
                float boosted = Mathf.Min(Mathf.Max(3f, mod.SlideMax.Value), slideSpeed + Mathf.Max(0f, mod.BoostSpeed.Value));
                if (energy >= cost && boosted > slideSpeed + 0.001f)
                {
                    stamina.SetValue(player, Mathf.Clamp01(energy - cost));
                    slideSpeed = boosted;
                    nextBoost = Time.time + Mathf.Max(0.05f, mod.BoostCooldown.Value);
                    mod.SlideLog("boosted to " + slideSpeed.ToString("F1") + " m/s");
                }
                else
                {
                    mod.SlideLog("boost rejected: insufficient stamina or speed cap");
                }
            }
            // Velocity is stored for Postfix, which does the actual move after the game's Update.
            slideVelocity = downhill * slideSpeed * Adrenaline.SpeedFactor;
            start = controller.transform.position;
            slidingFrame = true;
            return;
        }

        bool runHeld = mod.RunKey.Value != Key.None && keyboard[mod.RunKey.Value].isPressed;
        // A player's own crouch blocks wall running. Forced crouches and the slide carry window
        // are exempt.
        if (Flag(player, "isCrouching") && !mantling && !forcedCrouch && Time.time >= slideCarryUntil)
        {
            if (runHeld)
            {
                WallLog("Rejected: crouching");
            }
            Stop();
            return;
        }
        if (mantling && Time.time > mantleDeadline)
        {
            FinishMantle(player, controller, "movement timed out during " + (mantleCrossed ? "landing" : mantleRaised ? "crossing" : "lifting"));
        }
        // Mantling is tried automatically along the wall while wall running, or when the mantle
        // key is held, at most every 0.08 s.
        if (!mantling && Time.time >= mantleRetry && (active || mod.MantleKey.Value != Key.None && keyboard[mod.MantleKey.Value].isPressed))
        {
            mantleRetry = Time.time + 0.08f;
            TryMantle(player, controller, active ? tangent : Vector3.zero);
        }
        // A mantle owns the frame. The fall value is kept at zero so gravity does not pull against
        // the scripted climb.
        if (mantling)
        {
            mantleFrame = true;
            start = controller.transform.position;
            Gravity(player, 0f);
            return;
        }
        // A wall run can start only in the air; being grounded keeps it from starting.
        if (controller.isGrounded && !active)
        {
            if (runHeld)
            {
                WallLog("Waiting for jump: controller grounded");
            }
            Stop();
            pushUntil = 0f;
            return;
        }
        // Wall jump: the fall value is set to the jump strength, and the player is pushed out
        // along the wall normal for 0.22 s. Stop then starts the cooldown.
        if (active && keyboard.spaceKey.wasPressedThisFrame)
        {
            ParkourAudio.Jump(player);
            pushDirection = normal;
            pushUntil = Time.time + 0.22f;
            Gravity(player, Mathf.Max(0f, mod.Jump.Value));
            Stop();
            return;
        }

        float energyLeft = (float)stamina.GetValue(player);
        // Almost empty stamina or a released run key ends the run. The cooldown only blocks
        // starting one.
        if (!runHeld || energyLeft <= 0.03f || !active && Time.time < blockedUntil)
        {
            if (runHeld)
            {
                WallLog("Rejected: stamina=" + energyLeft.ToString("F2") + ", cooldown=" + Mathf.Max(0f, blockedUntil - Time.time).ToString("F2"));
            }
            else if (active)
            {
                WallLog("Ended: key released", true);
            }
            Stop();
            return;
        }

        RaycastHit wallHit = default;
        bool hasWall = false;
        // While running, the wall is first sought straight behind the current normal so the run
        // keeps its surface. Otherwise eight directions around the facing are searched, and the
        // nearest hit wins.
        if (active)
        {
            hasWall = Wall(controller, -normal, out wallHit);
        }
        if (!hasWall)
        {
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 right = player.transform.right;
            right.y = 0f;
            right.Normalize();
            Vector3[] directions =
            {
                forward, (forward + right).normalized, (forward - right).normalized, right, -right,
                -forward, (-forward + right).normalized, (-forward - right).normalized
            };
            float nearest = float.PositiveInfinity;
            foreach (Vector3 direction in directions)
            {
                if (Wall(controller, direction, out RaycastHit hit) && hit.distance < nearest)
                {
                    nearest = hit.distance;
                    wallHit = hit;
                    hasWall = true;
                }
            }
        }
        // While running, a missing wall is tolerated for SeamGrace seconds, kept within 0.32–0.6.
        // During that gap the last normal is reused.
        if (!hasWall && (!active || Time.time - lastWall > Mathf.Clamp(Mathf.Max(mod.SeamGrace.Value, 0.32f), 0f, 0.6f)))
        {
            WallLog("Rejected: no valid wall within reach", active);
            Stop();
            return;
        }
        if (hasWall)
        {
            lastWall = Time.time;
        }

        Vector3 wallNormal = hasWall ? wallHit.normal : normal;
        // The cross with up gives the horizontal line along the wall. Its sign is flipped to match
        // the heading: the facing when starting, or the strafe direction if facing nearly straight
        // at the wall or holding A/D. While running, the current tangent is used, so the direction
        // never flips mid-run.
        Vector3 along = Vector3.Cross(Vector3.up, wallNormal).normalized;
        Vector3 heading = active ? tangent : player.transform.forward;
        float alignment = Vector3.Dot(along, heading);
        if (!active && (Mathf.Abs(alignment) < 0.15f || keyboard.aKey.isPressed || keyboard.dKey.isPressed))
        {
            heading = keyboard.aKey.isPressed ? -player.transform.right : player.transform.right;
            alignment = Vector3.Dot(along, heading);
        }
        if (alignment < 0f)
        {
            along = -along;
        }
        if (!active)
        {
            active = true;
            elapsed = 0f;
            WallLog("Started: " + wallHit.collider.name + ", distance=" + wallHit.distance.ToString("F2") + ", normal=" + wallNormal, true);
        }
        elapsed += Time.deltaTime;
        // A run lasts at most Duration seconds, at least 0.1.
        if (elapsed > Mathf.Max(0.1f, mod.Duration.Value))
        {
            WallLog("Ended: duration limit", true);
            Stop();
            return;
        }
        normal = wallNormal;
        tangent = along.normalized;
        start = controller.transform.position;
        Gravity(player, -Mathf.Max(0f, mod.DownwardSpeed.Value));
        wallEnergy = energyLeft;
        runningFrame = true;
    }

    /// <summary>
    /// Postfix restores carryWeight first, then applies the move Prefix chose, so the parkour step
    /// replaces what the game's Update moved this frame.
    /// </summary>
    [HarmonyPriority(Priority.Normal)]
    private static void Postfix(PlayerControllerB __instance, WeightFrame __state)
    {
        RestoreWeight(__instance, __state);
        if (__instance != owner || !__instance.IsOwner)
        {
            return;
        }
        CharacterController controller = controllerField.GetValue(__instance) as CharacterController;
        if (controller == null || !controller.enabled)
        {
            return;
        }
        LethalParkour mod = LethalParkour.Mod;
        if (slidingFrame && sliding)
        {
            LowPose(__instance, controller, true);
            Compact(controller, true);
            Vector3 drift = controller.transform.position - start;
            // The step adds a 0.8 m/s downward pull to keep the body on the slope. Removing the
            // drift cancels the game's own movement this frame.
            Vector3 step = (slideVelocity + Vector3.down * 0.8f) * Time.deltaTime;
            // A slide ends on a side hit that leaves under a quarter of the expected horizontal
            // progress: at 8 m/s and 0.016 s that is under 0.032 m of 0.128 m.
            if ((controller.Move(step - drift) & CollisionFlags.Sides) != 0
                && Vector3.ProjectOnPlane(controller.transform.position - start, Vector3.up).magnitude < slideSpeed * Time.deltaTime * 0.25f)
            {
                sliding = false;
            }
        }
        else if (mantleFrame && mantling)
        {
            LowPose(__instance, controller, true);
            Vector3 feet = controller.transform.TransformPoint(controller.center) - Vector3.up * controller.height * 0.5f;
            // Phases advance when the feet come within 0.12 m of each target, and each advance
            // resets stall tracking for the new target.
            if (!mantleRaised && Vector3.Distance(feet, mantleUp) < 0.12f)
            {
                mantleRaised = true;
                mantleStall = 0f;
                mantleBestDistance = float.PositiveInfinity;
            }
            if (mantleRaised && !mantleCrossed)
            {
                if (Vector3.Distance(feet, mantleEnd) < 0.12f)
                {
                    mantleCrossed = true;
                    mantleStall = 0f;
                    mantleBestDistance = float.PositiveInfinity;
                }
                else if (Vector3.Distance(feet, mantleEnd) < 0.24f && NearbyMantleLanding(controller, feet, out Vector3 landing))
                {
                    mantleLandingFeet = landing;
                    mantleCrossed = true;
                    mantleStall = 0f;
                    mantleBestDistance = float.PositiveInfinity;
                    mod.MantleLog("accepted supported nearby crossing endpoint");
                }
            }
            Vector3 target = mantleCrossed ? mantleLandingFeet : mantleRaised ? mantleEnd : mantleUp;
            // Moves straight toward the current target at MantleSpeed, clamped to 1–10 and scaled
            // by Adrenaline.SpeedFactor. MoveTowards never overshoots.
            Vector3 step = Vector3.MoveTowards(feet, target, Mathf.Clamp(mod.MantleSpeed.Value, 1f, 10f) * Adrenaline.SpeedFactor * Time.deltaTime) - feet;
            CollisionFlags flags = controller.Move(step);
            Vector3 after = controller.transform.TransformPoint(controller.center) - Vector3.up * controller.height * 0.5f;
            Gravity(__instance, 0f);
            // Landing ends when the target is reached, or earlier when the body hits ground while
            // not moving up.
            if (mantleCrossed && (Vector3.Distance(after, target) < 0.12f || (flags & CollisionFlags.Below) != 0 && step.y <= 0f))
            {
                FinishMantle(__instance, controller, "completed on landing");
            }
            else
            {
                float remaining = Vector3.Distance(after, target);
                // Progress must beat the best distance by 5 mm to count. Otherwise stall time
                // grows, and after 0.35 s without progress the mantle is aborted.
                if (remaining < mantleBestDistance - 0.005f)
                {
                    mantleBestDistance = remaining;
                    mantleStall = 0f;
                }
                else
                {
                    mantleStall += Time.deltaTime;
                }
                if (mantleStall > 0.35f)
                {
                    FinishMantle(__instance, controller, "blocked during " + (mantleCrossed ? "landing" : mantleRaised ? "crossing" : "lifting") + "; remaining=" + remaining.ToString("F2"));
                }
            }
        }
        else if (runningFrame && active)
        {
            Vector3 drift = controller.transform.position - start;
            // The step moves along the wall at Speed and sinks at DownwardSpeed. A small push
            // into the wall, scaled by Adhesion, keeps contact.
            Vector3 step = (tangent * Mathf.Max(0f, mod.Speed.Value) * Adrenaline.SpeedFactor + Vector3.down * Mathf.Max(0f, mod.DownwardSpeed.Value)) * Time.deltaTime;
            // If a side hit cuts progress along the wall below 40 % of the expected amount, the
            // body steps off the wall by up to 0.18 m and moves the rest of the distance, which
            // helps it past small edges.
            if ((controller.Move(step - drift - normal * Mathf.Max(0f, mod.Adhesion.Value) * Time.deltaTime) & CollisionFlags.Sides) != 0
                && Vector3.Dot(controller.transform.position - start, tangent) < mod.Speed.Value * Time.deltaTime * 0.4f)
            {
                controller.Move(normal * Mathf.Min(0.18f, 4f * Time.deltaTime));
                controller.Move(tangent * Mathf.Max(0f, mod.Speed.Value * Time.deltaTime - Vector3.Dot(controller.transform.position - start, tangent)));
            }
            Gravity(__instance, -Mathf.Max(0f, mod.DownwardSpeed.Value));
            // Stamina becomes the value read in Prefix minus the drain for this frame, scaled by
            // Adrenaline.StaminaFactor, and kept within 0–1.
            stamina.SetValue(__instance, Mathf.Clamp01(wallEnergy - Mathf.Max(0f, mod.Drain.Value) * Time.deltaTime * Adrenaline.StaminaFactor));
        }
        else if (Time.time < slideCarryUntil && !controller.isGrounded)
        {
            // Airborne carry after a slide jump adds only speed above 4 m/s, fading linearly over
            // 0.35 s. Speed 10, halfway through, adds 6 × 0.5 = 3 m/s.
            controller.Move(slideDirection * Mathf.Max(0f, slideSpeed - 4f) * Time.deltaTime * Mathf.Clamp01((slideCarryUntil - Time.time) / 0.35f));
        }
        else if (Time.time < pushUntil)
        {
            controller.Move(pushDirection * Mathf.Max(0f, mod.Push.Value) * Time.deltaTime);
        }

        // Releases a forced crouch once no move needs the low pose and the player is in a normal
        // state. It stands only when the head has room.
        if (!mantling && !sliding && !compact && forcedCrouch && !Flag(__instance, "isPlayerDead") && !Flag(__instance, "inSpecialInteractAnimation") && !Flag(__instance, "isClimbingLadder"))
        {
            LowPose(__instance, controller, false);
        }
    }

    /// <summary>
    /// One per Update call. It holds the real carryWeight while the override is in place.
    /// </summary>
    internal sealed class WeightFrame
    {
        internal float original;
        internal bool changed;
    }
}
