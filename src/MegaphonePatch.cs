/*
 * Hooks game methods with Harmony postfixes to connect the megaphone, item ID 78, to play. Setting
 * an item's state gives each megaphone an audio point child and a network controller. The owner's
 * primary use starts an explosion hold and enables the voice, and cancelling use ends both. A
 * voice filter postfix forwards every filter update to the active controller. Other postfixes
 * shift a slot icon, replace the interact prompt per language, and on the master client spawn one
 * megaphone when a Bugle spawner runs or, by chance, above luggage once its open animation ends.
 */
using HarmonyLib;
using Peak;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// Patch: start megaphone voice while using, stop when released.
[HarmonyPatch(typeof(Item), nameof(Item.StartUsePrimary))]
public static class MegaphoneUsePatch
{
    static void Postfix(Item __instance)
    {
        if (__instance == null || __instance.itemID != 78)
        {
            return;
        }

        var holder = __instance.holderCharacter;
        if (holder == null || holder.refs == null)
        {
            return;
        }

        // Only the owning client goes further, so the hold and the voice RPC start once rather
        // than on every client.
        if (__instance.photonView == null || !__instance.photonView.IsMine)
        {
            return;
        }

        MegaphoneExplosionController explosionController =
            __instance.GetComponent<MegaphoneExplosionController>();

        if (explosionController == null)
        {
            explosionController =
                __instance.gameObject.AddComponent<MegaphoneExplosionController>();
        }

        // The hold starts even when the network controller is missing, since that check comes
        // after.
        explosionController.BeginHold();

        MegaphoneNetworkController network = __instance.GetComponent<MegaphoneNetworkController>();
        if (network == null)
        {
            return;
        }

        PhotonView characterView = holder.GetComponent<PhotonView>();
        if (characterView == null)
        {
            return;
        }

        // The holder's character view ID is sent so every client can find the character and
        // redirect its voice.
        network.SetMegaphoneVoice(true, characterView.ViewID);
        Debug.Log("[Megaphone] Voice activation requested");
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.CancelUsePrimary))]
public static class MegaphoneReleasePatch
{
    /// <summary>
    /// No ownership check is made here; StopMegaphoneVoice returns early on clients that never
    /// started a session.
    /// </summary>
    static void Postfix(Item __instance)
    {
        if (__instance == null || __instance.itemID != 78)
        {
            return;
        }

        MegaphoneExplosionController explosionController =
            __instance.GetComponent<MegaphoneExplosionController>();

        if (explosionController != null)
        {
            explosionController.CancelHold();
        }

        MegaphoneNetworkController network = __instance.GetComponent<MegaphoneNetworkController>();
        if (network == null)
        {
            return;
        }

        network.StopMegaphoneVoice();
    }
}

// Patch: creates the audio point as a child object and adds the network manager.
[HarmonyPatch(typeof(Item), nameof(Item.SetState))]
public static class MegaphoneAudioPointPatch
{
    static void Postfix(Item __instance, ItemState setState)
    {
        if (__instance == null || __instance.itemID != 78)
        {
            return;
        }

        // Both additions first check for an existing instance, so repeated state changes add
        // nothing more.
        if (__instance.transform.Find("MegaphoneAudioPoint") == null)
        {
            // The child is created before the controller, so the controller's Awake can find it by
            // this exact name.
            GameObject visualPoint = new GameObject("MegaphoneAudioPoint");
            visualPoint.transform.SetParent(__instance.transform, false);
            visualPoint.transform.localPosition = Vector3.zero;
            visualPoint.transform.localRotation = Quaternion.identity;
            Debug.Log("[Megaphone] Visible audio point created - GREEN TEST");
        }

        if (__instance.GetComponent<MegaphoneNetworkController>() == null)
        {
            __instance.gameObject.AddComponent<MegaphoneNetworkController>();
            Debug.Log("[Megaphone] Network controller added");
        }
    }
}

// Patch: applies the megaphone audio effects after the voice filter updates.
[HarmonyPatch(typeof(VoiceObscuranceFilter), "Update")]
public static class MegaphoneVoiceFilterPatch
{
    // Uses the active megaphone controller.
    static void Postfix(VoiceObscuranceFilter __instance)
    {
        // Runs for every voice filter; the controller itself ignores filters other than the
        // holder's.
        MegaphoneNetworkController controller = MegaphoneNetworkController.ActiveController;
        if (controller == null)
        {
            return;
        }

        controller.ApplyMegaphoneAudio(__instance);
    }
}

// Moves the temporary slot to the left while it holds the megaphone.
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdateItems))]
public static class MegaphoneTemporarySlotPositionPatch
{
    /// <summary>
    /// Horizontal shift in anchored UI units applied while the megaphone fills the slot.
    /// </summary>
    private static readonly Vector2 MegaphoneOffset = new Vector2(-124f, 0f);

    private static GUIManager trackedGui;
    private static Vector2 originalPosition;
    private static bool positionSaved;

    static void Postfix(GUIManager __instance)
    {
        if (__instance == null || __instance.temporaryItem == null || __instance.temporaryItem.rectTransform == null)
        {
            return;
        }

        RectTransform rect = __instance.temporaryItem.rectTransform;

        // The base position is captured once per GUIManager instance, so the offset is always
        // added to the base and never accumulates over repeated updates.
        if (!positionSaved || trackedGui != __instance)
        {
            trackedGui = __instance;
            originalPosition = rect.anchoredPosition;
            positionSaved = true;
        }

        bool megaphoneActive = false;
        Character observedCharacter = Character.observedCharacter;

        if (observedCharacter != null && observedCharacter.player != null)
        {
            ItemSlot temporarySlot = observedCharacter.player.GetItemSlot(250);

            // The offset applies only when slot 250 of the observed character holds item 78;
            // otherwise the base position is restored.
            megaphoneActive = temporarySlot != null
                && !temporarySlot.IsEmpty()
                && temporarySlot.prefab != null
                && temporarySlot.prefab.itemID == 78;
        }

        rect.anchoredPosition = originalPosition + (megaphoneActive ? MegaphoneOffset : Vector2.zero);
    }
}

// Spawns a single megaphone near the crashed plane when a bugle spawner spawns its item.
[HarmonyPatch]
public static class MegaphonePlaneSpawnPatch
{
    /// <summary>
    /// Set once a plane spawn is attempted and cleared on either failure path so a later spawner
    /// call can retry; ResetSpawnFlag also clears it.
    /// </summary>
    private static bool spawned;

    public static void ResetSpawnFlag()
    {
        spawned = false;
    }

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod()
    {
        // The target is found by type and method name at patch time.
        System.Type type = AccessTools.TypeByName("SingleItemSpawner");
        return AccessTools.Method(type, "TrySpawnItems");
    }

    static void Postfix(object __instance)
    {
        // Only the master client spawns, so the room gets one megaphone instead of one per player.
        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }

        FieldInfo prefabField = AccessTools.Field(__instance.GetType(), "prefab");
        // A missing field or a non-GameObject value gives null, and the method exits.
        GameObject prefab = prefabField?.GetValue(__instance) as GameObject;

        if (prefab == null || prefab.name != "Bugle")
        {
            return;
        }

        if (spawned)
        {
            return;
        }

        // Set before spawning so later spawner calls are skipped.
        spawned = true;

        const float customX = 27.5272f;
        const float customY = 1.4505f;
        const float customZ = -374.1240f;

        Vector3 spawnPosition = new Vector3(customX, customY, customZ);

        try
        {
            if (!ItemDatabase.TryGetItem(78, out Item item) || item == null)
            {
                spawned = false;
                Debug.LogError("[Megaphone] Item ID 78 not found!");
                return;
            }

            PhotonNetwork.InstantiateItemRoom(
                item.name,
                spawnPosition,
                Quaternion.identity,
                true
            );

            Debug.Log("[Megaphone] Spawned near the crashed plane!");
        }
        catch (System.Exception error)
        {
            spawned = false;
            Debug.LogError("[Megaphone] Spawn failed: " + error);
        }
    }
}

// Changes the F prompt for the custom megaphone item.
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.GetMainInteractPrompt))]
public static class MegaphonePromptPatch
{
    static void Postfix(Item item, ref string __result)
    {
        // Only megaphone items get the replacement prompt; every other item keeps the game's
        // result.
        if (item == null || item.itemID != 78)
        {
            return;
        }

        __result = GetMegaphonePrompt();
    }

    private static string GetMegaphonePrompt()
    {
        switch (LocalizedText.CURRENT_LANGUAGE)
        {
            case LocalizedText.Language.English:
                return "SPEAK (HOLD)";

            case LocalizedText.Language.French:
                return "PARLER (MAINTENIR)";

            case LocalizedText.Language.Italian:
                return "PARLARE (TENERE PREMUTO)";

            case LocalizedText.Language.German:
                return "SPRECHEN (GEDRÜCKT HALTEN)";

            case LocalizedText.Language.LA_Spanish:
                return "HABLAR (MANTENER PULSADO)";

            case LocalizedText.Language.EU_Spanish:
                return "HABLAR (MANTENER PULSADO)";

            case LocalizedText.Language.Portugese:
                return "FALAR (MANTER PRESSIONADO)";

            case LocalizedText.Language.Russian:
                return "ГОВОРИТЬ (УДЕРЖИВАТЬ)";

            case LocalizedText.Language.Ukrainian:
                return "ГОВОРИТИ (УТРИМУВАТИ)";

            case LocalizedText.Language.SimplifiedChinese:
                return "说话（持续按住）";

            case LocalizedText.Language.TraditionalChinese:
                return "說話（持續按住）";

            case LocalizedText.Language.Japanese:
                return "話す（押し続ける）";

            case LocalizedText.Language.Korean:
                return "말하기 (누르고 유지)";

            case LocalizedText.Language.Polish:
                return "MÓW (PRZYTRZYMAJ)";

            case LocalizedText.Language.Turkish:
                return "KONUŞ (BASILI TUT)";

            // Languages not listed fall back to English.
            default:
                return "SPEAK (HOLD)";
        }
    }
}

// Megaphone spawn rate for separate luggage in outdoor biomes.
[HarmonyPatch(typeof(Luggage), nameof(Luggage.OpenLuggageRPC))]
public static class MegaphoneSeparateLuggageSpawnPatch
{
    private const ushort MegaphoneItemID = 78;

    /// <summary>
    /// Instance IDs of luggage already handled, so repeated open calls roll only once per luggage;
    /// ResetProcessedLuggage empties it.
    /// </summary>
    private static readonly HashSet<int> ProcessedLuggage =
        new HashSet<int>();

    /// <summary>
    /// Resolved once by reflection and invoked on the luggage instance later.
    /// </summary>
    private static readonly MethodInfo GetSpawnPoolMethod =
        AccessTools.Method(typeof(Spawner), "GetSpawnPool");

    static void Postfix(Luggage __instance, bool spawnItems)
    {
        if (!spawnItems || !PhotonNetwork.IsMasterClient)
        {
            return;
        }

        if (__instance == null)
        {
            return;
        }

        // The singleplayer option skips spawning while Photon runs offline.
        if (MegaphonePlugin.DisableLuggageSpawnInSingleplayer.Value
            && PhotonNetwork.OfflineMode)
        {
            return;
        }

        // Add returns false for an ID already present, which stops duplicate rolls.
        if (!ProcessedLuggage.Add(__instance.GetInstanceID()))
        {
            return;
        }

        // The coroutine runs on the luggage itself, so the roll waits for the open animation.
        __instance.StartCoroutine(WaitForLuggageAnimation(__instance));
    }

    private static IEnumerator WaitForLuggageAnimation(Luggage luggage)
    {
        Animator animator = luggage.GetComponent<Animator>();

        if (animator == null)
        {
            Debug.LogError("[Megaphone] Luggage Animator not found!");
            yield break;
        }

        // First waits for the open state to begin, then until one full play ends (normalized time
        // 1) or the state changes.
        while (!animator.GetCurrentAnimatorStateInfo(0).IsName("Luggage_Open"))
        {
            yield return null;
        }

        while (
            animator.GetCurrentAnimatorStateInfo(0).IsName("Luggage_Open") &&
            animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f
        )
        {
            yield return null;
        }

        SpawnMegaphoneIfAllowed(luggage);
    }

    private static void SpawnMegaphoneIfAllowed(Luggage luggage)
    {
        if (luggage == null)
        {
            return;
        }

        SpawnPool spawnPool;

        try
        {
            spawnPool = (SpawnPool)GetSpawnPoolMethod.Invoke(luggage, null);
        }
        catch (System.Exception error)
        {
            Debug.LogError("[Megaphone] Failed to get luggage spawn pool: " + error);
            return;
        }

        int chance = GetMegaphoneChance(spawnPool);
        // Config values are clamped; for example 150 becomes 100 (always) and -5 becomes 0
        // (never).
        chance = Mathf.Clamp(chance, 0, 100);

        if (chance <= 0)
        {
            return;
        }

        // The integer Random.Range excludes its upper bound, giving 0 to 99; with a chance of 25,
        // only rolls 0 to 24 spawn, so 25 percent.
        if (Random.Range(0, 100) >= chance)
        {
            return;
        }

        SpawnMegaphone(luggage);
    }

    private static int GetMegaphoneChance(SpawnPool pool)
    {
        switch (pool)
        {
            case SpawnPool.Beach:
            case SpawnPool.Tropics:
            case SpawnPool.Mesa:
            case SpawnPool.Shore:
            case SpawnPool.Roots:
            case SpawnPool.Alpine:
            case SpawnPool.Caldera:
            case SpawnPool.Crater:
                return MegaphonePlugin.RegularLuggageChance.Value;

            case SpawnPool.Traveller:
                return MegaphonePlugin.TravelerLuggageChance.Value;

            case SpawnPool.Clown:
                return MegaphonePlugin.ClownLuggageChance.Value;

            // Pools not listed give 0, so luggage there never spawns a megaphone.
            default:
                return 0;
        }
    }

    private static void SpawnMegaphone(Luggage luggage)
    {
        if (!ItemDatabase.TryGetItem(MegaphoneItemID, out Item megaphonePrefab) || megaphonePrefab == null)
        {
            Debug.LogError("[Megaphone] Item ID 78 not found!");
            return;
        }

        // Target point is 0.8 units above the luggage's origin.
        Vector3 spawnPosition =
            luggage.transform.position + Vector3.up * 0.8f;

        Quaternion spawnRotation =
            luggage.transform.rotation;

        GameObject spawnedObject;

        try
        {
            spawnedObject = PhotonNetwork.InstantiateItemRoom(
                megaphonePrefab.gameObject.name,
                spawnPosition,
                spawnRotation,
                true
            );
        }
        catch (System.Exception error)
        {
            Debug.LogError(
                "[Megaphone] Megaphone spawn failed: " + error
            );

            return;
        }

        if (spawnedObject == null)
        {
            Debug.LogError("[Megaphone] Spawn returned null!");
            return;
        }

        Item spawnedItem =
            spawnedObject.GetComponent<Item>();

        if (spawnedItem == null)
        {
            Debug.LogError(
                "[Megaphone] Spawned object has no Item!"
            );

            return;
        }

        // Shifts the item by the gap between the target point and Center(), so its center rather
        // than its pivot lands on the target.
        spawnedItem.transform.position +=
            spawnPosition - spawnedItem.Center();

        if (spawnedItem.rig != null)
        {
            // Gravity is turned on and the body woken, so the item drops onto the luggage instead
            // of hanging in the air.
            spawnedItem.rig.useGravity = true;
            spawnedItem.rig.isKinematic = false;
            spawnedItem.rig.WakeUp();
        }
        else
        {
            Debug.LogError(
                "[Megaphone] Spawned megaphone has no Rigidbody!"
            );
        }

        Debug.Log(
            "[Megaphone] Separate megaphone spawned in " +
            luggage.gameObject.name
        );
    }

    public static void ResetProcessedLuggage()
    {
        ProcessedLuggage.Clear();
    }
}
