/*
 * Entry point for the mod under BepInEx. On Awake it keeps the logger and the plugin's folder in
 * static fields, binds the user-adjustable settings to config entries with allowed ranges, starts
 * loading the sounds, and finally applies the Harmony patches in Patches. Other code reads these
 * statics, so they are only usable once Awake has run. Fixed tuning values sit beside the config
 * entries in Fixed<T> wrappers, which also expose Value, so reading one looks the same as reading
 * a config entry.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;

namespace ShyGuy;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "galletia.shyguy";
    public const string Name = "ShyGuy";
    public const string Version = "1.0.1";

    /// <summary>
    /// Marked null! because they are assigned in Awake, not at declaration; reading any of them
    /// earlier yields null.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static string Folder = null!;
    internal static ConfigEntry<int> Health = null!;
    internal static ConfigEntry<float> RageSeconds = null!;
    internal static ConfigEntry<float> ChaseSpeed = null!;
    internal static ConfigEntry<int> HitDamage = null!;
    internal static ConfigEntry<bool> InstantKill = null!;
    internal static ConfigEntry<bool> SmashDoors = null!;
    internal static ConfigEntry<int> Difficulty = null!;
    internal static ConfigEntry<float> Rarity = null!;
    internal static ConfigEntry<bool> AlwaysSpawn = null!;

    // ReSharper disable InconsistentNaming
    internal static readonly Fixed<float> Size = new(1.2f);
    internal static readonly Fixed<float> ArmLength = new(1.2f);
    internal static readonly Fixed<float> EyeGlow = new(1f);
    internal static readonly Fixed<bool> SmoothModel = new(true);
    internal static readonly Fixed<float> SurfaceDetail = new(1f);
    internal static readonly Fixed<float> RimLight = new(0.3f);

    internal static readonly Fixed<float> CryDistance = new(35f);

    internal static readonly Fixed<float> HurtRageSeconds = new(3f);

    internal static readonly Fixed<float> WalkSpeed = new(1.2f);

    internal static readonly Fixed<float> TriggerDistance = new(18f);

    internal static readonly Fixed<bool> NeedsLight = new(true);

    internal static readonly Fixed<float> DarkSightDistance = new(6f);

    internal static readonly Fixed<float> LookTimeCentre = new(0.25f);

    internal static readonly Fixed<float> LookTimeEdge = new(1.5f);

    internal static readonly Fixed<float> CooldownSeconds = new(5f);

    internal static readonly Fixed<float> CalmSeconds = new(20f);

    internal static readonly Fixed<float> HitInterval = new(0.6f);

    internal static readonly Fixed<float> KnockForce = new(65f);

    internal static readonly Fixed<float> HitRecoverySeconds = new(1f);

    internal static readonly Fixed<float> StayOutMinutes = new(4f);

    internal static readonly Fixed<float> AwayMinutes = new(1.5f);
    // ReSharper restore InconsistentNaming

    private void Awake()
    {
        Log = Logger;
        // Info.Location is the plugin's own assembly path, so Folder is the directory holding it;
        // ShyAssets looks for its sounds subfolder here.
        Folder = Path.GetDirectoryName(Info.Location)!;

        // Because of the AcceptableValueRange, BepInEx clamps a value outside the range, for
        // example a Health of 10000 in the config file is read as 5000.
        Health = Config.Bind("Shy Guy", "Health", 600,
            new ConfigDescription("How much damage it takes to kill him.",
                new AcceptableValueRange<int>(50, 5000)));
        RageSeconds = Config.Bind("Shy Guy", "WindUpSeconds", 10f,
            new ConfigDescription("How long he screams after someone sees his face before he comes for them.",
                new AcceptableValueRange<float>(1f, 60f)));
        ChaseSpeed = Config.Bind("Shy Guy", "ChaseSpeed", 7.5f,
            new ConfigDescription("How fast he runs while chasing (players sprint at about 5-6).",
                new AcceptableValueRange<float>(3f, 20f)));
        HitDamage = Config.Bind("Shy Guy", "HitDamage", 30,
            new ConfigDescription("Damage per hit (players start with 100 health).",
                new AcceptableValueRange<int>(5, 200)));
        InstantKill = Config.Bind("Shy Guy", "InstantKill", false, "If true, his first hit kills.");
        SmashDoors = Config.Bind("Shy Guy", "SmashDoors", true,
            "Does he smash through doors and props while chasing?");
        Difficulty = Config.Bind("Spawning", "DifficultyTier", 3,
            new ConfigDescription("Which enemy tier he spawns in (1 = weakest, 3 = strongest).",
                new AcceptableValueRange<int>(1, 3)));
        Rarity = Config.Bind("Spawning", "Rarity", 60f,
            new ConfigDescription("How likely he is to be picked in his tier (most vanilla enemies use 100).",
                new AcceptableValueRange<float>(1f, 100f)));
        // Read by the AmountSetup postfix in Patches, which then puts him into the level's enemy
        // list.
        AlwaysSpawn = Config.Bind("Testing", "AlwaysSpawn", false, "If true, every level has a Shy Guy.");

        // Must come after Folder and Log are set, because the coroutine reads both; it runs on
        // this plugin object, so it lives as long as the plugin does.
        ShyAssets.LoadSounds(this);

        // Patching only after every config entry is bound, so the patched methods never see an
        // unbound AlwaysSpawn.
        new Harmony(Guid).PatchAll(typeof(Patches));
        Log.LogInfo(Name + " " + Version + " loaded.");
    }
}

/// <summary>
/// Read-only holder for a value that is not exposed in the config file.
/// </summary>
internal sealed class Fixed<T>
{
    public readonly T Value;

    public Fixed(T value)
    {
        Value = value;
    }
}
