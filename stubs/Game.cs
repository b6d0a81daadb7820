/*
 * Stand-in for the game: the network base class, the player controller with its plain walking,
 * sprinting, crouching, jumping and gravity, the round singletons and enemies that hurt a player
 * they collide with. Every method that the plugin patches is kept from inlining, so a patch is
 * never bypassed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Set by the host for the player this machine controls.</summary>
        public bool IsOwner { get; set; }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : Unity.Netcode.NetworkBehaviour
    {
        public const float JumpForce = 5, GravityPull = 20, MaxFall = 40;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public int health = 100;
        public float movementSpeed = 5, sprintMeter = 1, carryWeight = 1, fallValue, fallValueUncapped;
        public bool criticallyInjured, isPlayerControlled, isPlayerDead, isClimbingLadder, inSpecialInteractAnimation, isCrouching, isSprinting;

        /// <summary>
        /// W/A/S/D walk at movementSpeed over carryWeight; LeftShift doubles it while the sprint
        /// meter lasts (draining 0.1 a second, refilling when not sprinting); crouching halves it.
        /// Gravity acts through the fall values, and the controller moves once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead || thisController == null) return;
            Keyboard k = Keyboard.current;
            Vector3 input = Vector3.ProjectOnPlane(transform.forward * ((k.wKey.isPressed ? 1 : 0) - (k.sKey.isPressed ? 1 : 0)) + transform.right * ((k.dKey.isPressed ? 1 : 0) - (k.aKey.isPressed ? 1 : 0)), Vector3.up).normalized;
            isSprinting = k[Key.LeftShift].isPressed && !isCrouching && input != Vector3.zero && sprintMeter > .01f;
            sprintMeter = Mathf.Clamp01(sprintMeter + (isSprinting ? -.1f : .1f) * Time.deltaTime);
            float speed = movementSpeed / carryWeight * (isSprinting ? 2 : 1) * (isCrouching ? .5f : 1);
            if (thisController.isGrounded && fallValue < 0) fallValue = fallValueUncapped = -1;
            else { fallValue = Mathf.Max(-MaxFall, fallValue - GravityPull * Time.deltaTime); fallValueUncapped -= GravityPull * Time.deltaTime; }
            thisController.Move((input * speed + Vector3.up * fallValue) * Time.deltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead || isCrouching || !thisController.isGrounded) return;
            fallValue = fallValueUncapped = JumpForce;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Crouch(bool crouch) { isCrouching = crouch; }
    }
}

public sealed class StartOfRound
{
    public static StartOfRound Instance;
    public bool inShipPhase;
}

public sealed class RoundManager
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
}

public sealed class EnemyType
{
    public string enemyName;
}

public class EnemyAI : Unity.Netcode.NetworkBehaviour
{
    public const int Damage = 20;
    public EnemyType enemyType;
    public bool isEnemyDead;
    public int currentBehaviourStateIndex;

    /// <summary>Hurts the player that the colliding collider belongs to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnCollideWithPlayer(Collider other)
    {
        var player = other.GetComponent<GameNetcodeStuff.PlayerControllerB>();
        if (player != null && !isEnemyDead && !player.isPlayerDead) player.health -= Damage;
    }
}
