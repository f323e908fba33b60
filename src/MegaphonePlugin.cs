/*
 * Loads the mod as a BepInEx plugin. Awake binds every setting into public static entries that
 * other classes read, such as the luggage weights the loot postfix uses. It then subscribes to
 * scene loads and applies every Harmony patch in the assembly. The settings are bound before
 * PatchAll, so patched methods find the static entries already set. Next, Awake logs whether the
 * megaphone item and the Dynamite explosion prefab can be found, and adds the voice indicator
 * component to the plugin's object. Each scene load resets the plane spawn flag, and OnDestroy
 * removes that subscription.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

/// <summary>
/// Megaphone mod entry point.
/// Sets up the settings, patches, voice indicator, and Megaphone item checks.
/// </summary>
[BepInPlugin("MivaRo.Megaphone", "Megaphone", "1.1.0")]
public class MegaphonePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Voice indicator settings.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> EnableVoiceIndicator;
    /// <summary>
    /// AcceptableValueRange keeps the bar count between 5 and 8, and values outside that range are
    /// clamped by BepInEx.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> IndicatorBars;

    /// <summary>
    /// Voice settings.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<float> VoiceVolumeMultiplier;

    /// <summary>
    /// Audio filter settings.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> EnableAudioEffects;
    public static BepInEx.Configuration.ConfigEntry<bool> EnableEcho;
    public static BepInEx.Configuration.ConfigEntry<float> LowPassFrequency;
    public static BepInEx.Configuration.ConfigEntry<float> HighPassFrequency;

    /// <summary>
    /// Spawn weights for the different luggage pools.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<int> RegularLuggageWeight;
    public static BepInEx.Configuration.ConfigEntry<int> TravelerLuggageWeight;
    public static BepInEx.Configuration.ConfigEntry<int> ClownLuggageWeight;
    /// <summary>
    /// The loot postfix reads this setting and skips all luggage changes when
    /// PhotonNetwork.OfflineMode is on.
    /// </summary>
    public static BepInEx.Configuration.ConfigEntry<bool> DisableLuggageSpawnInSingleplayer;

    private void Awake()
    {
        // Create settings.
        EnableVoiceIndicator = Config.Bind(
            "Voice Indicator",
            "EnableVoiceIndicator",
            true,
            "Enable or disable the voice indicator.");

        IndicatorBars = Config.Bind(
            "Voice Indicator",
            "IndicatorBars",
            5,
            new BepInEx.Configuration.ConfigDescription(
                "Number of bars in the voice indicator (5-8).",
                new BepInEx.Configuration.AcceptableValueRange<int>(5, 8)));

        // The range is 0.5 to 5, with a default of 2.
        VoiceVolumeMultiplier = Config.Bind(
            "Voice",
            "VoiceVolumeMultiplier",
            2.0f,
            new BepInEx.Configuration.ConfigDescription(
                "Voice volume multiplier while using the megaphone.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 5.0f)));

        EnableAudioEffects = Config.Bind(
            "Audio Effects",
            "EnableAudioEffects",
            true,
            "Enable or disable the megaphone audio filters.");

        EnableEcho = Config.Bind(
            "Audio Effects",
            "EnableEcho",
            true,
            "Enable or disable the megaphone echo.");

        // Each filter frequency is limited by its own range: low-pass 500 to 10000 Hz and
        // high-pass 50 to 2000 Hz.
        LowPassFrequency = Config.Bind(
            "Audio Effects",
            "LowPassFrequency",
            2800f,
            new BepInEx.Configuration.ConfigDescription(
                "Low-pass filter frequency in Hz.",
                new BepInEx.Configuration.AcceptableValueRange<float>(500f, 10000f)));

        HighPassFrequency = Config.Bind(
            "Audio Effects",
            "HighPassFrequency",
            450f,
            new BepInEx.Configuration.ConfigDescription(
                "High-pass filter frequency in Hz.",
                new BepInEx.Configuration.AcceptableValueRange<float>(50f, 2000f)));

        // Reset the spawn flag when a scene loads.
        SceneManager.sceneLoaded += OnSceneLoaded;

        // Configure luggage spawn weights.
        RegularLuggageWeight = Config.Bind(
            "Luggage Loot",
            "RegularLuggageWeight",
            13,
            new BepInEx.Configuration.ConfigDescription(
                "Spawn weight for regular luggage.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 100)));

        // Each weight allows 0 to 100. The loot patch treats 0 as removing the megaphone from that
        // pool.
        TravelerLuggageWeight = Config.Bind(
            "Luggage Loot",
            "TravelerLuggageWeight",
            10,
            new BepInEx.Configuration.ConfigDescription(
                "Spawn weight for traveler's luggage.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 100)));

        ClownLuggageWeight = Config.Bind(
            "Luggage Loot",
            "ClownLuggageWeight",
            15,
            new BepInEx.Configuration.ConfigDescription(
                "Spawn weight for clown luggage.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 100)));


        DisableLuggageSpawnInSingleplayer = Config.Bind(
            "Luggage Loot",
            "DisableLuggageSpawnInSingleplayer",
            true,
            "Prevent the megaphone from spawning in luggage during singleplayer runs.");

        // Start Harmony patches.
        Harmony harmony = new Harmony("MivaRo.Megaphone");
        // PatchAll applies every [HarmonyPatch] class in this assembly, including the luggage loot
        // postfix. The Harmony ID string identifies these patches.
        harmony.PatchAll();
        Logger.LogInfo("Megaphone mod loaded!");

        // Check that the Megaphone item exists.
        try
        {
            // These lookups only log. Any exception is caught below, so a failed check never stops
            // the plugin from loading.
            bool foundById = ItemDatabase.TryGetItem(78, out Item item78);
            Logger.LogInfo("Megaphone ID 78 found: " + foundById);

            bool foundByName = ItemDatabase.TryGetItem("Megaphone", out Item itemByName);
            Logger.LogInfo("Megaphone name found: " + foundByName);

            if (foundById && item78 != null)
            {
                Logger.LogInfo("Megaphone object: " + item78.gameObject.name);
                Logger.LogInfo("Megaphone active: " + item78.gameObject.activeSelf);
                Logger.LogInfo("Megaphone prefab name: " + item78.gameObject.name);
                Logger.LogInfo("Megaphone item ID: " + item78.itemID);
            }
        }
        catch (System.Exception e)
        {
            Logger.LogError("Megaphone check failed: " + e);
        }

        // Start the voice indicator.
        gameObject.AddComponent<MegaphoneVoiceIndicator>();

        // This check runs after the voice indicator has been added, so a Dynamite lookup failure
        // cannot stop the indicator.
        try
        {
            // This is the same Dynamite lookup the explosion controller uses to spawn its effect,
            // so the log shows early whether that effect will be available.
            bool foundDynamite = ItemDatabase.TryGetItem("Dynamite", out Item dynamite);
            Logger.LogInfo("[Megaphone] Dynamite found: " + foundDynamite);

            if (foundDynamite && dynamite != null)
            {
                Logger.LogInfo("[Megaphone] Dynamite object: " + dynamite.gameObject.name);

                Dynamite dynamiteComponent = dynamite.GetComponent<Dynamite>();
                Logger.LogInfo("[Megaphone] Dynamite component found: " + (dynamiteComponent != null));

                if (dynamiteComponent != null)
                {
                    Logger.LogInfo("[Megaphone] Explosion prefab: " + 
                        (dynamiteComponent.explosionPrefab != null ? dynamiteComponent.explosionPrefab.name : "NULL"));
                }
            }
        }
        catch (System.Exception e)
        {
            Logger.LogError("[Megaphone] Dynamite check failed: " + e);
        }
    }

    /// <summary>
    /// The load mode is ignored, so every load resets the flag, additive loads included.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Reset the spawn flag after each new scene load.
        MegaphonePlaneSpawnPatch.ResetSpawnFlag();
        Logger.LogInfo("[Megaphone] Spawn flag reset: " + scene.name);
    }

    /// <summary>
    /// SceneManager.sceneLoaded is a static event. Without this line it would keep calling
    /// OnSceneLoaded on a destroyed plugin.
    /// </summary>
    private void OnDestroy()
    {
        // Remove the scene load callback.
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }
}
