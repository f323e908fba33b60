/*
 * Drives the megaphone plug-in through the game's own entry points (item use and release, frame
 * ticks, GUI updates, spawners and loot population) and checks the resulting voice, filter,
 * injury, GUI and spawn state. Each test runs on the fresh scene the base class builds, where the
 * holder's voice starts at volume 0.4 and a listener stands 20 m away. Settings changed through
 * Set revert when the test is disposed. Tests run one at a time because they share static state
 * such as the active controller, Photon flags and loot tables.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class MegaphoneTests : MegaphoneScene
{
    /// <summary>
    /// Position the wreck spawn is logged at; tests match it in the "Instantiated" console line.
    /// </summary>
    private static readonly Vector3 PlaneWreck = new Vector3(27.5272f, 1.4505f, -374.124f);

    /// <summary>
    /// Write-only shortcut that sets the megaphone's local cook count, which selects the pitch and
    /// explosion stage.
    /// </summary>
    private int Cooked { set => megaphone.GetComponent<ItemCooking>().timesCookedLocal = value; }

    private float Injury(Character character) =>
        character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);

    /// <summary>
    /// The values below are the defaults read straight after the static constructor loaded the
    /// plug-in; no test has changed them yet.
    /// </summary>
    [Fact]
    public void PluginLoadBindsDefaultSettingsToTheConfigFileAndAppliesThePatches()
    {
        Assert.True(MegaphonePlugin.EnableVoiceIndicator.Value);
        Assert.Equal(5, MegaphonePlugin.IndicatorBars.Value);
        Assert.Equal(2f, MegaphonePlugin.VoiceVolumeMultiplier.Value);
        Assert.True(MegaphonePlugin.EnableAudioEffects.Value && MegaphonePlugin.EnableEcho.Value);
        Assert.Equal((2800f, 450f), (MegaphonePlugin.LowPassFrequency.Value, MegaphonePlugin.HighPassFrequency.Value));
        Assert.Equal((13, 10, 15), (MegaphonePlugin.RegularLuggageWeight.Value, MegaphonePlugin.TravelerLuggageWeight.Value, MegaphonePlugin.ClownLuggageWeight.Value));
        Assert.True(MegaphonePlugin.DisableLuggageSpawnInSingleplayer.Value);
        // Proves the settings were written to the temporary config file, not just held in memory.
        Assert.Contains("IndicatorBars = 5", File.ReadAllText(MegaphonePlugin.IndicatorBars.File.ConfigFilePath));

        // Collects only methods patched under the plug-in's Harmony id and sorts them, so the
        // exact list of eight can be compared in order.
        string[] patched = Harmony.GetAllPatchedMethods()
            .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("MivaRo.Megaphone"))
            .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "GUIManager.GetMainInteractPrompt", "GUIManager.UpdateItems", "Item.CancelUsePrimary", "Item.SetState",
            "Item.StartUsePrimary", "LootData.PopulateLootData", "SingleItemSpawner.TrySpawnItems", "VoiceObscuranceFilter.Update" }, patched);
    }

    [Fact]
    public void UseMakesTheVoiceLouderAndLinearFrom10To1000MetresFromTheAudioPoint()
    {
        megaphone.StartUsePrimary();

        // The default voice volume of 0.4 times the default multiplier of 2 gives 0.8.
        Assert.Equal(0.8f, voice.volume, 5);
        Assert.Equal((10f, 1000f, AudioRolloffMode.Linear), (voice.minDistance, voice.maxDistance, voice.rolloffMode));
        Assert.Same(megaphone.transform.Find("MegaphoneAudioPoint"), holder.refs.voicePositionProvider.OverrideTransform);
        Assert.Same(megaphone.GetComponent<MegaphoneNetworkController>(), MegaphoneNetworkController.ActiveController);
    }

    [Fact]
    public void ReleaseRestoresTheVoiceAndItsFilters()
    {
        megaphone.StartUsePrimary();
        // One frame lets the filter patch run before release, so the test also checks that release
        // undoes those changes.
        EngineLoop.Frame(0.05f);
        megaphone.CancelUsePrimary();

        // These are the values the voice had before use: volume 0.4, range 1 to 500 m, logarithmic
        // rolloff and pitch 1.
        Assert.Equal((0.4f, 1f, 500f, AudioRolloffMode.Logarithmic, 1f), (voice.volume, voice.minDistance, voice.maxDistance, voice.rolloffMode, voice.pitch));
        Assert.False(holder.refs.voicePositionProvider.HasOverride);
        Assert.Equal((true, 5000f, false, false, 500f), (filter.lowPass.enabled, filter.lowPass.cutoffFrequency, filter.highPass.enabled, filter.echo.enabled, filter.echo.delay));
        Assert.False(MegaphoneNetworkController.ActiveController);
    }

    [Fact]
    public void ReleaseAfterTheHolderIsGoneLeavesNoSnapshotForTheNextHolder()
    {
        megaphone.StartUsePrimary();
        // Destroying the holder before release must still clear the active controller and any
        // saved voice state.
        Object.Destroy(holder.gameObject);
        megaphone.CancelUsePrimary();
        Assert.False(MegaphoneNetworkController.ActiveController);

        Character next = GameScene.NewCharacter("Next", Vector3.zero);
        AudioSource nextVoice = next.refs.voice.GetComponent<AudioSource>();
        // A non-default volume shows the next holder is boosted from its own value (0.6 x 2 = 1.2)
        // and restored to it, not to a value saved for the destroyed holder.
        nextVoice.volume = 0.6f;
        megaphone.holderCharacter = next;
        // Waits past the toggle cooldown left by the previous use.
        EngineLoop.Frame(1f);
        megaphone.StartUsePrimary();
        Assert.Equal(1.2f, nextVoice.volume, 5);
        megaphone.CancelUsePrimary();
        Assert.Equal(0.6f, nextVoice.volume, 5);
    }

    /// <summary>
    /// Effects off with echo on is included to show echo depends on both settings being on.
    /// </summary>
    [Theory]
    [InlineData(true, true)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void VoiceFilterFollowsTheEffectAndEchoSettings(bool effects, bool echo)
    {
        Set(MegaphonePlugin.EnableAudioEffects, effects);
        Set(MegaphonePlugin.EnableEcho, echo);
        Set(MegaphonePlugin.LowPassFrequency, 3000f);
        megaphone.StartUsePrimary();
        EngineLoop.Frame(0.05f);

        Assert.Equal((effects, effects), (filter.lowPass.enabled, filter.highPass.enabled));
        Assert.Equal(effects && echo, filter.echo.enabled);
        if (!effects)
            return;
        Assert.Equal((3000f, 450f), (filter.lowPass.cutoffFrequency, filter.highPass.cutoffFrequency));
        // The fraction is (20 - 10) / 990, about 0.0101; the echo values are compared after
        // rounding so float noise does not fail the check.
        if (echo) // the listener is 20 m away: 10/990 of the way from 10 m to 1000 m
            Assert.Equal((0.2045f, 0.9955f, 0.3035f, 153.03f), (Round(filter.echo.wetMix, 4), Round(filter.echo.dryMix, 4), Round(filter.echo.decayRatio, 4), Round(filter.echo.delay, 2)));
    }

    private static float Round(float value, int digits) => (float)System.Math.Round(value, digits);

    [Fact]
    public void OtherVoicesKeepTheirFilters()
    {
        // A second character 2 m from the holder shows the filter and pitch changes apply to the
        // holder's voice only.
        Character other = GameScene.NewCharacter("Other", new Vector3(2f, 0f, 0f));
        megaphone.StartUsePrimary();
        EngineLoop.Frame(0.05f);

        VoiceObscuranceFilter otherFilter = other.refs.voice.voiceObscuranceFilter;
        Assert.Equal((5000f, false, false), (otherFilter.lowPass.cutoffFrequency, otherFilter.highPass.enabled, otherFilter.echo.enabled));
        Assert.Equal(1f, other.refs.voice.GetComponent<AudioSource>().pitch);
    }

    /// <summary>
    /// Pitch falls with each cook stage; stage 7 checks a high count, and the values are compared
    /// exactly.
    /// </summary>
    [Theory]
    [InlineData(0, 1f)]
    [InlineData(1, 0.8f)]
    [InlineData(2, 0.75f)]
    [InlineData(3, 0.65f)]
    [InlineData(7, 0.47f)]
    public void CookingLowersThePitchWhileSpeaking(int cooked, float pitch)
    {
        Cooked = cooked;
        megaphone.StartUsePrimary();
        EngineLoop.Frame(0.05f);

        Assert.Equal(pitch, voice.pitch);
    }

    [Fact]
    public void ACookedMegaphoneHeldPast4Point3SecondsExplodesAndInjuresOwnCharactersWithin5Metres()
    {
        // Near and Far sit just inside and just outside the 5 m radius; Remote is close but not
        // owned locally, so it must not be injured.
        Character near = GameScene.NewCharacter("Near", new Vector3(4.9f, 0f, 0f));
        Character far = GameScene.NewCharacter("Far", new Vector3(5.1f, 0f, 0f));
        Character remote = GameScene.NewCharacter("Remote", new Vector3(1f, 0f, 0f));
        remote.photonView.IsMine = false;
        Cooked = 4;
        UnityEngine.Random.InitState(1); // first roll 0.25, under the 45% chance of stage 4
        megaphone.StartUsePrimary();
        // At 4.2 s the megaphone must still exist; the next 0.2 s frame takes the hold past 4.3 s.
        EngineLoop.Frame(4.2f);
        Assert.True(megaphone);

        EngineLoop.Frame(0.2f);

        // Only the holder and the owned character within 5 m take 0.25 injury.
        Assert.Equal((0.25f, 0.25f, 0f, 0f), (Injury(holder), Injury(near), Injury(far), Injury(remote)));
        Assert.False(megaphone);
        Assert.True(holder.player.GetItemSlot(0).IsEmpty());
        // After the explosion the voice is back at its normal 0.4 volume.
        Assert.Equal(0.4f, voice.volume);
    }

    /// <summary>
    /// Each case removes one of the two conditions: the full hold or an explosion chance at the
    /// cook stage.
    /// </summary>
    [Theory]
    [InlineData(4, true)]  // released before the hold ends
    [InlineData(1, false)] // stage 1 has no explosion chance
    public void NoExplosionWithoutTheFullHoldAndAChance(int cooked, bool releaseEarly)
    {
        Cooked = cooked;
        UnityEngine.Random.InitState(1);
        megaphone.StartUsePrimary();
        // Four seconds stays below the 4.3 s hold; the extra second after a release shows the
        // timer does not keep running.
        EngineLoop.Frame(4f);
        if (releaseEarly)
            megaphone.CancelUsePrimary();
        EngineLoop.Frame(1f);

        Assert.True(megaphone);
        Assert.Equal(0f, Injury(holder));
    }

    [Fact]
    public void OnlyTheOwnerStartsTheVoiceAndTheHold()
    {
        // With the megaphone owned by another client, use must change neither the voice nor start
        // the explosion hold, even at cook stage 4 past 4.3 s.
        megaphone.photonView.IsMine = false;
        Cooked = 4;
        UnityEngine.Random.InitState(1);
        megaphone.StartUsePrimary();
        EngineLoop.Frame(5f);

        Assert.False(MegaphoneNetworkController.ActiveController);
        Assert.Equal(0.4f, voice.volume);
        Assert.True(megaphone);
    }

    [Fact]
    public void UsingAgainWithinTheToggleCooldownIsRefused()
    {
        megaphone.StartUsePrimary();
        megaphone.CancelUsePrimary();
        // Restarting straight after a release falls inside the toggle cooldown, so no audio point
        // override is set.
        megaphone.StartUsePrimary();
        Assert.False(holder.refs.voicePositionProvider.HasOverride);

        // After 0.2 s the cooldown has passed and the next use takes effect.
        EngineLoop.Frame(0.2f);
        megaphone.CancelUsePrimary();
        megaphone.StartUsePrimary();
        Assert.True(holder.refs.voicePositionProvider.HasOverride);
    }

    [Fact]
    public void VoiceIndicatorLightsBarsByLoudnessOnlyWhileAMegaphoneVoiceIsOn()
    {
        // Bars returns the count of green boxes drawn, then the count of all boxes, from the GUI
        // log of one frame.
        string Frame() => Output(() => EngineLoop.Frame(0.05f));
        (int, int) Bars(string output) => (Regex.Matches(output, @"\[GUI\] Box .*RGBA\(0\.000, 1\.000").Count, Regex.Matches(output, @"\[GUI\] Box").Count);

        Assert.Equal((0, 0), Bars(Frame()));
        megaphone.StartUsePrimary();
        // Five bars are drawn and two are lit for this tone.
        Assert.Equal((2, 5), Bars(Frame())); // a 0.5 tone at volume 0.4 x 2

        Set(MegaphonePlugin.IndicatorBars, 8);
        Set(MegaphonePlugin.VoiceVolumeMultiplier, 5f); // takes effect at the next use
        // Releasing and waiting 0.2 s clears the cooldown, so the new multiplier of 5 (volume 0.4
        // x 5 = 2.0) applies on the next use and all eight bars light.
        megaphone.CancelUsePrimary();
        EngineLoop.Frame(0.2f);
        megaphone.StartUsePrimary();
        Assert.Equal((8, 8), Bars(Frame()));

        // Turning the indicator off hides it at once, while the voice is still on.
        Set(MegaphonePlugin.EnableVoiceIndicator, false);
        Assert.Equal((0, 0), Bars(Frame()));
    }

    [Fact]
    public void PromptIsLocalizedForTheMegaphoneOnly()
    {
        GUIManager gui = GameScene.NewGui();
        Assert.Equal("SPEAK (HOLD)", gui.GetMainInteractPrompt(megaphone));
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.Korean;
        Assert.Equal("말하기 (누르고 유지)", gui.GetMainInteractPrompt(megaphone));
        // An unknown language value falls back to the English prompt.
        LocalizedText.CURRENT_LANGUAGE = (LocalizedText.Language)99;
        Assert.Equal("SPEAK (HOLD)", gui.GetMainInteractPrompt(megaphone));
        // Another item and a null item both keep the game's default prompt.
        Assert.Equal("USE", gui.GetMainInteractPrompt(GameScene.Item(106)));
        Assert.Equal("USE", gui.GetMainInteractPrompt(null));
    }

    [Fact]
    public void TemporarySlotMovesLeftWhileItHoldsTheMegaphoneAndNeverAccumulates()
    {
        GUIManager gui = GameScene.NewGui();
        RectTransform slot = gui.temporaryItem.rectTransform;
        // Item 78 is the megaphone item whose prefab is logged as Bugle; calling UpdateItems twice
        // checks the shift is applied once, not added per call.
        holder.player.GetItemSlot(250).prefab = GameScene.Item(78);
        gui.UpdateItems();
        gui.UpdateItems();
        Assert.Equal((176f, 40f), (slot.anchoredPosition.x, slot.anchoredPosition.y));

        holder.player.GetItemSlot(250).prefab = GameScene.Item(106);
        gui.UpdateItems();
        // Any other item returns the slot to its 300 base.
        Assert.Equal(300f, slot.anchoredPosition.x);

        GUIManager second = GameScene.NewGui(); // a new GUI keeps its own base position
        second.temporaryItem.rectTransform.anchoredPosition = new Vector2(100f, 0f);
        holder.player.GetItemSlot(250).prefab = GameScene.Item(78);
        second.UpdateItems();
        // The shift is 124 to the left: 300 becomes 176 and this GUI's own base of 100 becomes
        // -24.
        Assert.Equal(-24f, second.temporaryItem.rectTransform.anchoredPosition.x);
    }

    [Fact]
    public void PlaneWreckGetsOneMegaphonePerSceneFromTheMasterWhenABugleSpawns()
    {
        int WreckSpawns(System.Action spawn) => Regex.Matches(Output(spawn), Regex.Escape("Instantiated Bugle(Clone) at " + PlaneWreck)).Count;
        GameObject bugle = GameScene.Item(78).gameObject;

        // A non-master client spawns nothing at the wreck.
        PhotonNetwork.IsMasterClient = false;
        Assert.Equal(0, WreckSpawns(() => GameScene.NewSpawner(bugle).TrySpawnItems()));
        PhotonNetwork.IsMasterClient = true;
        // A spawner for another item does not trigger the wreck spawn.
        Assert.Equal(0, WreckSpawns(() => GameScene.NewSpawner(GameScene.Item(106).gameObject).TrySpawnItems()));
        // Two spawners in one scene still give one wreck megaphone; loading a new scene allows one
        // more.
        Assert.Equal(1, WreckSpawns(() => { GameScene.NewSpawner(bugle).TrySpawnItems(); GameScene.NewSpawner(bugle).TrySpawnItems(); }));
        Assert.Equal(1, WreckSpawns(() => { SceneManager.LoadScene("Next"); GameScene.NewSpawner(bugle).TrySpawnItems(); }));
    }

    [Fact]
    public void LuggageLootGetsTheMegaphoneWeightPerPoolGroup()
    {
        // A regular weight of 0 removes item 78 from the Gloom pool while the other entry is kept.
        Set(MegaphonePlugin.RegularLuggageWeight, 0);
        Set(MegaphonePlugin.TravelerLuggageWeight, 7);
        LootData.AllSpawnWeightData = new() { [SpawnPool.LuggageGloom] = new() { [78] = 13, [5] = 20 } };
        LootData.PopulateLootData();

        Assert.Equal(new() { [5] = 20 }, LootData.AllSpawnWeightData[SpawnPool.LuggageGloom]);
        Assert.Empty(LootData.AllSpawnWeightData[SpawnPool.LuggageBeach]);
        Assert.Equal(7, LootData.AllSpawnWeightData[SpawnPool.LuggageClimber][78]);
        // The clown pool keeps the default clown weight of 15.
        Assert.Equal(15, LootData.AllSpawnWeightData[SpawnPool.LuggageClown][78]);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void SingleplayerLuggageFollowsItsSetting(bool disable, bool spawns)
    {
        Set(MegaphonePlugin.DisableLuggageSpawnInSingleplayer, disable);
        PhotonNetwork.OfflineMode = true;
        // Clearing the table makes PopulateLootData build it again in offline mode.
        LootData.AllSpawnWeightData = null;
        LootData.PopulateLootData();

        // With the setting on, offline play leaves item 78 out of the clown luggage pool.
        Assert.Equal(spawns, LootData.AllSpawnWeightData[SpawnPool.LuggageClown].ContainsKey(78));
    }
}
