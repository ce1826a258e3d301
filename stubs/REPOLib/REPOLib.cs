// Replacement for REPOLib's enemy registration: the content asset, and Enemies.RegisterEnemy, whose
// setups are added to the matching tier list each time an EnemyDirector wakes (a Harmony postfix
// that REPOLib's own plugin applies when it wakes).
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(Plugin));
        }

        [HarmonyPatch(typeof(EnemyDirector), "Awake")]
        [HarmonyPostfix]
        static void AddRegisteredEnemies(EnemyDirector __instance)
        {
            foreach (var setup in Enemies.Registered)
            {
                var parent = setup.spawnObjects.Select(r => r.Prefab.GetComponent<EnemyParent>()).First(p => p);
                var tier = parent.difficulty == EnemyParent.Difficulty.Difficulty1 ? __instance.enemiesDifficulty1
                    : parent.difficulty == EnemyParent.Difficulty.Difficulty2 ? __instance.enemiesDifficulty2 : __instance.enemiesDifficulty3;
                if (!tier.Contains(setup)) tier.Add(setup);
            }
        }
    }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] EnemySetup _setup;
        [SerializeField] List<GameObject> _spawnObjects = new();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        internal static readonly List<EnemySetup> Registered = new();

        public static void RegisterEnemy(EnemyContent content)
        {
            if (!content.Setup || content.SpawnObjects.Count == 0 || content.SpawnObjects.Any(p => !p || !p.GetComponent<EnemyParent>()))
            {
                Plugin.Log.LogError($"Failed to register enemy \"{content.name}\": it needs a setup and spawn objects with an EnemyParent.");
                return;
            }
            content.Setup.spawnObjects = content.SpawnObjects.Select(p => new PrefabRef(p)).ToList();
            if (!Registered.Contains(content.Setup)) Registered.Add(content.Setup);
            Plugin.Log.LogInfo($"Registered enemy \"{content.Setup.name}\".");
        }
    }
}
