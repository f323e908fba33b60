/*
 * Adds one extra item to the room after a SingleItemSpawner finishes its own TrySpawnItems. The
 * Harmony target is found by type and method name through reflection. On the master client, when
 * the spawner's prefab is named "Bugle", item 78 is looked up in ItemDatabase and spawned once as
 * a room item at a fixed point. A static flag blocks repeat spawns until ResetSpawnFlag clears it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

[HarmonyPatch]
public static class MegaphonePlaneSpawnPatch
{
    /// <summary>
    /// Shared by every spawner instance, so after one success all later TrySpawnItems calls add
    /// nothing.
    /// </summary>
    static bool spawned;

    public static void ResetSpawnFlag()
    {
        spawned = false;
    }

    [HarmonyTargetMethod]
    static MethodBase TargetMethod()
    {
        return AccessTools.Method(
            AccessTools.TypeByName("SingleItemSpawner"),
            "TrySpawnItems"
        );
    }

    static void Postfix(object __instance)
    {
        // Non-master clients return here, so only one client ever issues the room instantiate.
        if (!PhotonNetwork.IsMasterClient)
            return;

        // The prefab is read by reflection from whichever spawner instance ran. A spawner type
        // without that field is skipped.
        var prefabField = AccessTools.Field(__instance.GetType(), "prefab");
        if (prefabField == null)
            return;

        var prefab = prefabField.GetValue(__instance) as GameObject;
        if (prefab == null || prefab.name != "Bugle")
            return;

        if (spawned)
            return;

        // Set before the attempt. Both failure paths below clear it again, so only a successful
        // instantiate keeps it set and a later call can retry.
        spawned = true;

        Vector3 position = new Vector3(27.5272f, 1.4505f, -374.124f); // Near the crashed plane wreckage location where the Megaphone intentionally spawns for early access to the communication system.
        try
        {
            if (!ItemDatabase.TryGetItem(78, out Item itemToSpawn) || itemToSpawn == null)
            {
                spawned = false;
                Debug.LogError("[Megaphone] Item ID 78 not found!");
                return;
            }

            PhotonNetwork.InstantiateItemRoom(
                itemToSpawn.name,
                position,
                Quaternion.identity,
                true
            );

            Debug.Log("[Megaphone] Spawned near the crashed plane!");
        }
        catch (Exception e)
        {
            spawned = false;
            Debug.LogError("[Megaphone] Spawn failed: " + e);
        }
    }
}
