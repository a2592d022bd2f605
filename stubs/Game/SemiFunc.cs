// Stand-in for the game's SemiFunc helpers, GameManager, AudioManager and Sound.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.Multiplayer();
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance;
    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.all.FindAll(p => p);
    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent);

    public static LayerMask LayerMaskGetVisionObstruct() =>
        LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "Enemy");

    // the stock spawn: a level point outside the truck
    public static bool EnemySpawn(Enemy enemy)
    {
        List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints.FindAll(p => p && !p.Truck) : null;
        if (points == null || points.Count == 0) return false;
        enemy.EnemyTeleported(points[UnityEngine.Random.Range(0, points.Count)].transform.position);
        return true;
    }
}

public static class GameManager
{
    /// <summary>Host side: 1 in a multiplayer game.</summary>
    public static int gameMode;
    public static bool Multiplayer() => gameMode == 1;
}

public class AudioManager
{
    public enum AudioType { Default }
}

[Serializable]
public class Sound
{
    /// <summary>Host side: every sound played, in order.</summary>
    public static readonly List<Sound> Played = new();
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 1f, VolumeRandom, Pitch = 1f, PitchRandom, SpatialBlend = 1f, Doppler = 1f, ReverbMix = 1f;
    public float FalloffMultiplier = 1f, OffscreenVolume = 1f, OffscreenFalloff = 1f;
    public List<Collider> LowPassIgnoreColliders = new();

    /// <summary>
    /// Records the sound and ignores the position and every multiplier, where the game plays it at
    /// that position.
    /// </summary>
    public void Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier) => Played.Add(this);
}
