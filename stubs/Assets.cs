/*
 * Stand-in for the engine's camera, skinned meshes, animation assets and audio. There is no
 * renderer and no sound device: the camera only projects points, an asset bundle is a text file
 * that names its clips, and an audio source writes "[audio] play|loop|stop <clip>" lines.
 */
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60, aspect = 16f / 9f, nearClipPlane = .3f, farClipPlane = 1000;
        /// <summary>x and y run 0–1 across the view for points in front; z is the depth in metres.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float h = local.z * (float)Math.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            return new Vector3(.5f + local.x / (h * aspect) * .5f, .5f + local.y / h * .5f, local.z);
        }
    }

    public sealed class SkinnedMeshRenderer : Component
    {
        public Transform[] bones = new Transform[0];
    }

    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg }

    /// <summary>Human when a bone named Hips lies under it; a bone is found by its name.</summary>
    public sealed class Animator : Behaviour
    {
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;
        public Transform GetBoneTransform(HumanBodyBones bone) => transform.Walk().FirstOrDefault((t) => t.name == bone.ToString());
    }

    public sealed class AnimationClip : Object
    {
        public bool isHumanMotion { get; internal set; }
    }

    /// <summary>
    /// A bundle file holds one clip a line, "name humanoid" or "name generic"; lines starting
    /// with # are comments.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private AnimationClip[] clips;
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var clips = File.ReadAllLines(path).Select((l) => l.Trim()).Where((l) => l.Length > 0 && !l.StartsWith("#"))
                .Select((l) => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Select((p) => new AnimationClip { name = p[0], isHumanMotion = p.Length > 1 && p[1] == "humanoid" });
            return new AssetBundle { name = Path.GetFileName(path), clips = clips.ToArray() };
        }
        public T[] LoadAllAssets<T>() where T : Object => clips.OfType<T>().ToArray();
    }

    public sealed class AudioClip : Object
    {
        /// <summary>A silent clip of the given length.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; Console.WriteLine("[audio] " + (loop ? "loop " : "play ") + clip?.name); }
        public void Stop() { if (isPlaying) Console.WriteLine("[audio] stop " + clip?.name); isPlaying = false; }
        public void PlayOneShot(AudioClip oneShot, float volumeScale) => Console.WriteLine("[audio] play " + oneShot?.name);
    }
}
