// The host's part: what BepInEx and the game do to load the mod, wake the enemy director and spawn
// the level's enemies, then frames in which the player walks up to the Shy Guy and looks at his face
// under the lamp. Optional argument: the seconds to run (60 by default).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 60f;
UnityEngine.Random.InitState(1);
Directory.CreateDirectory(Paths.ConfigPath);
File.WriteAllText(Path.Combine(Paths.ConfigPath, "galletia.shyguy.cfg"), "[Testing]\nAlwaysSpawn = true\n");
Chainloader.Load(typeof(REPOLib.Plugin), typeof(ShyGuy.Plugin));

var level = Level.Load();
level.Director.gameObject.SetActive(true);
level.Director.totalAmount = 1;
level.Director.AmountSetup();
level.Director.SpawnEnemies();
var shy = level.Director.enemiesSpawned.Select(p => p.GetComponentInChildren<ShyGuy.ShyGuyAI>(true)).First(a => a);
var player = level.Player;

const float frame = 1f / 30f;
var state = (ShyGuy.ShyGuyAI.State)(-1);
int health = player.playerHealth.health;
for (float t = 0f; t < seconds && !player.deadSet; t += frame)
{
    // Up to a spot in front of his face, then stand and look.
    var body = shy.model ? shy.model.parent : shy.transform;
    if (shy.state < ShyGuy.ShyGuyAI.State.Rage && !player.isTumbling)
    {
        var spot = body.position + body.forward * 5f - player.transform.position;
        spot.y = 0f;
        player.transform.position += spot.normalized * Mathf.Min(spot.magnitude, 3f * frame);
    }
    if (shy.head) Level.LookAt(player, shy.head.position);
    Engine.Step(frame);
    if (shy.state != state) Console.WriteLine($"{Time.time,6:0.0} s  Shy Guy: {state = shy.state}");
    if (player.playerHealth.health != health) Console.WriteLine($"{Time.time,6:0.0} s  player health: {health = player.playerHealth.health}");
}
Console.WriteLine(player.deadSet ? "The player is dead." : "Time is up.");
