/*
 * Plays slide and wall-run emotes on the local player through LethalEmotesAPI and turns the body
 * to face the wall-run direction. Tick runs Init once, which loads the bundle next to the assembly
 * and registers three hidden emotes. Tick then maps WallRun.AnimationState (1 wall, 2 slide) to an
 * emote key and sends a request only when the key changes. On the first mapper it sees, a prefix
 * is patched onto EmoteConstraint.ActUponConstraints so that AlignConstraint can yaw the copied
 * bones toward the direction of travel. Any exception sets failed, which stops all later work.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EmotesAPI;
using HarmonyLib;
using LethalEmotesAPI.ImportV2;
using UnityEngine;

internal static class ParkourAnimation
{
    private static ManualLogSource log;
    private static AssetBundle bundle;
    /// <summary>
    /// Once failed is set, Tick returns at once for the rest of the session. playing marks that
    /// this class has requested an emote that has not yet been stopped.
    /// </summary>
    private static bool initialized, failed, playing;
    /// <summary>
    /// requested is the last key sent to the API, compared each tick to avoid repeat requests.
    /// lockedWall keeps the side chosen when a wall run begins, until that run ends.
    /// </summary>
    private static string slideKey, wallLeftKey, wallRightKey, requested, lockedWall;
    private static Harmony mapperPatch;
    /// <summary>
    /// One-shot flags: the hook is tried once, and alignment and warning logs print once per run or
    /// once ever.
    /// </summary>
    private static bool hookAttempted, reportedAlignment, warnedVisual;
    private static ConfigEntry<float> wallBodyYaw;
    private static ConfigEntry<bool> invertWallSide, useSlideEntry;

    private static void RestoreVisual() { }

    private static void InstallMapperHook(object mapper)
    {
        // The flag is set before the method lookup, so a missing method is not looked up again on
        // every tick.
        if (hookAttempted || mapper == null) return;
        hookAttempted = true;
        MethodInfo source = AccessTools.Method(typeof(EmoteConstraint), "ActUponConstraints", Type.EmptyTypes);
        if (source == null) { log.LogWarning("Wall constraint method missing"); return; }
        mapperPatch = new Harmony("belratra.lethalparkour.constraintalignment");
        mapperPatch.Patch(source, prefix: new HarmonyMethod(typeof(ParkourAnimation), "AlignConstraint"));
        log.LogInfo("Wall alignment hook installed: EmoteConstraint.ActUponConstraints");
    }

    /// <summary>
    /// Harmony prefix. Returning true lets the API copy the bone as usual. Returning false skips
    /// that copy after this code has placed the bone itself. It acts only for the local, living
    /// owner in wall state while the locked wall clip is playing.
    /// </summary>
    private static bool AlignConstraint(EmoteConstraint __instance)
    {
        try
        {
            GameNetcodeStuff.PlayerControllerB player = WallRun.AnimationOwner;
            BoneMapper mapper = CustomEmotesAPI.localMapper;
            if (failed || player == null || !player.IsOwner || player.isPlayerDead || WallRun.AnimationState != 1 || mapper == null || mapper.playerController != player || lockedWall == null || mapper.currentClipName != lockedWall) return true;
            EmoteConstraint constraint = __instance;
            if (!constraint.constraintActive || constraint.onlyY || constraint.originalBone == null || constraint.emoteBone == null || mapper.emoteSkeletonAnimator == null || mapper.emoteSkeletonSMR == null || mapper.basePlayerModelSMR == null) return true;
            // Limits the work to constraints that link the emote skeleton to the local player's
            // own model.
            if (!mapper.emoteSkeletonSMR.bones.Contains(constraint.emoteBone) || !mapper.basePlayerModelSMR.Any((r) => r != null && r.bones.Contains(constraint.originalBone))) return true;
            Animator animator = mapper.emoteSkeletonAnimator;
            if (!animator.isHuman) return true;
            Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips), leftUpper = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg), rightUpper = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            if (hips == null || leftUpper == null || rightUpper == null) return true;
            Vector3 travel = Vector3.ProjectOnPlane(WallRun.WallDirection, Vector3.up);
            // The forward direction comes from the leg axis: with left-to-right along +x,
            // Cross(+x, up) gives +z.
            Vector3 facing = Vector3.ProjectOnPlane(Vector3.Cross(rightUpper.position - leftUpper.position, Vector3.up), Vector3.up);
            if (constraint.localTransforms && hips.parent != null)
            {
                // For local-space constraints, the facing is converted from the emote skeleton's
                // hips-parent space into the player model's matching parent space. That space is
                // found through the constraint whose emote bone is the hips.
                EmoteConstraint parentConstraint = mapper.basePlayerModelSMR.Where((r) => r != null).SelectMany((r) => r.bones).Where((t) => t != null).Select((t) => t.GetComponent<EmoteConstraint>()).FirstOrDefault((x) => x != null && x.emoteBone == hips);
                if (parentConstraint == null || parentConstraint.originalBone == null || parentConstraint.originalBone.parent == null) return true;
                facing = parentConstraint.originalBone.parent.TransformDirection(hips.parent.InverseTransformDirection(facing));
                facing = Vector3.ProjectOnPlane(facing, Vector3.up);
            }
            if (travel.sqrMagnitude < .001f || facing.sqrMagnitude < .001f) return true;
            // Signed yaw about up from facing to travel, plus the configured offset. For example,
            // facing +z and travel +x gives 90.
            float angle = Vector3.SignedAngle(facing, travel, Vector3.up) + wallBodyYaw.Value;
            Quaternion wallYaw = Quaternion.AngleAxis(angle, Vector3.up);
            if (constraint.localTransforms)
            {
                // In local mode only the hips are turned here. Other bones take the normal API
                // copy and follow through the hierarchy.
                if (constraint.emoteBone != hips) return true;
                constraint.originalBone.localPosition = constraint.emoteBone.localPosition;
                constraint.originalBone.localRotation = constraint.emoteBone.localRotation;
                constraint.originalBone.rotation = wallYaw * constraint.originalBone.rotation;
            }
            else
            {
                // In world mode each bone's position is rotated about the hips, and its rotation
                // is pre-multiplied by the same yaw.
                constraint.originalBone.position = hips.position + wallYaw * (constraint.emoteBone.position - hips.position);
                constraint.originalBone.rotation = wallYaw * constraint.emoteBone.rotation;
            }
            if (!reportedAlignment) { log.LogInfo($"Wall constraint alignment: local={constraint.localTransforms}, bone={constraint.originalBone.name}, facing={facing}, travel={travel}, yaw={angle}"); reportedAlignment = true; }
            return false;
        }
        catch (Exception e) { if (!warnedVisual) { log.LogWarning("Wall constraint alignment failed: " + e); warnedVisual = true; } return true; }
    }

    /// <summary>
    /// Not inlined, so the EmotesAPI and bundle work in this method runs only when it is called
    /// inside Tick's try block.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private static void Init()
    {
        initialized = true; log = BepInEx.Logging.Logger.CreateLogSource("LethalParkour.EmotesAPI");
        // Turning the Animations option off marks the class as failed, so Tick never touches the
        // API.
        if (!LethalParkour.Mod.Config.Bind("Animations", "Enabled", true).Value) { failed = true; return; }
        invertWallSide = LethalParkour.Mod.Config.Bind("Animations", "WallRunInvertSide", false, "Swap left and right wall poses.");
        wallBodyYaw = LethalParkour.Mod.Config.Bind("Animations", "WallBodyYaw", 0f, "Additional runtime constraint yaw in degrees. Change to 0, 90 or -90 if needed.");
        useSlideEntry = LethalParkour.Mod.Config.Bind("Animations", "UseSlideEntry", false, "Play corrected slide entry instead of immediately entering the low slide loop. Restart required.");
        bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(ParkourAnimation).Assembly.Location), "parkouranimations"));
        if (bundle == null) throw new Exception("Animation bundle missing");
        // First throws if a named clip is missing. Tick's catch then turns the animations off.
        var clips = bundle.LoadAllAssets<AnimationClip>(); var slideStart = clips.First((c) => c.name == "Slide_Start"); var slideLoop = clips.First((c) => c.name == "Slide_Loop");
        log.LogInfo($"Slide clips humanoid: start={slideStart.isHumanMotion}, loop={slideLoop.isHumanMotion}");
        if (!slideStart.isHumanMotion || !slideLoop.isHumanMotion) throw new Exception("Slide clips must be humanoid");
        // UseSlideEntry is read only here, so changing it needs a restart. The primary clip is the
        // entry or the loop, and the loop always follows as the secondary clip.
        CustomEmoteParams slide = new CustomEmoteParams { primaryAnimationClips = new[] { useSlideEntry.Value ? slideStart : slideLoop }, secondaryAnimationClips = new[] { slideLoop }, internalName = "parkour_slide", displayName = "Parkour Slide", stopWhenMove = false, preventMovement = false, visible = false, allowJoining = false, forceCameraMode = false, animateHealthbar = false, thirdPerson = false, allowThirdPerson = false, willGetClaimedByDMCA = false };
        if (slide.OwnerPlugin == null) throw new Exception("Direct constructor did not resolve owner plugin");
        EmoteImporter.ImportEmote(slide); slideKey = slide.internalName;
        log.LogInfo("Registered slide: " + slideKey);
        wallLeftKey = RegisterWall(clips.First((c) => c.name == "WallRun_Left"), "left");
        wallRightKey = RegisterWall(clips.First((c) => c.name == "WallRun_Right"), "right");
    }

    private static string RegisterWall(AnimationClip clip, string side)
    {
        if (!clip.isHumanMotion) throw new Exception("Wall clip must be humanoid: " + side);
        // Using the same clip as primary and secondary keeps the wall pose repeating.
        CustomEmoteParams parameters = new CustomEmoteParams { primaryAnimationClips = new[] { clip }, secondaryAnimationClips = new[] { clip }, internalName = "parkour_wallrun_" + side, displayName = "Parkour Wall Run " + side, stopWhenMove = false, preventMovement = false, visible = false, allowJoining = false, forceCameraMode = false, animateHealthbar = false, thirdPerson = false, allowThirdPerson = false, willGetClaimedByDMCA = false };
        EmoteImporter.ImportEmote(parameters); log.LogInfo("Registered wall run: " + parameters.internalName); return parameters.internalName;
    }

    /// <summary>
    /// Read by reflection; a mapper without a canEmote field counts as able to emote.
    /// </summary>
    private static bool CanEmote(object mapper) { FieldInfo f = AccessTools.Field(mapper.GetType(), "canEmote"); return f == null || (bool)f.GetValue(mapper); }
    /// <summary>
    /// Returns null when the field is missing or is not a string.
    /// </summary>
    private static string CurrentClip(object mapper) { return AccessTools.Field(mapper.GetType(), "currentClipName")?.GetValue(mapper) as string; }

    internal static void Tick()
    {
        if (failed) return;
        try
        {
            // initialized is set at the start of Init, so Init runs only once. A throw from it
            // lands in the catch below and sets failed.
            if (!initialized) Init(); if (failed) return;
            GameNetcodeStuff.PlayerControllerB player = WallRun.AnimationOwner; bool valid = player != null && player.IsOwner && !player.isPlayerDead;
            bool wall = valid && WallRun.AnimationState == 1;
            // Cross(up, travel) points to the right of travel. If that points into the wall, the
            // right pose is used, and the invert option swaps it. For example, travel +z with
            // normal -x gives a dot of 1, so the right pose is chosen.
            if (wall) { Vector3 travel = WallRun.WallDirection; if (lockedWall == null) { lockedWall = ((Vector3.Dot(Vector3.Cross(Vector3.up, travel), -WallRun.WallNormal) > 0) != invertWallSide.Value ? wallRightKey : wallLeftKey); log.LogInfo("Locked wall pose: " + lockedWall + ", travel=" + travel); } }
            else { lockedWall = null; RestoreVisual(); reportedAlignment = false; }
            // Wall state plays the locked side, slide state plays the slide key, and anything else
            // asks for no emote.
            string desired = wall ? lockedWall : (valid && WallRun.AnimationState == 2 ? slideKey : null);
            BoneMapper mapper = CustomEmotesAPI.localMapper;
            // Clearing requested makes the desired emote be requested again once a mapper appears.
            if (mapper == null) { playing = false; requested = null; return; }
            InstallMapperHook(mapper);
            // If canEmote is false, requested is left unchanged, so the same change is tried again
            // on the next tick.
            if (desired != requested && CanEmote(mapper))
            {
                if (desired != null) { CustomEmotesAPI.PlayAnimation(desired); playing = true; log.LogInfo("Requested API animation: " + desired); }
                else { if (playing && CurrentClip(mapper) == requested) CustomEmotesAPI.PlayAnimation("none"); playing = false; }
                requested = desired;
            }
        }
        catch (Exception e) { RestoreVisual(); lockedWall = null; failed = true; log?.LogWarning($"API animation disabled: {e}"); }
    }

    internal static void Dispose()
    {
        // Removes the alignment prefix before the active emote is stopped.
        RestoreVisual(); lockedWall = null; mapperPatch?.UnpatchSelf();
        // Uses the same still-ours check as Tick before stopping. Errors are only logged, so the
        // cleanup below still runs.
        try { if (playing && CustomEmotesAPI.localMapper != null && CurrentClip(CustomEmotesAPI.localMapper) == requested) CustomEmotesAPI.PlayAnimation("none"); } catch (Exception e) { log?.LogWarning(e); }
        playing = false;
    }
}
