/*
 * Turns a held megaphone into a relay for its holder's voice on every client. The owner calls
 * SetMegaphoneVoice, which sets a local flag and broadcasts SetMegaphoneVoiceRPC to all clients.
 * Each client then snapshots the holder's voice AudioSource and filter settings, widens the voice
 * range and points the voice position at a child transform. While active, the static
 * ActiveController receives every voice filter update through ApplyMegaphoneAudio, which sets
 * pitch and distance-based filtering and echo. Disabling restores the snapshots, and a second RPC
 * relays explosion requests to every client.
 */
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

// Manages megaphone voice state across all clients.
// Stores a reference to the currently active megaphone controller (for voice patching).
// Provides RPC methods for starting and stopping the megaphone voice effect.
public class MegaphoneNetworkController : MonoBehaviour
{
    // Static reference to the currently active megaphone controller.
    public static MegaphoneNetworkController ActiveController { get; private set; }

    private Item item;
    private bool isMegaphoneActive;
    /// <summary>
    /// Earliest unscaled time at which a new activation is accepted; only enabling is rate-limited,
    /// by ToggleCooldown.
    /// </summary>
    private float nextToggleTime;
    private const float ToggleCooldown = 0.15f;
    /// <summary>
    /// Serves both as the AudioSource max distance and as the far end of the echo interpolation
    /// range, so the echo peaks where the voice fades out.
    /// </summary>
    private const float MegaphoneMaxDistance = 1000f;
    /// <summary>
    /// Character whose voice position this controller redirected; a disable only undoes the
    /// override when it names this same character.
    /// </summary>
    private Character overriddenCharacter;
    private VoiceObscuranceFilter voiceFilter;
    private AudioSource voiceSource;
    private Transform audioPoint;
    /// <summary>
    /// Camera.main is cached and refreshed at most once per CameraCheckInterval, or sooner if the
    /// cached camera becomes null.
    /// </summary>
    private Camera cachedListenerCamera;
    private float nextCameraCheckTime;
    private const float CameraCheckInterval = 1f;
    /// <summary>
    /// Each snapshot flag is set on save and cleared on restore, so a second enable cannot
    /// overwrite the originals with megaphone values.
    /// </summary>
    private bool originalFilterStateSaved;
    private bool originalEchoEnabled;
    private float originalEchoWetMix;
    private float originalEchoDryMix;
    private float originalEchoDecayRatio;
    private float originalEchoDelay;
    private bool originalLowPassEnabled;
    private bool originalHighPassEnabled;
    private float originalLowPassCutoff;
    private float originalHighPassCutoff;
    private bool originalAudioSourceStateSaved;
    private float originalMinDistance;
    private float originalMaxDistance;
    private AudioRolloffMode originalRolloffMode;
    private float originalVolume;
    private float originalPitch;
    /// <summary>
    /// View ID of the character that started the current session, -1 when none; disabling uses this
    /// value instead of the caller's argument.
    /// </summary>
    private int activeCharacterViewID = -1;

    private void Awake()
    {
        item = GetComponent<Item>();
        // Find the audio point child
        audioPoint = transform.Find("MegaphoneAudioPoint");
        PhotonView networkView = GetComponent<PhotonView>();
        if (networkView != null)
        {
            // PUN caches which components it searches for RPC methods, and this component is added
            // at runtime, so the cache is refreshed to include its RPCs.
            networkView.RefreshRpcMonoBehaviourCache();
        }
    }

    // Returns the voice volume multiplier from the config (default 2.0).
    private float GetVolumeMultiplier()
    {
        // A missing config entry falls back to the default; the two bool getters below treat a
        // missing entry as enabled.
        return MegaphonePlugin.VoiceVolumeMultiplier != null
            ? MegaphonePlugin.VoiceVolumeMultiplier.Value
            : 2f;
    }

    private bool AreAudioEffectsEnabled()
    {
        return MegaphonePlugin.EnableAudioEffects == null || MegaphonePlugin.EnableAudioEffects.Value;
    }

    private bool IsEchoEnabled()
    {
        return MegaphonePlugin.EnableEcho == null || MegaphonePlugin.EnableEcho.Value;
    }

    private float GetLowPassFrequency()
    {
        return MegaphonePlugin.LowPassFrequency != null
            ? MegaphonePlugin.LowPassFrequency.Value
            : 2800f;
    }

    private float GetHighPassFrequency()
    {
        return MegaphonePlugin.HighPassFrequency != null
            ? MegaphonePlugin.HighPassFrequency.Value
            : 450f;
    }

    private void SaveOriginalAudioSourceSettings()
    {
        if (voiceSource == null || originalAudioSourceStateSaved)
        {
            return;
        }

        // Must run before ApplyMegaphoneDistance, because the boosted volume is computed from
        // originalVolume.
        originalMinDistance = voiceSource.minDistance;
        originalMaxDistance = voiceSource.maxDistance;
        originalRolloffMode = voiceSource.rolloffMode;
        originalVolume = voiceSource.volume;
        originalPitch = voiceSource.pitch;
        originalAudioSourceStateSaved = true;
    }

    private void ApplyMegaphoneDistance()
    {
        if (voiceSource == null)
        {
            return;
        }

        // Volume stays full within 10 units and then falls linearly to silence at 1000.
        voiceSource.minDistance = 10.0f;
        voiceSource.maxDistance = MegaphoneMaxDistance;
        voiceSource.rolloffMode = AudioRolloffMode.Linear;
        // Scaling from the saved volume rather than the current one keeps repeated applications
        // from compounding; an original of 0.5 with the default multiplier 2 gives 1.0.
        voiceSource.volume = originalVolume * GetVolumeMultiplier();
    }

    private void RestoreOriginalAudioSourceSettings()
    {
        if (voiceSource == null || !originalAudioSourceStateSaved)
        {
            return;
        }

        voiceSource.minDistance = originalMinDistance;
        voiceSource.maxDistance = originalMaxDistance;
        voiceSource.rolloffMode = originalRolloffMode;
        voiceSource.volume = originalVolume;
        // Pitch is restored as well, since ApplyMegaphoneAudio rewrites it on every update while
        // active.
        voiceSource.pitch = originalPitch;
        // Clearing the flag lets the next activation take a fresh snapshot.
        originalAudioSourceStateSaved = false;
        Debug.Log("[Megaphone] Original AudioSource settings restored");
    }

    private void SaveOriginalFilterSettings()
    {
        if (voiceFilter == null || voiceFilter.echo == null ||
            voiceFilter.lowPass == null || voiceFilter.highPass == null ||
            originalFilterStateSaved)
        {
            return;
        }

        originalEchoEnabled = voiceFilter.echo.enabled;
        originalEchoWetMix = voiceFilter.echo.wetMix;
        originalEchoDryMix = voiceFilter.echo.dryMix;
        originalEchoDecayRatio = voiceFilter.echo.decayRatio;
        originalEchoDelay = voiceFilter.echo.delay;
        originalLowPassEnabled = voiceFilter.lowPass.enabled;
        originalHighPassEnabled = voiceFilter.highPass.enabled;
        originalLowPassCutoff = voiceFilter.lowPass.cutoffFrequency;
        originalHighPassCutoff = voiceFilter.highPass.cutoffFrequency;
        originalFilterStateSaved = true;
    }

    private void RestoreOriginalFilterSettings()
    {
        if (voiceFilter == null || voiceFilter.echo == null ||
            voiceFilter.lowPass == null || voiceFilter.highPass == null ||
            !originalFilterStateSaved)
        {
            return;
        }

        voiceFilter.echo.wetMix = originalEchoWetMix;
        voiceFilter.echo.dryMix = originalEchoDryMix;
        voiceFilter.echo.decayRatio = originalEchoDecayRatio;
        voiceFilter.echo.delay = originalEchoDelay;
        voiceFilter.echo.enabled = originalEchoEnabled;
        voiceFilter.lowPass.enabled = originalLowPassEnabled;
        voiceFilter.highPass.enabled = originalHighPassEnabled;
        voiceFilter.lowPass.cutoffFrequency = originalLowPassCutoff;
        voiceFilter.highPass.cutoffFrequency = originalHighPassCutoff;
        originalFilterStateSaved = false;
        Debug.Log("[Megaphone] Original audio filter settings restored");
    }

    // Dynamic echo: more echo = farther away.
    private void UpdateMegaphoneEcho(float distance)
    {
        if (voiceFilter == null || voiceFilter.echo == null ||
            voiceFilter.lowPass == null || voiceFilter.highPass == null)
        {
            return;
        }

        // This runs after the game's own filter Update, so every value set here overrides that
        // update's values each time.
        if (!AreAudioEffectsEnabled())
        {
            // Disable all three filters so the player's voice sounds completely raw and natural.
            voiceFilter.echo.enabled = false;
            voiceFilter.lowPass.enabled = false;
            voiceFilter.highPass.enabled = false;
            return;
        }

        // Always enable low-pass and high-pass filters when megaphone effects are on.
        // This keeps the megaphone radio sound even if echo is disabled.
        voiceFilter.lowPass.enabled = true;
        voiceFilter.lowPass.cutoffFrequency = GetLowPassFrequency();

        voiceFilter.highPass.enabled = true;
        voiceFilter.highPass.cutoffFrequency = GetHighPassFrequency();

        if (!IsEchoEnabled())
        {
            voiceFilter.echo.enabled = false;
            return;
        }

        // Example: at distance 505 the ratio is (505 - 10) / 990 = 0.5, giving wet 0.425, dry
        // 0.775, decay 0.475 and delay 300 ms; at 10 units or closer the ratio clamps to 0 (0.2,
        // 1.0, 0.3, 150).
        float distanceRatio = Mathf.InverseLerp(10.0f, MegaphoneMaxDistance, distance);
        voiceFilter.echo.enabled = true;
        // Wet mix: more echo at longer distances.
        voiceFilter.echo.wetMix = Mathf.Lerp(0.2f, 0.65f, distanceRatio);
        // Dry mix: the player's voice remains audible, but slightly softer when far away.
        voiceFilter.echo.dryMix = Mathf.Lerp(1.0f, 0.55f, distanceRatio);
        // Decay and delay grow with distance.
        voiceFilter.echo.decayRatio = Mathf.Lerp(0.3f, 0.65f, distanceRatio);
        voiceFilter.echo.delay = Mathf.Lerp(150f, 450f, distanceRatio);
    }

    // Called from patch - uses the active controller.
    public void ApplyMegaphoneAudio(VoiceObscuranceFilter sourceFilter)
    {
        // The patch calls this for every voice filter in the scene, so only the filter taken from
        // the megaphone holder is changed.
        if (voiceFilter == null || sourceFilter != voiceFilter)
        {
            return;
        }

        // Non-owner clients learn the active state only through the RPC, so this check works the
        // same on every client.
        if (!isMegaphoneActive || overriddenCharacter == null)
        {
            return;
        }

        // Apply dynamic voice pitch
        if (voiceSource != null)
        {
            // Pitch is reassigned on every update, which is why the original pitch is saved and
            // restored.
            voiceSource.pitch = MegaphoneCookingAudio.GetVoicePitch(gameObject);
        }

        // Find the listening camera once per second.
        if (Time.unscaledTime >= nextCameraCheckTime || cachedListenerCamera == null)
        {
            cachedListenerCamera = Camera.main;
            nextCameraCheckTime = Time.unscaledTime + CameraCheckInterval;
        }

        if (cachedListenerCamera == null || audioPoint == null)
        {
            return;
        }

        // Distance is measured from this client's own camera to the megaphone, so each listener
        // hears an echo that matches their own distance.
        float distance = Vector3.Distance(cachedListenerCamera.transform.position, audioPoint.position);
        UpdateMegaphoneEcho(distance);
    }

    public void SetMegaphoneVoice(bool enabled, int characterViewID)
    {
        if (item == null || item.photonView == null)
        {
            return;
        }

        // Repeated calls with the current state are dropped, so holding does not resend the RPC.
        if (enabled == isMegaphoneActive)
        {
            return;
        }

        if (enabled)
        {
            if (Time.unscaledTime < nextToggleTime)
            {
                return;
            }

            nextToggleTime = Time.unscaledTime + ToggleCooldown;
            activeCharacterViewID = characterViewID;
        }
        else
        {
            // A disable with no recorded start is ignored, so a release without a matching use
            // sends nothing.
            if (activeCharacterViewID < 0)
            {
                return;
            }

            // The stored ID replaces the caller's, so the disable reaches the same character that
            // was enabled.
            characterViewID = activeCharacterViewID;
            activeCharacterViewID = -1;
        }

        // Setting the flag before the RPC arrives makes a second call in the same frame hit the
        // duplicate check.
        isMegaphoneActive = enabled;
        item.photonView.RPC(nameof(SetMegaphoneVoiceRPC), RpcTarget.All, enabled, characterViewID);
    }

    public void RequestMegaphoneExplosion(Vector3 position, Quaternion rotation)
    {
            if (item == null)
            {
                // Falls back to looking up the Item when the cached field is empty.
                item = GetComponent<Item>();
            }
        
            if (item == null || item.photonView == null)
            {
                Debug.LogError("[Megaphone] PhotonView not found.");
                return;
            }
        
            PhotonView networkView = item.photonView;
        
            // Only the owning client sends, so the explosion is broadcast once; RpcTarget.All also
            // runs it locally through the same RPC path.
            if (!networkView.IsMine)
            {
                return;
            }
        
            networkView.RefreshRpcMonoBehaviourCache();
        
            Debug.Log("[Megaphone] Sending explosion RPC. ViewID=" + networkView.ViewID);
        
            networkView.RPC(
                nameof(RPC_MegaphoneExplosion),
                RpcTarget.All,
                position,
                rotation
            );
        }
        
        [PunRPC]
        private void RPC_MegaphoneExplosion(Vector3 position, Quaternion rotation)
        {
            PhotonView networkView = GetComponent<PhotonView>();
        
            Debug.Log(
                "[Megaphone] Explosion RPC received. ViewID="
                + (networkView != null ? networkView.ViewID : -1)
                + ", Actor="
                + Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber
            );
        
            // The use patch adds the explosion controller only on the owner, so receiving clients
            // create it on demand.
            MegaphoneExplosionController explosionController = GetComponent<MegaphoneExplosionController>();
        
            if (explosionController == null)
            {
                explosionController = gameObject.AddComponent<MegaphoneExplosionController>();
                Debug.Log("[Megaphone] Explosion controller added on receiving client.");
            }
        
            explosionController.HandleNetworkExplosion(position, rotation);
        }
        
        public void StopMegaphoneVoice()
    {
        // Does nothing unless this instance started a session; SetMegaphoneVoice performs the
        // actual disable.
        if (!isMegaphoneActive || activeCharacterViewID < 0)
        {
            return;
        }

        SetMegaphoneVoice(false, activeCharacterViewID);
    }

    // Temporarily sets the character's voice position override to the megaphone
    // and applies the megaphone audio settings to the character's voice source.
    [PunRPC]
    private void SetMegaphoneVoiceRPC(bool enabled, int characterViewID)
    {
        Debug.Log($"[Megaphone] RPC: enabled={enabled}, characterViewID={characterViewID}");

        // Every client, including the sender, records the state here; this is the only place
        // non-owners learn it.
        isMegaphoneActive = enabled;

        // Returns null when no view with this ID exists on this client, for example after the
        // character is gone.
        PhotonView characterView = PhotonView.Find(characterViewID);
        if (characterView == null)
        {
            // Character not found (died/disconnected).
            // If megaphone was disabled and we have a reference to the previous character, finish the override,
            // also when that character was destroyed.
            if (!enabled && !ReferenceEquals(overriddenCharacter, null))
            {
                // With the character gone, cleanup relies on the stored reference, and the saved
                // audio and filter settings are restored, or dropped when its voice was destroyed.
                CharacterVoiceTransformProvider restoreProvider = overriddenCharacter.refs.voicePositionProvider;
                if (restoreProvider != null && restoreProvider.HasOverride)
                {
                    restoreProvider.SetOverride(null, false);
                }

                overriddenCharacter = null;
                if (ActiveController == this)
                {
                    ActiveController = null;
                }

                RestoreOriginalAudioSourceSettings();
                RestoreOriginalFilterSettings();
                originalAudioSourceStateSaved = false;
                originalFilterStateSaved = false;
            }
            return;
        }

        Character character = characterView.GetComponent<Character>();
        if (character == null || character.refs == null)
        {
            return;
        }

        CharacterVoiceTransformProvider voiceProvider = character.refs.voicePositionProvider;
        CharacterVoiceHandler voiceHandler = character.refs.voice;
        if (voiceHandler != null)
        {
            // Filter and source are taken again on every RPC, including disables, so restores act
            // on this character's own voice components.
            voiceFilter = voiceHandler.voiceObscuranceFilter;
            voiceSource = voiceHandler.GetComponent<AudioSource>();

            if (voiceFilter == null || voiceFilter.lowPass == null ||
                voiceFilter.highPass == null || voiceFilter.echo == null || voiceSource == null)
            {
                Debug.LogWarning("[Megaphone] Voice source or audio filters are missing");
                return;
            }

            if (enabled)
            {
                // Both snapshots are taken before the range change, because ApplyMegaphoneDistance
                // reads originalVolume.
                SaveOriginalAudioSourceSettings();
                SaveOriginalFilterSettings();
                ApplyMegaphoneDistance();
            }
        }

        if (voiceProvider == null)
        {
            return;
        }

        if (enabled)
        {
            overriddenCharacter = character;
            // Only one controller can be active at a time, so a later activation on another
            // megaphone takes over voice patching.
            ActiveController = this; // make this controller the active one for voice patching
            // Find audio point again (if not already found in Awake)
            if (audioPoint == null)
            {
                audioPoint = transform.Find("MegaphoneAudioPoint");
            }
            if (audioPoint != null)
            {
                // The holder's voice position provider is given the megaphone's audio point as its
                // override.
                voiceProvider.SetOverride(audioPoint, true);
                Debug.Log("[Megaphone] Voice position override set to megaphone");
            }
            else
            {
                Debug.LogWarning("[Megaphone] Audio point not found");
            }
        }
        else
        {
            // Finish this RPC and restore the override only if it is the current one.
            // If a new RPC creates a new override first, we don't destroy it.
            if (overriddenCharacter == character)
            {
                if (voiceProvider.HasOverride)
                {
                    voiceProvider.SetOverride(null, false);
                    Debug.Log("[Megaphone] Voice position override cleared");
                }

                overriddenCharacter = null;
                if (ActiveController == this)
                {
                    ActiveController = null;
                }

                // Audio is restored only after the override has been handled, and only for the
                // character this controller overrode.
                RestoreOriginalAudioSourceSettings();
                RestoreOriginalFilterSettings();
            }
        }
    }
}
