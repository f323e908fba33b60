using UnityEngine;
using Photon.Pun;
using Peak;

public class MegaphoneNetworkController : MonoBehaviour
{
    private Item item; // Reference to the owning Item component for the Megaphone (Bugle).
    private bool isMegaphoneActive; // Tracks whether megaphone voice mode is currently enabled.
    private int activeCharacterViewID = -1; // View ID of the character currently speaking through the megaphone, or -1 when none.
    private float nextToggleTime; // Earliest time when the local player may toggle megaphone mode again.
    private const float ToggleCooldown = 0.15f; // Minimum delay in seconds between megaphone mode toggles.

    private const float MegaphoneMaxDistance = 1000f; // Maximum hearing distance for players listening to the megaphone.

    public static MegaphoneNetworkController ActiveController { get; private set; } // Currently active megaphone controller used by audio filtering.

    private Character overriddenCharacter; // Character whose voice source currently uses the Megaphone audio point.
    private VoiceObscuranceFilter voiceFilter; // Voice filter component controlled while the megaphone is active.
    private AudioSource voiceSource; // Voice AudioSource controlled while the megaphone is active.
    public AudioSource VoiceSource => voiceSource; // Voice AudioSource read by the voice indicator.
    private Transform audioPoint; // Megaphone-side transform used as the replacement voice source position.
    private Camera cachedListenerCamera; // Cached camera used as the local listener position.
    private float nextCameraCheckTime; // Earliest time when the cached listener camera may be refreshed.
    private const float CameraCheckInterval = 1f; // Minimum delay in seconds between camera cache refreshes.
    private bool originalFilterStateSaved; // Indicates whether original Echo/Lowpass/Highpass state has been captured.

    private bool originalEchoEnabled; // Original enabled state of the Echo effect before megaphone mode.
    private float originalEchoWetMix; // Original wet echo mix before megaphone mode.
    private float originalEchoDryMix; // Original dry echo mix before megaphone mode.
    private float originalEchoDecayRatio; // Original echo decay ratio before megaphone mode.
    private float originalEchoDelay; // Original echo delay before megaphone mode.

    private bool originalLowPassEnabled; // Original enabled state of the Lowpass filter before megaphone mode.
    private bool originalHighPassEnabled; // Original enabled state of the Highpass filter before megaphone mode.
    private float originalLowPassCutoff; // Original Lowpass cutoff frequency before megaphone mode.
    private float originalHighPassCutoff; // Original Highpass cutoff frequency before megaphone mode.

    private bool originalAudioSourceStateSaved; // Indicates whether original AudioSource distance and volume settings have been captured.
    private float originalMinDistance; // Original AudioSource minimum distance before megaphone mode.
    private float originalMaxDistance; // Original AudioSource maximum distance before megaphone mode.
    private AudioRolloffMode originalRolloffMode; // Original AudioSource rolloff mode before megaphone mode.
    private float originalVolume; // Original AudioSource base volume before megaphone mode.
    private float originalPitch; // Original AudioSource pitch before megaphone mode.

    private void Awake()
    {
        item = GetComponent<Item>(); // Cache the Item component attached to this Megaphone instance.

        audioPoint = transform.Find("MegaphoneAudioPoint"); // Cache the child transform representing the megaphone voice position.

        var pv = GetComponent<PhotonView>(); // Retrieve the PhotonView used for networked megaphone synchronization.
        if (pv != null)
            pv.RefreshRpcMonoBehaviourCache(); // Refresh cached RPC behaviours to support instantiated or inactive objects.
    }

    // Reads the configured voice volume multiplier from the BepInEx plugin configuration.
    private float GetVolumeMultiplier()
    {
        return MegaphonePlugin.VoiceVolumeMultiplier != null
            ? MegaphonePlugin.VoiceVolumeMultiplier.Value
            : 2f; // Use 2x volume when the plugin configuration is unavailable.
    }

    // Reads whether megaphone voice effects are enabled in the plugin configuration.
    private bool AreAudioEffectsEnabled()
    {
        return MegaphonePlugin.EnableAudioEffects == null || MegaphonePlugin.EnableAudioEffects.Value;
    }

    // Reads whether the megaphone Echo effect is enabled in the plugin configuration.
    private bool IsEchoEnabled()
    {
        return MegaphonePlugin.EnableEcho == null || MegaphonePlugin.EnableEcho.Value;
    }

    // Reads the configured megaphone Lowpass cutoff frequency from the plugin configuration.
    private float GetLowPassFrequency()
    {
        return MegaphonePlugin.LowPassFrequency != null
            ? MegaphonePlugin.LowPassFrequency.Value
            : 2800f; // Default megaphone Lowpass cutoff frequency in Hz.
    }

    // Reads the configured megaphone Highpass cutoff frequency from the plugin configuration.
    private float GetHighPassFrequency()
    {
        return MegaphonePlugin.HighPassFrequency != null
            ? MegaphonePlugin.HighPassFrequency.Value
            : 450f; // Default megaphone Highpass cutoff frequency in Hz.
    }

    private void SaveOriginalAudioSourceSettings()
    {
        if (voiceSource == null || originalAudioSourceStateSaved)
            return;

        originalMinDistance = voiceSource.minDistance; // Save the original AudioSource minimum distance.
        originalMaxDistance = voiceSource.maxDistance; // Save the original AudioSource maximum distance.
        originalRolloffMode = voiceSource.rolloffMode; // Save the original AudioSource attenuation curve mode.
        originalVolume = voiceSource.volume; // Save the original AudioSource base volume.
        originalPitch = voiceSource.pitch; // Preserve the original AudioSource pitch before megaphone changes.

        originalAudioSourceStateSaved = true; // Prevent repeated capture of the original AudioSource state.
    }

    private void ApplyMegaphoneDistance()
    {
        if (voiceSource == null)
            return;

        voiceSource.minDistance = 10f; // Keep full megaphone voice volume up to 10 meters.
        voiceSource.maxDistance = MegaphoneMaxDistance; // Allow megaphone voice to remain audible up to 1000 meters.
        voiceSource.rolloffMode = AudioRolloffMode.Linear; // Use linear attenuation across long megaphone distances.
        voiceSource.volume = originalVolume * GetVolumeMultiplier();
    }

    private void RestoreOriginalAudioSourceSettings()
    {
        if (voiceSource == null || !originalAudioSourceStateSaved)
            return;

        voiceSource.minDistance = originalMinDistance; // Restore the original AudioSource minimum distance.
        voiceSource.maxDistance = originalMaxDistance; // Restore the original AudioSource maximum distance.
        voiceSource.rolloffMode = originalRolloffMode; // Restore the original AudioSource attenuation curve mode.
        voiceSource.volume = originalVolume; // Restore the original AudioSource base volume.
        voiceSource.pitch = originalPitch; // Restore the original AudioSource pitch.

        originalAudioSourceStateSaved = false; // Allow original AudioSource state to be captured for the next megaphone use.

        Debug.Log("[Megaphone] Original AudioSource settings restored");
    }

    private void SaveOriginalFilterSettings()
    {
        if (voiceFilter == null || voiceFilter.echo == null || voiceFilter.lowPass == null || voiceFilter.highPass == null || originalFilterStateSaved)
            return;

        originalEchoEnabled = voiceFilter.echo.enabled; // Save the original Echo enabled state.
        originalEchoWetMix = voiceFilter.echo.wetMix; // Save the original Echo wet mix value.
        originalEchoDryMix = voiceFilter.echo.dryMix; // Save the original Echo dry mix value.
        originalEchoDecayRatio = voiceFilter.echo.decayRatio; // Save the original Echo decay ratio value.
        originalEchoDelay = voiceFilter.echo.delay; // Save the original Echo delay value.

        originalLowPassEnabled = voiceFilter.lowPass.enabled; // Save the original Lowpass enabled state.
        originalHighPassEnabled = voiceFilter.highPass.enabled; // Save the original Highpass enabled state.
        originalLowPassCutoff = voiceFilter.lowPass.cutoffFrequency; // Save the original Lowpass cutoff frequency.
        originalHighPassCutoff = voiceFilter.highPass.cutoffFrequency; // Save the original Highpass cutoff frequency.

        originalFilterStateSaved = true; // Prevent repeated capture of the original filter state.
    }

    private void RestoreOriginalFilterSettings()
    {
        if (voiceFilter == null || voiceFilter.echo == null || voiceFilter.lowPass == null || voiceFilter.highPass == null || !originalFilterStateSaved)
            return;

        voiceFilter.echo.wetMix = originalEchoWetMix; // Restore the original Echo wet mix value.
        voiceFilter.echo.dryMix = originalEchoDryMix; // Restore the original Echo dry mix value.
        voiceFilter.echo.decayRatio = originalEchoDecayRatio; // Restore the original Echo decay ratio value.
        voiceFilter.echo.delay = originalEchoDelay; // Restore the original Echo delay value.
        voiceFilter.echo.enabled = originalEchoEnabled; // Restore the original Echo enabled state.

        voiceFilter.lowPass.enabled = originalLowPassEnabled; // Restore the original Lowpass enabled state.
        voiceFilter.highPass.enabled = originalHighPassEnabled; // Restore the original Highpass enabled state.
        voiceFilter.lowPass.cutoffFrequency = originalLowPassCutoff; // Restore the original Lowpass cutoff frequency.
        voiceFilter.highPass.cutoffFrequency = originalHighPassCutoff; // Restore the original Highpass cutoff frequency.

        originalFilterStateSaved = false; // Allow original filter state to be captured again on next megaphone use.

        Debug.Log("[Megaphone] Original audio filter settings restored");
    }

    private void UpdateMegaphoneEcho(float distance)
    {
        if (voiceFilter == null || voiceFilter.echo == null || voiceFilter.lowPass == null || voiceFilter.highPass == null)
            return;

        if (!AreAudioEffectsEnabled())
        {
            voiceFilter.echo.enabled = false; // Disable Echo entirely when audio effects are disabled.
            voiceFilter.lowPass.enabled = false; // Disable Lowpass entirely when audio effects are disabled.
            voiceFilter.highPass.enabled = false; // Disable Highpass entirely when audio effects are disabled.
            return;
        }

        voiceFilter.lowPass.enabled = true; // Keep Lowpass filtering enabled throughout megaphone voice mode.
        voiceFilter.lowPass.cutoffFrequency = GetLowPassFrequency(); // Apply the configured megaphone Lowpass cutoff frequency.

        voiceFilter.highPass.enabled = true; // Keep Highpass filtering enabled throughout megaphone voice mode.
        voiceFilter.highPass.cutoffFrequency = GetHighPassFrequency(); // Apply the configured megaphone Highpass cutoff frequency.

        if (!IsEchoEnabled())
        {
            voiceFilter.echo.enabled = false; // Keep Echo disabled while preserving Lowpass and Highpass filtering.
            return;
        }

        float normalized = Mathf.InverseLerp(10f, MegaphoneMaxDistance, distance); // Convert the listener distance into a normalized echo intensity value.

        voiceFilter.echo.enabled = true; // Enable Echo for distant megaphone voice playback.
        voiceFilter.echo.wetMix = Mathf.Lerp(0.2f, 0.65f, normalized); // Increase echo wetness as distance increases.
        voiceFilter.echo.dryMix = Mathf.Lerp(1f, 0.55f, normalized); // Reduce dry signal balance as distance increases.
        voiceFilter.echo.decayRatio = Mathf.Lerp(0.3f, 0.65f, normalized); // Make echo decay slower at larger distances.
        voiceFilter.echo.delay = Mathf.Lerp(150f, 450f, normalized); // Increase echo delay at larger distances.
    }

    public void ApplyMegaphoneAudio(VoiceObscuranceFilter sourceFilter)
    {
        if (voiceFilter == null || sourceFilter != voiceFilter)
            return;

        if (!isMegaphoneActive || overriddenCharacter == null)
            return;

        if (voiceSource != null)
        {
            voiceSource.pitch = MegaphoneCookingAudio.GetVoicePitch(gameObject);
        }

        if (Time.unscaledTime >= nextCameraCheckTime || cachedListenerCamera == null)
        {
            cachedListenerCamera = Camera.main;
            nextCameraCheckTime = Time.unscaledTime + CameraCheckInterval;
        }

        if (cachedListenerCamera == null || audioPoint == null)
            return;

        float distance = Vector3.Distance(cachedListenerCamera.transform.position, audioPoint.position); // Measure the listener distance from the megaphone audio point.
        UpdateMegaphoneEcho(distance); // Adjust megaphone echo strength based on listener distance.
    }

    public void SetMegaphoneVoice(bool enabled, int characterViewID)
    {
        if (item == null || item.photonView == null)
            return;

        if (enabled == isMegaphoneActive)
            return;

        if (enabled)
        {
            if (Time.unscaledTime < nextToggleTime)
                return;

            nextToggleTime = Time.unscaledTime + ToggleCooldown;
            activeCharacterViewID = characterViewID;
        }
        else
        {
            if (activeCharacterViewID < 0)
                return;

            characterViewID = activeCharacterViewID;
            activeCharacterViewID = -1;
        }

        isMegaphoneActive = enabled;

        item.photonView.RPC(
            "SetMegaphoneVoiceRPC",
            RpcTarget.All,
            enabled,
            characterViewID
        );
    }

    public void RequestMegaphoneExplosion(Vector3 position, Quaternion rotation)
    {
        if (item == null)
            item = GetComponent<Item>();

        if (item == null || item.photonView == null)
        {
            Debug.LogError("[Megaphone] PhotonView not found.");
            return;
        }

        PhotonView view = item.photonView;

        if (!view.IsMine)
            return;

        view.RefreshRpcMonoBehaviourCache();

        Debug.Log("[Megaphone] Sending explosion RPC. ViewID=" + view.ViewID);

        view.RPC(
            "RPC_MegaphoneExplosion",
            RpcTarget.All,
            position,
            rotation
        );
    }

    [PunRPC]
    private void RPC_MegaphoneExplosion(
        Vector3 position,
        Quaternion rotation)
    {
        PhotonView view = GetComponent<PhotonView>();

        Debug.Log(
            "[Megaphone] Explosion RPC received. ViewID=" +
            (view != null ? view.ViewID : -1) +
            ", Actor=" +
            PhotonNetwork.LocalPlayer.ActorNumber
        );

        MegaphoneExplosionController controller =
            GetComponent<MegaphoneExplosionController>();

        if (controller == null)
        {
            controller =
                gameObject.AddComponent<MegaphoneExplosionController>();

            Debug.Log("[Megaphone] Explosion controller added on receiving client.");
        }

        controller.HandleNetworkExplosion(position, rotation);
    }

    public void StopMegaphoneVoice()
    {
        if (!isMegaphoneActive || activeCharacterViewID < 0)
            return;

        SetMegaphoneVoice(false, activeCharacterViewID);
    }

    [PunRPC]
    private void SetMegaphoneVoiceRPC(bool enabled, int characterViewID)
    {
        Debug.Log($"[Megaphone] RPC: enabled={enabled}, characterViewID={characterViewID}");
        isMegaphoneActive = enabled;

        PhotonView targetView = PhotonView.Find(characterViewID);
        if (targetView == null)
        {
            // If playback stopped before RPC synchronization arrived, still clear any local override,
            // also when the character was destroyed.
            if (!enabled && !ReferenceEquals(overriddenCharacter, null))
            {
                CharacterVoiceTransformProvider overriddenProvider = overriddenCharacter.refs.voicePositionProvider;
                if (overriddenProvider != null && overriddenProvider.HasOverride)
                    overriddenProvider.SetOverride(null, false);

                overriddenCharacter = null;

                if (ActiveController == this)
                    ActiveController = null;

                RestoreOriginalAudioSourceSettings(); // Restore AudioSource distance settings when playback ends.
                RestoreOriginalFilterSettings(); // Restore Echo, Lowpass and Highpass settings when playback ends.
                originalAudioSourceStateSaved = originalFilterStateSaved = false; // Drop the snapshots of a destroyed voice, which cannot be restored.
            }

            return;
        }

        Character character = targetView.GetComponent<Character>();
        if (character == null || character.refs == null)
            return;

        CharacterVoiceTransformProvider provider = character.refs.voicePositionProvider;
        CharacterVoiceHandler voiceHandler = character.refs.voice;

        if (voiceHandler != null)
        {
            voiceFilter = voiceHandler.voiceObscuranceFilter;
            voiceSource = voiceHandler.GetComponent<AudioSource>();

            if (voiceFilter == null || voiceFilter.lowPass == null || voiceFilter.highPass == null || voiceFilter.echo == null || voiceSource == null)
            {
                Debug.LogWarning("[Megaphone] Voice source or audio filters are missing");
                return;
            }

            if (enabled)
            {
                SaveOriginalAudioSourceSettings(); // Save the original AudioSource distance settings before megaphone playback.
                SaveOriginalFilterSettings(); // Save the original Echo, Lowpass and Highpass settings before megaphone playback.
                ApplyMegaphoneDistance();
            }
        }

        if (provider == null)
            return;

        if (enabled)
        {
            overriddenCharacter = character;
            ActiveController = this;

            if (audioPoint == null)
                audioPoint = transform.Find("MegaphoneAudioPoint");

            if (audioPoint != null)
            {
                provider.SetOverride(audioPoint, true);
                Debug.Log("[Megaphone] Voice position override set to megaphone");
            }
            else
            {
                Debug.LogWarning("[Megaphone] Audio point not found");
            }
        }
        else
        {
            if (overriddenCharacter == character)
            {
                if (provider.HasOverride)
                {
                    provider.SetOverride(null, false);
                    Debug.Log("[Megaphone] Voice position override cleared");
                }

                overriddenCharacter = null;

                if (ActiveController == this)
                    ActiveController = null;

                RestoreOriginalAudioSourceSettings(); // Restore AudioSource distance settings after megaphone playback ends.
                RestoreOriginalFilterSettings(); // Restore Echo, Lowpass and Highpass settings after megaphone playback ends.
            }
        }
    }
}

/// <summary>
/// Iniciar La voz al activar el bugle
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Item), "StartUsePrimary")]
public static class MegaphoneUsePatch
{
    static void Postfix(Item __instance)
    {
        if (__instance == null || __instance.itemID != 78)
            return;

        Character holder = __instance.holderCharacter;
        if (holder == null || holder.refs == null)
            return;

        if (__instance.photonView == null || !__instance.photonView.IsMine)
            return;

        MegaphoneExplosionController explosionController =
            __instance.GetComponent<MegaphoneExplosionController>();

        if (explosionController == null)
        {
            explosionController =
                __instance.gameObject.AddComponent<MegaphoneExplosionController>();
        }

        explosionController.BeginHold();

        MegaphoneNetworkController controller =
            __instance.GetComponent<MegaphoneNetworkController>();

        if (controller == null)
            return;

        PhotonView characterView = holder.GetComponent<PhotonView>();

        if (characterView == null)
            return;

        controller.SetMegaphoneVoice(true, characterView.ViewID);

        Debug.Log("[Megaphone] Voice activation requested");
    }
}

/// <summary>
/// Dejar de hablar al soltar el bugle
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Item), "CancelUsePrimary")]
public static class MegaphoneReleasePatch
{
    static void Postfix(Item __instance)
    {
        if (__instance == null || __instance.itemID != 78)
            return;

        MegaphoneExplosionController explosionController =
            __instance.GetComponent<MegaphoneExplosionController>();

        if (explosionController != null)
            explosionController.CancelHold();

        MegaphoneNetworkController controller = __instance.GetComponent<MegaphoneNetworkController>();
        if (controller == null)
            return;

        controller.StopMegaphoneVoice();
    }
}

/// <summary>
/// AÑADIR CONTROLADORES DE LA BOCINA
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Item), "SetState")]
public static class MegaphoneAudioPointPatch
{
    static void Postfix(Item __instance, ItemState setState)
    {
        if (__instance == null || __instance.itemID != 78)
            return;

        // Create an empty child GameObject named "MegaphoneAudioPoint" if it does not exist yet.
        if (__instance.transform.Find("MegaphoneAudioPoint") == null)
        {
            GameObject audioPoint = new GameObject("MegaphoneAudioPoint");
            audioPoint.transform.SetParent(__instance.transform, false);
            audioPoint.transform.localPosition = Vector3.zero;
            audioPoint.transform.localRotation = Quaternion.identity;

            Debug.Log("[Megaphone] Visible audio point created - GREEN TEST");
        }

        if (__instance.GetComponent<MegaphoneNetworkController>() == null)
        {
            __instance.gameObject.AddComponent<MegaphoneNetworkController>();
            Debug.Log("[Megaphone] Network controller added");
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(VoiceObscuranceFilter), "Update")]
public static class MegaphoneVoiceFilterPatch
{
    static void Postfix(VoiceObscuranceFilter __instance)
    {
        MegaphoneNetworkController controller = MegaphoneNetworkController.ActiveController;
        if (controller == null)
            return;

        controller.ApplyMegaphoneAudio(__instance);
    }
}
