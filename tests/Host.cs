// The host's part for the tests: the plugins loaded once as BepInEx does (with a hand-edited
// settings file: Health out of its range, HitDamage out of its type's), a fresh stand-in level per
// test with its director awake, the Shy Guy spawned from his registered setup, and frames run until
// something happens.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ShyGuy;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShyGuy.Tests;

static class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "shyguy-tests-" + Environment.ProcessId);
    public static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

    static Host()
    {
        Paths.GameRootPath = Root;
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, "[Shy Guy]\nHealth = 10\nHitDamage = 99999999999\n");
        Chainloader.Load(typeof(REPOLib.Plugin), typeof(Plugin));
    }

    /// <summary>A fresh level whose director has woken (and so built and registered the Shy Guy).</summary>
    public static Level Level()
    {
        UnityEngine.Random.InitState(7);
        var level = global::Level.Load();
        level.Director.gameObject.SetActive(true);
        return level;
    }

    /// <summary>A fresh level with the Shy Guy spawned and out of his Spawn state.</summary>
    public static (Level, ShyGuyAI) Spawn()
    {
        var level = Level();
        level.Director.enemyList.Add(ShyBuilder.Setup);
        level.Director.SpawnEnemies();
        var ai = level.Director.enemiesSpawned[0].GetComponentInChildren<ShyGuyAI>();
        Run(3f, () => ai.state == ShyGuyAI.State.Idle);
        return (level, ai);
    }

    /// <summary>Frames of 1/30 s until the condition holds (true) or the time is up (false).</summary>
    public static bool Run(float seconds, Func<bool> until = null)
    {
        for (float t = 0f; t < seconds; t += 1f / 30f)
        {
            Engine.Step(1f / 30f);
            if (until != null && until()) return true;
        }
        return until == null;
    }

    /// <summary>Puts the player in front of his face at a distance, looking at it.</summary>
    public static void Face(PlayerAvatar p, ShyGuyAI ai, float distance)
    {
        var at = ai.head.position + ai.model.forward * distance;
        p.transform.position = new Vector3(at.x, 0f, at.z);
        global::Level.LookAt(p, ai.head.position);
    }

    public static bool Logged(string text) => BepInEx.Logging.ManualLogSource.Lines.Any(l => l.Contains(text));
}
