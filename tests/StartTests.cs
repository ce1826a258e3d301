/*
 * Checks plugin startup and building the enemy, through the host's level loader. Loading writes
 * the config file with its nine settings in a fixed order and stores an edited value clamped into
 * range. It patches EnemyDirector.AmountSetup with a Harmony postfix, loads twelve sound clips
 * from a sounds folder beside the plugin, and builds the Shy Guy prefab from the Robe enemy when
 * the director wakes. Tests that change shared static state, such as Plugin.Folder, the builder's
 * private tried flag or AlwaysSpawn, put it back in finally blocks or rely on the next level load.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using ShyGuy;
using UnityEngine;
using Xunit;

namespace ShyGuy.Tests;

public class StartTests
{
    [Fact]
    public void StartWritesTheNineSettingsClampsAnEditAndPatchesTheDirector()
    {
        Host.Level();
        var text = File.ReadAllText(Host.ConfigFile);
        // The multiline regex takes each key at the start of a line, so both the set of settings
        // and their order in the file are checked.
        Assert.Equal(new[] { "Health", "WindUpSeconds", "ChaseSpeed", "HitDamage", "InstantKill", "SmashDoors", "DifficultyTier", "Rarity", "AlwaysSpawn" },
            Regex.Matches(text, @"(?m)^(\w+) = ").Select(m => m.Groups[1].Value));
        // The stored Health is 50, the low end of its stated range, and the next assertion shows
        // the live setting reads the same.
        Assert.Contains("## How much damage it takes to kill him.\n# Setting type: Int32\n# Default value: 600\n# Acceptable value range: From 50 to 5000\nHealth = 50\n", text);
        Assert.Equal(50, Plugin.Health.Value);
        Assert.Equal(7.5f, Plugin.ChaseSpeed.Value);
        Assert.Equal(30, Plugin.HitDamage.Value);
        Assert.True(Host.Logged("[Info:ShyGuy] ShyGuy 1.0.1 loaded."));
        // Only a postfix owned by Plugin.Guid counts, which shows the plugin's own Harmony
        // instance applied the patch.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyDirector), "AmountSetup")).Postfixes, p => p.owner == Plugin.Guid);
    }

    [Fact]
    public void TheTwelveSoundsLoadFromBesideTheDll()
    {
        Host.Level();
        Assert.True(Host.Logged("Sounds loaded: 12 of 12."));
        // Precision 1 compares the clip lengths rounded to one decimal place.
        Assert.Equal(1f, ShyAssets.Crying.length, 1);
        Assert.Equal(2f, ShyAssets.DocileToRage.length, 1);
    }

    [Fact]
    public void AMissingOrBrokenSoundIsWarnedAboutAndItsClipStaysNull()
    {
        Host.Level();
        var plugin = BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.Guid];
        // A temporary folder gets an unreadable crying.ogg, a good copy of sl_hit.ogg and no
        // sl_hurt.ogg, so each outcome of loading can be told apart.
        string folder = Plugin.Folder, dir = Path.Combine(Host.Root, "plugin", "sounds");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "crying.ogg"), "not an OGG file");
        File.Copy(Path.Combine(folder, "sounds", "sl_hit.ogg"), Path.Combine(dir, "sl_hit.ogg"), true);
        // The clips are cleared first, so Hit being non-null afterwards proves this load set it.
        ShyAssets.Crying = ShyAssets.Hit = ShyAssets.Hurt = null;
        try
        {
            // Folder is set to the parent of the sounds directory, because LoadSounds looks in a
            // sounds subfolder of Folder.
            Plugin.Folder = Path.GetDirectoryName(dir);
            ShyAssets.LoadSounds(plugin);
            Assert.Null(ShyAssets.Crying);
            Assert.Null(ShyAssets.Hurt);
            Assert.NotNull(ShyAssets.Hit);
            Assert.True(Host.Logged("[Warning:ShyGuy] Could not load crying.ogg: "));
            Assert.True(Host.Logged("[Warning:ShyGuy] Sound missing: " + Path.Combine(dir, "sl_hurt.ogg")));
        }
        finally
        {
            Plugin.Folder = folder;
            // Restoring the folder and reloading gives later tests the real clips again.
            ShyAssets.LoadSounds(plugin);
        }
    }

    [Fact]
    public void TheDirectorsWakeBuildsHimFromTheRobeAndRegistersHimInHisTier()
    {
        var level = Host.Level();
        var setup = ShyBuilder.Setup;
        Assert.Contains(setup, level.Director.enemiesDifficulty3);
        Assert.Equal(60f, setup.rarityPreset.chance);
        var prefab = setup.spawnObjects.Single().Prefab;
        Assert.Equal("Enemy - Shy Guy", prefab.name);
        // The prefab lacks EnemyRobe components while the level's Robe prefab keeps them, so the
        // build works on a copy and leaves the Robe intact.
        Assert.Empty(prefab.GetComponentsInChildren<EnemyRobe>(true));
        Assert.NotEmpty(level.Robe.spawnObjects[0].Prefab.GetComponentsInChildren<EnemyRobe>(true));
        var parent = prefab.GetComponent<EnemyParent>();
        Assert.Equal((EnemyParent.Difficulty.Difficulty3, 180f, 300f), (parent.difficulty, parent.SpawnedTimeMin, parent.SpawnedTimeMax));
        // The despawn times are compared to two decimal places.
        Assert.Equal(60.3f, parent.DespawnedTimeMin, 2);
        Assert.Equal(119.7f, parent.DespawnedTimeMax, 2);
        var ai = prefab.GetComponentInChildren<ShyGuyAI>(true);
        Assert.Equal(new[] { "Shy Voice", "Shy Sting", "Shy Chase Music" }, ai.model.GetComponentsInChildren<AudioSource>(true).Select(s => s.name));
        Assert.Equal(50, ai.GetComponent<EnemyHealth>().health);
        var body = ai.GetComponent<Enemy>().Rigidbody.transform;
        // The old Collider object loses its collider, and a 2 m capsule on a new child replaces it
        // as his body.
        Assert.Null(body.Find("Collider").GetComponent<Collider>());
        Assert.Equal(2f, body.Find("Shy Body Collider").GetComponent<CapsuleCollider>().height, 2);
        Assert.True(ai.skin.bones.Single(b => b.name == "head").Find("Grab head").GetComponent<SphereCollider>());
        // Counting log lines requires exactly one registration message, not merely one or more.
        Assert.Equal(1, BepInEx.Logging.ManualLogSource.Lines.Count(l => l.Contains("Registered the Shy Guy (difficulty tier 3).")));
    }

    [Fact]
    public void WithoutARobeAnErrorIsLoggedTheDirectorStillWakesAndNoBuildIsTriedAgain()
    {
        Host.Level();
        // The private static tried flag is reset through reflection, so the next director wake
        // tries the build again.
        var tried = typeof(ShyBuilder).GetField("tried", BindingFlags.NonPublic | BindingFlags.Static);
        tried.SetValue(null, false);
        var level = global::Level.Load();
        // Clearing the tier list and then waking the director makes the build run against the
        // newly loaded level, which must fail with the logged Robe error.
        level.Director.enemiesDifficulty3.Clear();
        level.Director.gameObject.SetActive(true);
        Assert.True(Host.Logged("[Error:ShyGuy] Failed to build the Shy Guy: System.Exception: Could not find REPO's Robe enemy"));
        // The director must still finish waking and become EnemyDirector.instance after the build
        // fails.
        Assert.Same(level.Director, EnemyDirector.instance);
        Assert.True((bool)tried.GetValue(null));
    }

    [Fact]
    public void AlwaysSpawnTakesTheNextSlotOrIsAppendedPastTheEnd()
    {
        var director = Host.Level().Director;
        // With the Setup taken out of the tier list, only the AlwaysSpawn postfix can put him in
        // the enemy list.
        director.enemiesDifficulty3.Remove(ShyBuilder.Setup);
        Plugin.AlwaysSpawn.Value = true;
        try
        {
            director.totalAmount = 2;
            director.AmountSetup();
            // With two slots he takes the first one, and the tier's first enemy fills the other.
            Assert.Equal(new[] { ShyBuilder.Setup, director.enemiesDifficulty3[0] }, director.enemyList);
            director.totalAmount = 0;
            director.AmountSetup();
            // With no slots he is appended past the end, and totalAmount rises from 0 to 1 to
            // count him.
            Assert.Equal(new[] { ShyBuilder.Setup }, director.enemyList);
            Assert.Equal(1, director.totalAmount);
        }
        finally
        {
            Plugin.AlwaysSpawn.Value = false;
        }
    }
}
