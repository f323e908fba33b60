/*
 * Turns how many times the megaphone has been cooked into voice effect values: pitch, distortion
 * and stutter chance. Each getter calls GetCookedCount first. That method looks for an ItemCooking
 * component on the object and then on its children. A missing object or missing component counts
 * as zero cooks. A count of four or more gets the strongest value in every table.
 */
using UnityEngine;

/// <summary>
/// Changes voice effects based on how cooked the megaphone is.
/// </summary>
public static class MegaphoneCookingAudio
{
    /// <summary>
    /// Negative timesCookedLocal values are raised to 0 by Mathf.Max, so callers only ever see 0 or
    /// more.
    /// </summary>
    public static int GetCookedCount(GameObject target)
    {
        if (target == null)
        {
            return 0;
        }

        ItemCooking cooking = target.GetComponent<ItemCooking>();

        if (cooking == null)
        {
            cooking = target.GetComponentInChildren<ItemCooking>();
        }

        if (cooking == null)
        {
            return 0;
        }

        return Mathf.Max(0, cooking.timesCookedLocal);
    }

    /// <summary>
    /// Lower pitch = stronger effect.
    /// </summary>
    public static float GetVoicePitch(GameObject target)
    {
        int cooked = GetCookedCount(target);

        if (cooked >= 4)
        {
            return 0.47f;
        }

        if (cooked == 3)
        {
            return 0.65f;
        }

        if (cooked == 2)
        {
            return 0.75f;
        }

        if (cooked == 1)
        {
            return 0.8f;
        }

        return 1.0f;
    }

    /// <summary>
    /// Amount of distortion by stage.
    /// </summary>
    public static float GetDistortionAmount(GameObject target)
    {
        int cooked = GetCookedCount(target);

        switch (cooked)
        {
            case 1:  return 0.15f;
            case 2:  return 0.35f;
            case 3:  return 0.65f;
            // The default branch handles both 0 and counts above 3. For example, 7 cooks gives 0.9
            // and 0 cooks gives 0.0.
            default: return cooked >= 4 ? 0.9f : 0.0f;
        }
    }

    /// <summary>
    /// Chance for glitchy audio stutter.
    /// </summary>
    public static float GetStutterChance(GameObject target)
    {
        int cooked = GetCookedCount(target);

        if (cooked >= 4)
        {
            return 0.45f;
        }

        if (cooked == 3)
        {
            return 0.2f;
        }

        // Counts of 0, 1 and 2 give no stutter.
        return 0.0f;
    }
}
