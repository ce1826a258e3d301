using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShyGuy;

[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// Builds and registers the Shy Guy before the enemy director starts.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "Awake")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void BuildBeforeDirector(EnemyDirector __instance)
    {
        // An exception thrown from a prefix would abort the director's own Awake, so it is caught
        // and logged here and the director still starts.
        try
        {
            ShyBuilder.BuildAndRegister(__instance);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("Failed to build the Shy Guy: " + ex);
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    [HarmonyPostfix]
    private static void ForceShyGuy(EnemyDirector __instance)
    {
        // Only for testing: he takes the next slot, or is added if the list is used up.
        if (!Plugin.AlwaysSpawn.Value || ShyBuilder.Setup == null)
            return;

        List<EnemySetup> list = __instance.enemyList;
        int index = __instance.enemyListIndex;
        // A free slot is overwritten, replacing whichever enemy was queued there. Past the end he
        // is appended, and totalAmount grows by one with the list.
        if (index < list.Count)
            list[index] = ShyBuilder.Setup;
        else
        {
            list.Add(ShyBuilder.Setup);
            __instance.totalAmount++;
        }
    }
}
