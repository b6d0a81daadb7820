/*
 * Stand-in for the emotes library: emote registration by internal name, the local player's bone
 * mapper with its emote skeleton, and the constraints that copy the skeleton's pose onto the
 * player model each LateUpdate while an emote plays. No clip is sampled: the skeleton keeps the
 * pose it was copied with.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using EmotesAPI;
using UnityEngine;

namespace LethalEmotesAPI.ImportV2
{
    public sealed class CustomEmoteParams
    {
        public AnimationClip[] primaryAnimationClips, secondaryAnimationClips;
        public string internalName, displayName;
        public bool stopWhenMove, preventMovement, visible, allowJoining, forceCameraMode, animateHealthbar, thirdPerson, allowThirdPerson, willGetClaimedByDMCA;
        /// <summary>The plugin whose assembly constructs these parameters.</summary>
        public BepInPlugin OwnerPlugin;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEmoteParams()
        {
            OwnerPlugin = Assembly.GetCallingAssembly().GetTypes().Select((t) => t.GetCustomAttribute<BepInPlugin>()).FirstOrDefault((a) => a != null);
        }
    }

    public static class EmoteImporter
    {
        public static void ImportEmote(CustomEmoteParams emote) => CustomEmotesAPI.emotes[emote.internalName] = emote;
    }
}

namespace EmotesAPI
{
    public static class CustomEmotesAPI
    {
        internal static readonly Dictionary<string, LethalEmotesAPI.ImportV2.CustomEmoteParams> emotes = new Dictionary<string, LethalEmotesAPI.ImportV2.CustomEmoteParams>();
        public static BoneMapper localMapper;

        /// <summary>Plays a registered emote on the local mapper; "none" stops the one playing.</summary>
        public static void PlayAnimation(string animationName)
        {
            if (localMapper == null || animationName != "none" && !emotes.ContainsKey(animationName)) return;
            localMapper.currentClipName = animationName == "none" ? null : animationName;
            foreach (EmoteConstraint c in localMapper.constraints) c.constraintActive = localMapper.currentClipName != null;
        }
    }

    /// <summary>
    /// Added to a player's model: builds the emote skeleton as a copy of the model's bones, with
    /// the same names, and links each model bone to its copy through an EmoteConstraint.
    /// </summary>
    public sealed class BoneMapper : MonoBehaviour
    {
        public GameNetcodeStuff.PlayerControllerB playerController;
        public string currentClipName;
        public Animator emoteSkeletonAnimator;
        public SkinnedMeshRenderer emoteSkeletonSMR;
        public SkinnedMeshRenderer[] basePlayerModelSMR;
        internal readonly List<EmoteConstraint> constraints = new List<EmoteConstraint>();

        private void Awake()
        {
            playerController = GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
            basePlayerModelSMR = GetComponentsInChildren<SkinnedMeshRenderer>();
            var skeleton = new GameObject("EmoteSkeleton"); skeleton.transform.parent = transform;
            skeleton.transform.localPosition = Vector3.zero; skeleton.transform.localRotation = Quaternion.identity;
            var copies = new Dictionary<Transform, Transform>();
            foreach (Transform bone in basePlayerModelSMR.SelectMany((r) => r.bones).Distinct())
            {
                var copy = new GameObject(bone.name).transform;
                copy.parent = bone.parent != null && copies.TryGetValue(bone.parent, out Transform p) ? p : skeleton.transform;
                copy.position = bone.position; copy.rotation = bone.rotation; copies[bone] = copy;
                EmoteConstraint constraint = bone.gameObject.AddComponent<EmoteConstraint>();
                constraint.originalBone = bone; constraint.emoteBone = copy; constraints.Add(constraint);
            }
            emoteSkeletonSMR = skeleton.AddComponent<SkinnedMeshRenderer>(); emoteSkeletonSMR.bones = copies.Values.ToArray();
            emoteSkeletonAnimator = skeleton.AddComponent<Animator>();
            if (playerController != null && playerController.IsOwner) CustomEmotesAPI.localMapper = this;
        }
    }

    public sealed class EmoteConstraint : MonoBehaviour
    {
        public bool constraintActive, onlyY, localTransforms;
        public Transform originalBone, emoteBone;

        private void LateUpdate() => ActUponConstraints();

        /// <summary>Copies the emote bone's pose onto the model bone while active.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActUponConstraints()
        {
            if (!constraintActive || originalBone == null || emoteBone == null) return;
            if (localTransforms) { originalBone.localPosition = emoteBone.localPosition; originalBone.localRotation = emoteBone.localRotation; }
            else { originalBone.position = emoteBone.position; originalBone.rotation = emoteBone.rotation; }
        }
    }
}
