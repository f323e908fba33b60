using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once, as the loader does, and gives each test a fresh scene with a listener
/// 20 m from the holder, who holds a megaphone whose state the game has set.
/// </summary>
public abstract class MegaphoneScene : IDisposable
{
    static MegaphoneScene()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "megaphone-tests-" + Guid.NewGuid());
        GameScene.RegisterItems();
        GameObject manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<MegaphonePlugin>();
    }

    private Action restore = () => { };
    protected readonly Character holder;
    protected readonly Item megaphone;
    protected readonly AudioSource voice;
    protected readonly VoiceObscuranceFilter filter;

    protected MegaphoneScene()
    {
        SceneManager.LoadScene("Test");
        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.OfflineMode = false;
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        EngineLoop.Frame(1f); // past the voice toggle cooldown of the last test
        GameScene.NewListener(new Vector3(0f, 0f, 20f));
        holder = GameScene.NewCharacter("Holder", Vector3.zero);
        Character.observedCharacter = holder;
        Player.localPlayer = holder.player;
        voice = holder.refs.voice.GetComponent<AudioSource>();
        filter = holder.refs.voice.voiceObscuranceFilter;
        megaphone = GameScene.HoldMegaphone(holder, 0);
        megaphone.SetState(ItemState.Held);
    }

    /// <summary>Changes a setting for this test only.</summary>
    protected void Set<T>(ConfigEntry<T> setting, T value)
    {
        T old = setting.Value;
        setting.Value = value;
        restore += () => setting.Value = old;
    }

    public void Dispose() => restore();

    protected static string Output(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }
}
