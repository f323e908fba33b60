// Part of the example host, not the game: builds the game's objects that the host and the tests
// use, in place of the game's prefabs and scenes.
using System;
using System.Linq;
using Peak;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameScene
{
    // The game's item prefabs: 78, the Bugle that the plug-in turns into a megaphone, and the Dynamite.
    public static void RegisterItems()
    {
        Prefab("Bugle", 78).gameObject.AddComponent<PhotonView>();
        GameObject explosion = new GameObject("Explosion");
        Object.DontDestroyOnLoad(explosion);
        Prefab("Dynamite", 106).gameObject.AddComponent<Dynamite>().explosionPrefab = explosion;
    }

    public static Item Item(ushort itemID) => ItemDatabase.TryGetItem(itemID, out Item item) ? item : null;

    private static Item Prefab(string name, ushort itemID)
    {
        GameObject prefab = new GameObject(name);
        Object.DontDestroyOnLoad(prefab);
        Item item = prefab.AddComponent<Item>();
        item.itemID = itemID;
        ItemDatabase.Add(item);
        return item;
    }

    public static void NewListener(Vector3 position) =>
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = position;

    // A player's character whose voice (a 0.5 tone at volume 0.4) plays through a low-pass filter.
    public static Character NewCharacter(string name, Vector3 position)
    {
        GameObject body = new GameObject(name);
        body.transform.position = position;
        body.AddComponent<PhotonView>();
        Character character = body.AddComponent<Character>();
        character.player = body.AddComponent<Player>();
        character.refs.afflictions = body.AddComponent<CharacterAfflictions>();
        character.refs.voicePositionProvider = body.AddComponent<CharacterVoiceTransformProvider>();

        GameObject voiceObject = new GameObject("Voice");
        voiceObject.transform.SetParent(body.transform, false);
        character.refs.voice = voiceObject.AddComponent<CharacterVoiceHandler>();
        AudioSource source = voiceObject.AddComponent<AudioSource>();
        source.volume = 0.4f;
        source.clip = AudioClip.Create("Voice", 4800, 1, 48000, false);
        source.clip.SetData(Enumerable.Range(0, 4800).Select(i => 0.5f * MathF.Sin(i * 0.1f)).ToArray(), 0);
        source.Play();
        VoiceObscuranceFilter filter = voiceObject.AddComponent<VoiceObscuranceFilter>();
        character.refs.voice.voiceObscuranceFilter = filter;
        filter.echo = voiceObject.AddComponent<AudioEchoFilter>();
        filter.echo.enabled = false;
        filter.lowPass = voiceObject.AddComponent<AudioLowPassFilter>();
        filter.highPass = voiceObject.AddComponent<AudioHighPassFilter>();
        filter.highPass.enabled = false;
        return character;
    }

    // A megaphone instance in the holder's hands and selected slot 0.
    public static Item HoldMegaphone(Character holder, int cooked)
    {
        Item megaphone = Object.Instantiate(Item(78).gameObject, holder.transform.position, Quaternion.identity).GetComponent<Item>();
        megaphone.gameObject.AddComponent<ItemCooking>().timesCookedLocal = cooked;
        megaphone.holderCharacter = holder;
        holder.data.currentItem = megaphone;
        holder.refs.items.currentSelectedSlot = 0;
        holder.player.GetItemSlot(0).prefab = Item(78);
        return megaphone;
    }

    public static GUIManager NewGui()
    {
        GameObject gui = new GameObject("GUIManager");
        GUIManager guiManager = gui.AddComponent<GUIManager>();
        guiManager.temporaryItem = gui.AddComponent<InventoryItemUI>();
        guiManager.temporaryItem.rectTransform = new GameObject("TemporarySlot").AddComponent<RectTransform>();
        guiManager.temporaryItem.rectTransform.anchoredPosition = new Vector2(300f, 40f);
        return guiManager;
    }

    public static SingleItemSpawner NewSpawner(GameObject prefab)
    {
        SingleItemSpawner spawner = new GameObject("Spawner").AddComponent<SingleItemSpawner>();
        spawner.prefab = prefab;
        return spawner;
    }
}
