// Example host, not the game: does the loader's part (creates the plug-in, which binds its
// settings, applies its patches and checks its items, then raises a scene load) and drives the
// game calls that the plug-in patches, printing what each one changed.
// Options: --cooked N, --language NAME, --offline, --not-master, --seed N.
using System;
using System.Linq;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

static class Program
{
    static int Main(string[] args)
    {
        string Option(string key) => args.SkipWhile(a => a != key).Skip(1).FirstOrDefault();
        int cooked = int.Parse(Option("--cooked") ?? "0");
        LocalizedText.CURRENT_LANGUAGE = Enum.Parse<LocalizedText.Language>(Option("--language") ?? "English", true);
        PhotonNetwork.OfflineMode = args.Contains("--offline");
        PhotonNetwork.IsMasterClient = !args.Contains("--not-master");
        UnityEngine.Random.InitState(int.Parse(Option("--seed") ?? "1"));

        GameScene.RegisterItems();

        // The loader's part.
        GameObject manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<MegaphonePlugin>();
        SceneManager.LoadScene("Level_0");

        // The game's scene: a listener, the holder, and a player 8 m away.
        GameScene.NewListener(new Vector3(0f, 0f, 20f));
        Character holder = GameScene.NewCharacter("Holder", Vector3.zero);
        Character farPlayer = GameScene.NewCharacter("Far player", new Vector3(8f, 0f, 0f));
        Character.observedCharacter = holder;
        Player.localPlayer = holder.player;
        AudioSource voice = holder.refs.voice.GetComponent<AudioSource>();
        VoiceObscuranceFilter filter = holder.refs.voice.voiceObscuranceFilter;

        Item megaphone = GameScene.HoldMegaphone(holder, cooked);

        Step("Item.SetState(Held)");
        megaphone.SetState(ItemState.Held);
        Console.WriteLine("audio point: " + (megaphone.transform.Find("MegaphoneAudioPoint") != null)
            + ", network controller: " + (megaphone.GetComponent<MegaphoneNetworkController>() != null));

        Step("Item.StartUsePrimary, then 3 frames of VoiceObscuranceFilter.Update");
        megaphone.StartUsePrimary();
        for (int i = 0; i < 3; i++)
            EngineLoop.Frame(0.05f);
        PrintVoice(holder, voice, filter);

        Step("Game clock past 4.3 s of holding");
        EngineLoop.Frame(4.5f);
        Console.WriteLine("megaphone still there: " + (megaphone != null) + ", slot 0 empty: " + holder.player.GetItemSlot(0).IsEmpty());
        foreach (Character c in new[] { holder, farPlayer })
            Console.WriteLine(c.name + " injury: " + c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury));

        Step("Item.CancelUsePrimary, then one frame");
        megaphone.CancelUsePrimary();
        EngineLoop.Frame(0.05f);
        PrintVoice(holder, voice, filter);

        Step("GUIManager.GetMainInteractPrompt");
        GUIManager guiManager = GameScene.NewGui();
        Console.WriteLine("Bugle prompt: " + guiManager.GetMainInteractPrompt(GameScene.Item(78)));
        Console.WriteLine("Dynamite prompt: " + guiManager.GetMainInteractPrompt(GameScene.Item(106)));

        Step("GUIManager.UpdateItems with the megaphone in temporary slot 250, twice, then without");
        holder.player.GetItemSlot(250).prefab = GameScene.Item(78);
        guiManager.UpdateItems();
        guiManager.UpdateItems();
        Console.WriteLine("temporary slot position: " + guiManager.temporaryItem.rectTransform.anchoredPosition);
        holder.player.GetItemSlot(250).prefab = null;
        guiManager.UpdateItems();
        Console.WriteLine("temporary slot position: " + guiManager.temporaryItem.rectTransform.anchoredPosition);

        Step("LootData.PopulateLootData");
        LootData.PopulateLootData();
        foreach (var pool in LootData.AllSpawnWeightData)
            Console.WriteLine(pool.Key + ": item 78 weight " + (pool.Value.TryGetValue(78, out int weight) ? weight.ToString() : "none"));

        Step("SingleItemSpawner.TrySpawnItems twice, a scene load, then again");
        GameScene.NewSpawner(GameScene.Item(78).gameObject).TrySpawnItems();
        GameScene.NewSpawner(GameScene.Item(78).gameObject).TrySpawnItems();
        SceneManager.LoadScene("Level_1");
        GameScene.NewSpawner(GameScene.Item(78).gameObject).TrySpawnItems();
        return 0;
    }

    static void Step(string title) => Console.WriteLine(Environment.NewLine + "== " + title);

    static void PrintVoice(Character holder, AudioSource voice, VoiceObscuranceFilter filter)
    {
        CharacterVoiceTransformProvider provider = holder.refs.voicePositionProvider;
        Console.WriteLine($"voice: volume={voice.volume} minDistance={voice.minDistance} maxDistance={voice.maxDistance} rolloff={voice.rolloffMode} pitch={voice.pitch}");
        Console.WriteLine("voice position: " + (provider.HasOverride ? provider.OverrideTransform.name : "the character"));
        Console.WriteLine($"filters: lowPass={filter.lowPass.enabled}/{filter.lowPass.cutoffFrequency} Hz highPass={filter.highPass.enabled}/{filter.highPass.cutoffFrequency} Hz "
            + $"echo={filter.echo.enabled} wet={filter.echo.wetMix} dry={filter.echo.dryMix} decay={filter.echo.decayRatio} delay={filter.echo.delay}");
    }
}
