// Stand-in for the game's own types (its Assembly-CSharp), not the game: items, characters with
// their voice and afflictions, players' slots, the GUI, localisation, loot tables and spawners,
// with only the members the plug-in calls. The methods that the plug-in patches are real methods,
// kept out of inlining so that Harmony's patches run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak;
using Photon.Pun;
using UnityEngine;

public enum ItemState { Ground, Held }

public class Item : MonoBehaviour
{
    public ushort itemID;
    public ItemState itemState;
    public Character holderCharacter;

    public PhotonView photonView => GetComponent<PhotonView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(ItemState setState) => itemState = setState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUsePrimary() => Console.WriteLine("[Game] " + name + ": start use");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelUsePrimary() => Console.WriteLine("[Game] " + name + ": cancel use");

    // The stand-in has no backpacks, so there is no backpack data to clear.
    public void ClearDataFromBackpack() { }
}

public class ItemCooking : MonoBehaviour
{
    public int timesCookedLocal;
}

public class Dynamite : MonoBehaviour
{
    public GameObject explosionPrefab;
}

public static class ItemDatabase
{
    private static readonly Dictionary<ushort, Item> items = new Dictionary<ushort, Item>();

    public static void Add(Item prefab) => items[prefab.itemID] = prefab;

    public static bool TryGetItem(ushort itemID, out Item item) =>
        (item = items.TryGetValue(itemID, out Item found) && found != null ? found : null) != null;

    public static bool TryGetItem(string itemName, out Item item) =>
        (item = items.Values.FirstOrDefault(i => i != null && i.name == itemName)) != null;
}

public class Character : MonoBehaviour
{
    public static Character observedCharacter;

    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data = new CharacterData();
    public Player player;

    public PhotonView photonView => GetComponent<PhotonView>();
    public bool IsLocal => photonView != null && photonView.IsMine;
    public Vector3 Center => transform.position;

    private void Awake() => PlayerHandler.characters.Add(this);
}

public class CharacterRefs
{
    public CharacterVoiceTransformProvider voicePositionProvider;
    public CharacterVoiceHandler voice;
    public CharacterAfflictions afflictions;
    public CharacterItems items = new CharacterItems();
}

public class CharacterData
{
    public bool dead;
    public Item currentItem;
}

public class CharacterItems
{
    public byte? currentSelectedSlot;
}

public static class PlayerHandler
{
    internal static readonly List<Character> characters = new List<Character>();

    public static List<Character> GetAllPlayerCharacters() => characters.Where(c => c != null).ToList();
}

public class CharacterVoiceHandler : MonoBehaviour
{
    public VoiceObscuranceFilter voiceObscuranceFilter;
}

// The game muffles voices behind obstacles here; the stand-in has no obstacles, so its frame
// update leaves the filters as they are.
public class VoiceObscuranceFilter : MonoBehaviour
{
    public AudioEchoFilter echo;
    public AudioLowPassFilter lowPass;
    public AudioHighPassFilter highPass;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury }

    private readonly Dictionary<STATUSTYPE, float> statuses = new Dictionary<STATUSTYPE, float>();

    public float GetCurrentStatus(STATUSTYPE statusType) => statuses.TryGetValue(statusType, out float amount) ? amount : 0f;

    // The five switches the caller passes are the game's; the stand-in only adds the amount.
    public bool AddStatus(STATUSTYPE statusType, float amount, bool option1, bool option2, bool option3, bool option4, bool option5)
    {
        statuses[statusType] = GetCurrentStatus(statusType) + amount;
        return true;
    }
}

public class Player : MonoBehaviour
{
    public static Player localPlayer;

    private readonly Dictionary<byte, ItemSlot> slots = new Dictionary<byte, ItemSlot>();

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (!slots.TryGetValue(slotID, out ItemSlot slot))
            slots[slotID] = slot = new ItemSlot();
        return slot;
    }

    public void EmptySlot(byte? slot, bool option)
    {
        if (slot.HasValue)
            GetItemSlot(slot.Value).prefab = null;
    }
}

public class ItemSlot
{
    public Item prefab;

    public bool IsEmpty() => prefab == null;
}

public class InventoryItemUI : MonoBehaviour
{
    public RectTransform rectTransform;
}

public class GUIManager : MonoBehaviour
{
    public InventoryItemUI temporaryItem;

    // The game redraws its item slots here; the stand-in draws nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItems() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetMainInteractPrompt(Item item) => "USE";
}

public static class LocalizedText
{
    public enum Language
    {
        English, French, Italian, German, Spanish, Basque, Portuguese, Russian, Ukrainian,
        ChineseSimplified, ChineseTraditional, Japanese, Korean, Polish, Turkish
    }

    public static Language CURRENT_LANGUAGE = Language.English;
}

public enum SpawnPool
{
    LuggageBeach, LuggageJungle, LuggageRoots, LuggageTundra, LuggageMesa, LuggageCaldera,
    LuggageGloom, LuggageCitadel, LuggageClimber, LuggageClown
}

public static class LootData
{
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;

    // Gives every pool a table of item weights; tables already there keep their weights.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateLootData()
    {
        AllSpawnWeightData ??= new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        foreach (SpawnPool pool in Enum.GetValues<SpawnPool>())
            AllSpawnWeightData.TryAdd(pool, new Dictionary<ushort, int>());
    }
}

public class SingleItemSpawner : MonoBehaviour
{
    public GameObject prefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrySpawnItems()
    {
        if (prefab != null)
            PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation, true);
    }
}

namespace Peak
{
    public class CharacterVoiceTransformProvider : MonoBehaviour
    {
        public bool HasOverride { get; private set; }
        public Transform OverrideTransform { get; private set; }

        public void SetOverride(Transform target, bool enabled)
        {
            OverrideTransform = target;
            HasOverride = enabled;
        }
    }
}
