// The start: plays the host's part. The game boots, BepInEx loads the plug-in onto a GameObject,
// then for a few levels: a small level is laid, the director draws, the level generates and game
// frames run for a while. The plug-in's log goes to the console.
using System;
using Matriochka;
using UnityEngine;

var game = new GameObject("Game");
UnityEngine.Object.DontDestroyOnLoad(game);
game.AddComponent<EnemyDirector>();
game.AddComponent<Plugin>();

for (int n = 1; n <= 3; n++)
{
    Console.WriteLine($"--- Level {n}");
    Engine.LoadScene();
    // a new level takes frames to generate
    Engine.Step();
    LevelGenerator level = LevelGenerator.Lay();
    EnemyDirector.instance.AmountSetup();
    level.Generate();
    Engine.Run(40f);
    Console.WriteLine($"After 40 s: player health {PlayerAvatar.instance.playerHealth.health}.");
}
