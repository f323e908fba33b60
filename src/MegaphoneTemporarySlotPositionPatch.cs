/*
 * Keeps the temporary item slot's UI element at its normal spot, or shifted by a fixed offset
 * while the observed character's temporary slot (ID 250) holds item 78. After each
 * GUIManager.UpdateItems call it recomputes the position from a saved baseline. The baseline is
 * captured on the first call and again whenever a different GUIManager instance arrives.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(GUIManager), "UpdateItems")]
public static class MegaphoneTemporarySlotPositionPatch
{
    static readonly Vector2 MegaphoneOffset = new Vector2(-124f, 0);

    const byte TemporarySlotID = 250; // Slot index of the temporary item slot.

    static GUIManager trackedGui;
    static Vector2 originalPosition;
    /// <summary>
    /// Together with trackedGui, tells whether originalPosition belongs to the current GUIManager.
    /// </summary>
    static bool positionSaved;

    static void Postfix(GUIManager __instance)
    {
        if (__instance == null || __instance.temporaryItem == null || __instance.temporaryItem.rectTransform == null)
            return;

        RectTransform rect = __instance.temporaryItem.rectTransform;

        // Keep the original position per GUIManager, so the slot never moves infinitely.
        if (!positionSaved || trackedGui != __instance)
        {
            trackedGui = __instance;
            originalPosition = rect.anchoredPosition;
            positionSaved = true;
        }

        bool megaphoneInTemporarySlot = false;

        Character observedCharacter = Character.observedCharacter;

        if (observedCharacter != null && observedCharacter.player != null)
        {
            ItemSlot temporaryItemSlot = observedCharacter.player.GetItemSlot(TemporarySlotID);

            megaphoneInTemporarySlot =
                temporaryItemSlot != null &&
                !temporaryItemSlot.IsEmpty() &&
                temporaryItemSlot.prefab != null &&
                temporaryItemSlot.prefab.itemID == 78; // Verify whether the temporary slot contains the Megaphone/Bugle item (itemID 78).
        }

        // Built from the baseline, never the current position. A baseline of (x, y) becomes (x −
        // 124, y) while item 78 is in the slot and returns to (x, y) once it leaves.
        rect.anchoredPosition = originalPosition + (megaphoneInTemporarySlot ? MegaphoneOffset : Vector2.zero);
    }
}
