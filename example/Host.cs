/*
 * The start: it does the mod loader's and the game's part for the plugin, and no more. It creates
 * the plugin on a GameObject as the loader does, builds a small scene (floor, wall, crate) with one
 * owned player, and runs frames at 60 a second from a script read a step a line:
 *   <frames> [key ...]   hold these keys (Key names, or Click for the left mouse button)
 *   turn <degrees>       turn the player about the vertical axis
 *   enemy <x> <z> <name> spawn an enemy of that type name at (x, 0, z)
 *   bite                 the last enemy collides with the player
 * After each step it prints the player's status; at the end it destroys the plugin's GameObject.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EmotesAPI;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

public sealed class Host : IDisposable
{
    public const float Delta = 1f / 60f;
    public readonly PlayerControllerB Player;
    public readonly Transform Hips;
    private readonly List<GameObject> objects = new List<GameObject>();
    private readonly List<EnemyAI> enemies = new List<EnemyAI>();
    private Vector3 lastPosition;

    public static void Main()
    {
        GameObject plugin = StartPlugin();
        var host = new Host();
        for (string line; (line = Console.ReadLine()) != null;)
            if (line.Trim().Length > 0) { host.Run(line); Console.WriteLine(host.Status()); }
        Object.Destroy(plugin);
    }

    /// <summary>Creates the plugin as the loader does; its Awake runs here.</summary>
    public static GameObject StartPlugin()
    {
        var plugin = new GameObject("LethalParkour");
        plugin.AddComponent<LethalParkour>();
        return plugin;
    }

    public Host()
    {
        Box("Floor", new Vector3(-500, -1, -500), new Vector3(500, 0, 500));
        Box("Wall", new Vector3(1.5f, 0, 3), new Vector3(2, 4, 40));
        Box("Crate", new Vector3(-1, 0, -3), new Vector3(1, 1, -2));
        StartOfRound.Instance = new StartOfRound { inShipPhase = false };
        RoundManager.Instance = new RoundManager();

        GameObject body = Add(new GameObject("Player"));
        CharacterController controller = body.AddComponent<CharacterController>();
        controller.height = 2; controller.radius = .4f; controller.center = new Vector3(0, 1, 0);
        var camera = new GameObject("PlayerCamera"); camera.transform.parent = body.transform; camera.transform.localPosition = new Vector3(0, 1.7f, 0);
        Player = body.AddComponent<PlayerControllerB>();
        Player.IsOwner = true; Player.isPlayerControlled = true; Player.thisController = controller; Player.gameplayCamera = camera.AddComponent<Camera>();
        Player.health = 100; Player.sprintMeter = 1; Player.carryWeight = 1;

        var model = new GameObject("PlayerModel"); model.transform.parent = body.transform;
        Hips = Bone("Hips", model.transform, new Vector3(0, 1, 0));
        model.AddComponent<SkinnedMeshRenderer>().bones = new[] { Hips, Bone("LeftUpperLeg", Hips, new Vector3(-.1f, 0, 0)), Bone("RightUpperLeg", Hips, new Vector3(.1f, 0, 0)) };
        model.AddComponent<BoneMapper>();
    }

    private GameObject Add(GameObject o) { objects.Add(o); return o; }

    private static Transform Bone(string name, Transform parent, Vector3 local)
    {
        var bone = new GameObject(name).transform; bone.parent = parent; bone.localPosition = local;
        return bone;
    }

    /// <summary>A box collider spanning min to max.</summary>
    public GameObject Box(string name, Vector3 min, Vector3 max)
    {
        GameObject box = Add(new GameObject(name));
        box.transform.position = (min + max) * .5f; box.AddComponent<BoxCollider>().size = max - min;
        return box;
    }

    /// <summary>
    /// Holds the keys for that many frames. A Space press calls Jump_performed and a LeftCtrl press
    /// calls Crouch before the frame's Update, as the game's input does.
    /// </summary>
    public void Step(int frames, params string[] keys)
    {
        var held = keys.Where((k) => k != "Click").Select((k) => Enum.Parse<Key>(k, true)).ToList();
        for (int i = 0; i < frames; i++)
        {
            Keyboard.current.Hold(held); Mouse.current.leftButton.Hold(keys.Contains("Click"));
            lastPosition = Player.transform.position;
            Engine.Step(Delta, () =>
            {
                if (Keyboard.current.spaceKey.wasPressedThisFrame) Player.Jump_performed(default);
                if (Keyboard.current[Key.LeftCtrl].wasPressedThisFrame) Player.Crouch(!Player.isCrouching);
            });
        }
    }

    public void Turn(float degrees) => Player.transform.rotation = Quaternion.AngleAxis(degrees, Vector3.up) * Player.transform.rotation;

    public EnemyAI Enemy(float x, float z, string name)
    {
        GameObject body = Add(new GameObject(name)); body.transform.position = new Vector3(x, 0, z);
        BoxCollider box = body.AddComponent<BoxCollider>(); box.center = new Vector3(0, 1, 0); box.size = new Vector3(1, 2, 1);
        EnemyAI enemy = body.AddComponent<EnemyAI>(); enemy.enemyType = new EnemyType { enemyName = name };
        RoundManager.Instance.SpawnedEnemies.Add(enemy); enemies.Add(enemy);
        return enemy;
    }

    public void Bite() => enemies.Last().OnCollideWithPlayer(Player.thisController);

    /// <summary>Runs one script line.</summary>
    public void Run(string line)
    {
        string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
        switch (p[0])
        {
            case "turn": Turn(F(1)); break;
            case "enemy": Enemy(F(1), F(2), string.Join(" ", p.Skip(3))); break;
            case "bite": Bite(); break;
            default: Step(int.Parse(p[0]), p.Skip(1).ToArray()); break;
        }
    }

    private static float Yaw(Vector3 forward) => Mathf.DeltaAngle(0, (float)Math.Atan2(forward.x, forward.z) * Mathf.Rad2Deg);

    /// <summary>The horizontal distance covered in the last frame, per second.</summary>
    public float Speed { get { Vector3 moved = Player.transform.position - lastPosition; moved.y = 0; return moved.magnitude / Delta; } }

    public string Status()
    {
        Vector3 pos = Player.transform.position;
        return string.Format(CultureInfo.InvariantCulture, "t={0:F2} pos={1} speed={2:F2} grounded={3} crouch={4} height={5:F2} stamina={6:F2} health={7} roll={8:F2} emote={9} hips={10:F2}",
            Time.time, pos, Speed, Player.thisController.isGrounded, Player.isCrouching, Player.thisController.height, Player.sprintMeter, Player.health,
            Mathf.DeltaAngle(0, Player.gameplayCamera.transform.localEulerAngles.z), CustomEmotesAPI.localMapper?.currentClipName ?? "-", Yaw(Hips.forward));
    }

    public void Dispose() { foreach (GameObject o in objects) Object.Destroy(o); }
}
