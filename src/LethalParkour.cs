/*
 * Plugin entry point that binds the movement, sliding, wall-run, mantle, camera and control
 * settings. It applies the Harmony patches for the adrenaline, wall-run and camera classes, each
 * under its own Harmony instance. The jump and crouch hooks are patched only when reflection finds
 * those methods, and whether they were found is logged. Each LateUpdate it drives the camera,
 * animation and audio updates, and it tears them down when destroyed.
 */
using BepInEx; using BepInEx.Configuration; using HarmonyLib; using UnityEngine; using UnityEngine.InputSystem; using System;

/// <summary>
/// The high execution order makes this LateUpdate run after scripts with the default order.
/// </summary>
[BepInPlugin("belratra.lethalparkour","LethalParkour","1.0.0"), BepInDependency("com.weliveinasociety.CustomEmotesAPI", BepInDependency.DependencyFlags.HardDependency), DefaultExecutionOrder(10000)]
public sealed class LethalParkour : BaseUnityPlugin
{
    /// <summary>
    /// Static instance is set in Awake and stays null before that.
    /// </summary>
    internal static LethalParkour Mod; internal ConfigEntry<float> Speed, Duration, Drain, Jump, Push, Cooldown, DownwardSpeed, Tilt, TiltSpeed, Adhesion, SeamGrace, MantleHeight, MantleReach, MantleSpeed;
    internal ConfigEntry<bool> Enabled, MantleDebug, SlideDebug, WallDebug; internal ConfigEntry<float> WallReach;
    internal ConfigEntry<Key> SlideKey; internal ConfigEntry<float> BoostCost, BoostSpeed, BoostCooldown, BoostClickWindow; internal ConfigEntry<float> SlideMinRun, SlideHeight, SlideMax, SlideFriction, SlideGravity, SlideSteer;
    internal ConfigEntry<Key> RunKey, MantleKey;
    /// <summary>
    /// Logging only happens when the matching Debug setting is on.
    /// </summary>
    internal void SlideLog(string message) { if (SlideDebug.Value) Logger.LogInfo("Slide: " + message); }
    internal void MantleLog(string message) { if (MantleDebug.Value) Logger.LogInfo("Mantle: " + message); }
    void Awake()
    {
        // The adrenaline and audio settings bind first, and the adrenaline patches are applied
        // before the other settings bind.
        Mod = this; Adrenaline.Init(Config); ParkourAudio.Init(Config); Harmony adrenaline = new Harmony("belratra.lethalparkour.adrenaline"); adrenaline.PatchAll(typeof(Adrenaline)); adrenaline.PatchAll(typeof(AdrenalineAttack));
        BoostClickWindow = Config.Bind("Sliding","BoostDoubleClickSeconds",.3f); BoostCost = Config.Bind("Sliding","BoostStaminaCost",.15f); BoostSpeed = Config.Bind("Sliding","BoostSpeed",4f); BoostCooldown = Config.Bind("Sliding","BoostCooldown",.6f);
        SlideKey = Config.Bind("Sliding","ActivationKey",Key.C); SlideDebug = Config.Bind("Sliding","Debug",true);
        SlideMinRun = Config.Bind("Sliding","MinimumRunSpeed",3.5f); SlideHeight = Config.Bind("Sliding","CapsuleHeight",.85f); SlideMax = Config.Bind("Sliding","MaxSpeed",22f); SlideFriction = Config.Bind("Sliding","Friction",2f); SlideGravity = Config.Bind("Sliding","SlopeAcceleration",16f); SlideSteer = Config.Bind("Sliding","SteeringDegreesPerSecond",75f);
        WallDebug = Config.Bind("WallRun","Debug",true); WallReach = Config.Bind("WallRun","Reach",1.5f);
        RunKey = Config.Bind("Controls","WallRunKey",Key.Q,"Hold to latch onto a nearby wall");
        MantleKey = Config.Bind("Controls","MantleKey",Key.Space,"Hold near an obstacle to mantle");
        SeamGrace = Config.Bind("Movement","SeamGrace",.18f);
        MantleDebug = Config.Bind("Mantle","Debug",true); MantleHeight = Config.Bind("Mantle","MaxHeight",2f); MantleReach = Config.Bind("Mantle","Reach",1.5f); MantleSpeed = Config.Bind("Mantle","Speed",5f);
        Enabled = Config.Bind("Movement","Enabled",true); Speed = Config.Bind("Movement","Speed",8f); Duration = Config.Bind("Movement","WallRunMaximumDuration",7f); Drain = Config.Bind("Movement","WallRunStaminaPerSecondV2",1f/14f); Jump = Config.Bind("Movement","JumpVelocity",7f); Push = Config.Bind("Movement","JumpAwaySpeed",5f);
        Cooldown = Config.Bind("Movement","Cooldown",.5f); DownwardSpeed = Config.Bind("Movement","DownwardSpeed",1f); Tilt = Config.Bind("Camera","TiltDegrees",15f); TiltSpeed = Config.Bind("Camera","TiltSpeed",10f);
        Adhesion = Config.Bind("Movement","AdhesionSpeed",2f);
        new Harmony("belratra.lethalparkour").PatchAll(typeof(WallRun));
        new Harmony("belratra.lethalparkour.camera").PatchAll(typeof(WallCamera));
        var mantleJump = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB),"Jump_performed",new Type[]{typeof(InputAction.CallbackContext)});
        Logger.LogInfo("Mantle jump hook found: " + (mantleJump != null));
        // The prefix method is taken from WallRun by name, so renaming BeforeJump would make this
        // patch fail.
        if (mantleJump != null) new Harmony("belratra.lethalparkour.mantle").Patch(mantleJump, prefix: new HarmonyMethod(typeof(WallRun), "BeforeJump"));
        var crouch = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB),"Crouch",new Type[]{typeof(bool)});
        // BeforeCrouch is also found by name, and the patch is skipped if Crouch(bool) doesn't
        // exist.
        if (crouch != null) new Harmony("belratra.lethalparkour.posture").Patch(crouch, prefix: new HarmonyMethod(typeof(WallRun), "BeforeCrouch"));
        Logger.LogInfo("LethalParkour 1.0.0 loaded; crouch hook found: " + (crouch != null));
    }
    /// <summary>
    /// Runs every frame after Update, so it sees the movement state for that frame.
    /// </summary>
    void LateUpdate() { WallCamera.Apply(); ParkourAnimation.Tick(); ParkourAudio.Tick(); }
    void OnDestroy() { WallCamera.Restore(); ParkourAnimation.Dispose(); ParkourAudio.Dispose(); }
}
