/*
 * Sets the megaphone's weight in luggage loot tables after the game has filled them. A Harmony
 * postfix on LootData.PopulateLootData reads three configured weights and writes them for item ID
 * 78. The regular pools share one weight, and the traveler and clown pools have their own. Each
 * pool name is parsed into a SpawnPool value and looked up in AllSpawnWeightData. Unknown names
 * and missing pools are logged and skipped. When singleplayer spawning is disabled, nothing
 * changes in offline mode.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Adds the Megaphone to luggage loot pools.
/// </summary>
[HarmonyPatch(typeof(LootData), "PopulateLootData")]
public static class MegaphoneLuggageLootPatch
{
    /// <summary>
    /// This is the same ID the plugin looks up at startup to confirm the megaphone item exists.
    /// </summary>
    private const ushort MegaphoneItemID = 78;

    // Regular luggage pools use the same spawn weight.
    private static readonly string[] RegularLuggagePools = new string[]
    {
        "LuggageBeach",
        "LuggageJungle",
        "LuggageRoots",
        "LuggageTundra",
        "LuggageMesa",
        "LuggageCaldera",
        "LuggageGloom",
        "LuggageCitadel"
    };

    static void Postfix()
    {
        // When this returns early, the tables stay exactly as PopulateLootData filled them.
        if (MegaphonePlugin.DisableLuggageSpawnInSingleplayer.Value && PhotonNetwork.OfflineMode)
        {
            return;
        }
        
        var allPools = LootData.AllSpawnWeightData;

        if (allPools == null)
        {
            Debug.LogError("[Megaphone] Loot tables are not available!");
            return;
        }

        // Regular luggage weight, including 0 to exclude those pools.
        SetWeight(allPools, RegularLuggagePools, MegaphonePlugin.RegularLuggageWeight.Value);

        // Traveler's luggage / LuggageClimber.
        SetWeight(allPools, new[] { "LuggageClimber" }, MegaphonePlugin.TravelerLuggageWeight.Value);

        // Clown luggage / LuggageClown.
        SetWeight(allPools, new[] { "LuggageClown" }, MegaphonePlugin.ClownLuggageWeight.Value);
    }

    private static void SetWeight(Dictionary<SpawnPool, Dictionary<ushort, int>> allPools, string[] poolNames, int weight)
    {
        foreach (string poolName in poolNames)
        {
            // The name must match a SpawnPool member exactly, since TryParse is called without
            // ignoring case.
            if (!Enum.TryParse(poolName, out SpawnPool pool))
            {
                Debug.LogWarning("[Megaphone] Unknown loot pool: " + poolName);
                continue;
            }

            if (!allPools.TryGetValue(pool, out Dictionary<ushort, int> poolData) || poolData == null)
            {
                Debug.LogWarning("[Megaphone] Loot pool not found: " + poolName);
                continue;
            }

            SetWeight(poolData, weight);
            Debug.Log("[Megaphone] " + poolName + ": megaphone weight = " + weight);
        }
    }

    private static void SetWeight(Dictionary<ushort, int> poolData, int weight)
    {
        // A weight of 0 or less removes the megaphone entry rather than storing the weight. For
        // example, RegularLuggageWeight = 0 takes it out of all eight regular pools.
        if (weight <= 0)
        {
            poolData.Remove(MegaphoneItemID);
            return;
        }

        // The indexer adds the entry or overwrites it, so running the postfix again never creates
        // a duplicate.
        poolData[MegaphoneItemID] = weight;
    }
}
