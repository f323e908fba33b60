/*
 * Rolls for a possible explosion while a cooked megaphone is held, then carries out an explosion
 * at a given position. BeginHold starts a 4.3 second coroutine, and CancelHold stops it. If the
 * hold is still active when the wait ends and this client owns the item, the coroutine rolls a
 * chance based on the cooked count. On success it stops the voice and passes the position and
 * rotation to MegaphoneNetworkController. HandleNetworkExplosion spawns the Dynamite explosion
 * effect and injures nearby characters owned by this client. On the owning client it also clears
 * the item and destroys it. Boolean flags keep the roll result and the explosion one-shot for each
 * instance.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class MegaphoneExplosionController : MonoBehaviour
{
    private Item item;
    /// <summary>
    /// Kept so CancelHold can stop the pending roll. It is set back to null once the wait ends.
    /// </summary>
    private Coroutine holdCoroutine;
    private bool isHolding = false;
    /// <summary>
    /// Once set, this blocks every later BeginHold and roll on this instance.
    /// </summary>
    private bool explosionTriggered = false;
    private bool damageApplied = false;
    /// <summary>
    /// Makes HandleNetworkExplosion run only once, even if it is called more than once.
    /// </summary>
    private bool explosionHandled = false;
    private const float ExplosionDelay = 4.3f;
    private const float ExplosionRadius = 5f;
    private const float ExplosionInjury = 0.25f;

    private void Awake()
    {
        item = GetComponent<Item>();
    }

    public void BeginHold()
    {
        // A second BeginHold during a hold does not start a second coroutine. After an explosion
        // has been requested, holds never start again.
        if (explosionTriggered || isHolding)
        {
            return;
        }

        isHolding = true;
        holdCoroutine = StartCoroutine(CheckExplosionAfterDelay());
    }

    public void CancelHold()
    {
        // Clears the hold even when the coroutine has already finished, so the next BeginHold can
        // start a new one.
        isHolding = false;

        if (holdCoroutine != null)
        {
            StopCoroutine(holdCoroutine);
            holdCoroutine = null;
        }
    }

    private IEnumerator CheckExplosionAfterDelay()
    {
        yield return new WaitForSeconds(ExplosionDelay);

        holdCoroutine = null;

        // Only a hold that is still active after the full delay gets a roll.
        if (!isHolding || explosionTriggered || item == null)
        {
            yield break;
        }

        // Only the owning client rolls, so clients that don't own the item never start an
        // explosion request.
        if (item.photonView == null || !item.photonView.IsMine)
        {
            yield break;
        }

        int cookedCount = MegaphoneCookingAudio.GetCookedCount(gameObject);

        // Stages 0 and 1 keep a chance of 0. For example, stage 3 gives 0.2, which is a 20% roll.
        float chance = 0f;

        if (cookedCount >= 4)
        {
            chance = 0.45f;
        }
        else if (cookedCount == 3)
        {
            chance = 0.2f;
        }
        else if (cookedCount == 2)
        {
            chance = 0.03f;
        }

        Debug.Log("[Megaphone] Held for " + ExplosionDelay + " seconds. Stage: " + cookedCount + ", explosion chance: " + (chance * 100f) + "%");

        // An explosion happens only when Random.value is below the chance. With chance 0.2, a
        // value of 0.15 explodes and 0.5 does nothing.
        if (chance <= 0f || Random.value >= chance)
        {
            yield break;
        }

        // Both flags are set before the network call, so no new hold or roll can start while the
        // explosion request is out.
        explosionTriggered = true;
        isHolding = false;

        MegaphoneNetworkController networkController = GetComponent<MegaphoneNetworkController>();

        if (networkController == null)
        {
            Debug.LogError("[Megaphone] Network controller not found.");
            yield break;
        }

        networkController.StopMegaphoneVoice();
        networkController.RequestMegaphoneExplosion(transform.position, transform.rotation);
    }

    public void HandleNetworkExplosion(Vector3 explosionPosition, Quaternion explosionRotation)
    {
        if (explosionHandled)
        {
            return;
        }

        explosionHandled = true;

        // The item is looked up again here when the Awake lookup left it null.
        if (item == null)
        {
            item = GetComponent<Item>();
        }

        SpawnExplosionEffect(explosionPosition, explosionRotation);
        ApplyExplosionDamage(explosionPosition, ExplosionRadius);

        // Only the owning client empties the slot and destroys the networked object. Other clients
        // only show the effect and apply their own damage.
        if (item != null && item.photonView != null && item.photonView.IsMine)
        {
            Character holder = item.holderCharacter;

            // The inventory slot is emptied only when the local holder still has this megaphone as
            // the current item.
            if (holder != null && holder.IsLocal && holder.data != null && holder.data.currentItem == item)
            {
                Player.localPlayer.EmptySlot(holder.refs.items.currentSelectedSlot, true);
            }

            item.ClearDataFromBackpack();
            PhotonNetwork.Destroy(gameObject);
        }
    }

    private void SpawnExplosionEffect(Vector3 position, Quaternion rotation)
    {
        // The visual effect is borrowed from the Dynamite item's explosion prefab. It is created
        // with a local Instantiate, so each client that runs this spawns its own copy. If the
        // prefab is missing, the error is logged and damage still follows.
        if (ItemDatabase.TryGetItem("Dynamite", out Item dynamite) && dynamite != null)
        {
            Dynamite dynamiteComponent = dynamite.GetComponent<Dynamite>();

            if (dynamiteComponent != null && dynamiteComponent.explosionPrefab != null)
            {
                Instantiate(dynamiteComponent.explosionPrefab, position, rotation);
                Debug.Log("[Megaphone] Explosion effect spawned at " + position);
                return;
            }
        }

        Debug.LogError("[Megaphone] Could not find the Dynamite explosion prefab.");
    }

    private void ApplyExplosionDamage(Vector3 explosionPosition, float radius)
    {
        if (damageApplied)
        {
            return;
        }

        damageApplied = true;

        List<Character> allCharacters = PlayerHandler.GetAllPlayerCharacters();

        if (allCharacters == null)
        {
            Debug.LogError("[Megaphone] Character list is null.");
            return;
        }

        // Each client injures only characters whose photonView it owns. Distance is measured from
        // Character.Center, and a character exactly at the radius is still hit. For example, 5.0
        // is hit and 5.01 is skipped.
        foreach (Character character in allCharacters)
        {
            if (character == null ||
                character.photonView == null ||
                !character.photonView.IsMine ||
                character.data == null ||
                character.data.dead ||
                character.refs == null ||
                character.refs.afflictions == null)
            {
                continue;
            }

            float distance = Vector3.Distance(character.Center, explosionPosition);

            if (distance > radius)
            {
                continue;
            }

            CharacterAfflictions afflictions = character.refs.afflictions;

            float injuryBefore = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);

            // Adds 0.25 Injury. The values before and after are logged so the result can be
            // checked against the returned flag.
            bool injuryApplied = afflictions.AddStatus(
                CharacterAfflictions.STATUSTYPE.Injury,
                ExplosionInjury,
                false,
                true,
                true,
                true,
                false);

            float injuryAfter = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);

            Debug.Log("[Megaphone] Injury result: distance=" + distance + ", applied=" + injuryApplied + ", before=" + injuryBefore + ", after=" + injuryAfter);
        }
    }
}
