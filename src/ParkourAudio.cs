/*
 * Plays the plugin's sounds for the local player: a jump cue on each wall jump and a rush loop for
 * as long as an adrenaline surge lasts. Both clips are silent placeholders made in code. Tick keeps
 * the loop in step with Adrenaline every frame on one AudioSource, added to the player's GameObject
 * the first time it is needed, and Dispose stops the loop and destroys that source.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

internal static class ParkourAudio
{
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> volume;
    private static AudioClip jumpCue, rushLoop;
    /// <summary>
    /// The source sits on owner's GameObject at Volume. A call for another player disposes it and
    /// adds a new one there.
    /// </summary>
    private static AudioSource source;
    private static PlayerControllerB owner;

    internal static void Init(ConfigFile config)
    {
        enabled = config.Bind("Audio", "Enabled", true); volume = config.Bind("Audio", "Volume", .5f);
        jumpCue = AudioClip.Create("parkour_jump", 4410, 1, 44100, false); rushLoop = AudioClip.Create("parkour_rush", 44100, 1, 44100, false);
    }

    private static AudioSource Source(PlayerControllerB player)
    {
        if (owner != player || source == null) { Dispose(); owner = player; source = player.gameObject.AddComponent<AudioSource>(); }
        source.volume = Mathf.Clamp01(volume.Value); return source;
    }

    /// <summary>
    /// The loop plays while the local player is rushing and sound is on, and stops when the surge
    /// ends, sound is turned off or the local player changes.
    /// </summary>
    internal static void Tick()
    {
        PlayerControllerB player = Adrenaline.LocalPlayer;
        bool rush = enabled.Value && player != null && Adrenaline.AudioRushing;
        if (source != null && source.isPlaying && (!rush || owner != player)) source.Stop();
        if (!rush) return;
        AudioSource s = Source(player);
        if (!s.isPlaying) { s.clip = rushLoop; s.loop = true; s.Play(); }
    }

    internal static void Jump(PlayerControllerB player) { if (enabled.Value && player != null) Source(player).PlayOneShot(jumpCue, 1); }

    internal static void Dispose() { if (source != null) { source.Stop(); Object.Destroy(source); } source = null; owner = null; }
}
