/*
 * Builds the mod's Sound objects from embedded wav clips and plays them once at a world position.
 * Make turns each named wav into a clip through Wav.Load, skipping any that fail, and Play scales
 * the sound's pitch for one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Matriochka;

//the mod's sounds, built from embedded wav files
internal static class Sounds
{
    public static Sound Laugh;
    public static Sound LaughSmall;
    public static Sound Roll;
    public static Sound Pop;
    public static Sound Bonk;
    public static Sound Tick;
    public static Sound RunDown;
    public static Sound Snap;
    public static Sound Hurt;
    public static Sound Death;
    public static Sound DeathSpark;
    public static Sound Stun;
    public static Sound StunOutro;
    public static Sound Break;          //a shell cracks open

    //One-shot at a point.
    public static void Play(Sound s, Vector3 pos, float volume = 1.0f, float pitch = 1.0f)
    {
        //a sound without clips has nothing to play
        if (s == null || s.Sounds == null || s.Sounds.Length == 0) return;
        //Pitch is the sound's own field: restore it so the next play isn't affected.
        var basePitch = s.Pitch;
        try
        {
            // The multiplier stacks on the stored pitch: a base of 1.0 with pitch 1.2 plays at
            // 1.2, and finally brings it back to 1.0 even if Play throws.
            s.Pitch = basePitch * pitch;
            s.Play(pos, volume, 1.0f, 1.0f, 1.0f);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Sound play failed: " + e.Message);
        }
        finally
        {
            s.Pitch = basePitch;
        }
    }

    internal static Sound Make(string name, AudioManager.AudioType type, float volume, float spatial,
        float pitchRandom, params string[] wavs)
    {
        var clips = new List<AudioClip>();
        foreach (var f in wavs)
            try
            {
                // Each file is read as an embedded resource with the Matriochka. prefix, and its
                // clip is named after the sound and the file.
                clips.Add(Wav.Load("Matriochka." + f, name + " " + f));
            }
            catch (Exception e)
            {
                // A bad file is skipped; if all fail, the Sound has no clips and Play ignores it.
                Plugin.Log.LogWarning($"Sound {f}: {e.Message}");
            }
        return new Sound
        {
            Sounds = clips.ToArray(), Type = type, Volume = volume, VolumeRandom = 0.05f, Pitch = 1.0f,
            PitchRandom = pitchRandom, SpatialBlend = spatial, Doppler = 0.0f, ReverbMix = 1.0f,
            FalloffMultiplier = 1.0f, OffscreenVolume = 1.0f, OffscreenFalloff = 1.0f,
            LowPassIgnoreColliders = new List<Collider>()
        };
    }
}
