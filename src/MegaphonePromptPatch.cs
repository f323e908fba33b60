/*
 * Replaces the main interact prompt shown for item 78 with a hold-to-speak label in the game's
 * current language. The Postfix overwrites the result that GUIManager.GetMainInteractPrompt
 * already produced, and all other items keep their original prompt.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(GUIManager), "GetMainInteractPrompt")]
public static class MegaphonePromptPatch
{
    /// <summary>
    /// Runs after the original method, so any prompt it built for item 78 is discarded rather than
    /// combined.
    /// </summary>
    static void Postfix(Item item, ref string __result)
    {
        if (item == null || item.itemID != 78)
            return;

        __result = GetMegaphonePrompt(); // Devuelve la traducción si el idioma actual es conocido.
    }

    /// <summary>
    /// Reads the current language on every call without caching, so a language switch shows on the
    /// next prompt.
    /// </summary>
    static string GetMegaphonePrompt()
    {
        switch (LocalizedText.CURRENT_LANGUAGE)
        {
            case LocalizedText.Language.English:    return "SPEAK (HOLD)";
            case LocalizedText.Language.French:     return "PARLER (MAINTENIR)";
            case LocalizedText.Language.Italian:    return "PARLARE (TENERE PREMUTO)";
            case LocalizedText.Language.German:     return "SPRECHEN (GEDRÜCKT HALTEN)";
            case LocalizedText.Language.Spanish:    return "HABLAR (MANTENER PULSADO)";
            case LocalizedText.Language.Basque:     return "HABLAR (MANTENER PULSADO)";
            case LocalizedText.Language.Portuguese: return "FALAR (MANTER PRESSIONADO)";
            case LocalizedText.Language.Russian:    return "ГОВОРИТЬ (УДЕРЖИВАТЬ)";
            case LocalizedText.Language.Ukrainian:  return "ГОВОРИТИ (УТРИМУВАТИ)";
            case LocalizedText.Language.ChineseSimplified:  return "说话（持续按住）";
            case LocalizedText.Language.ChineseTraditional: return "說話（持續按住）";
            case LocalizedText.Language.Japanese:   return "話す（押し続ける）";
            case LocalizedText.Language.Korean:     return "말하기 (누르고 유지)";
            case LocalizedText.Language.Polish:     return "MÓW (PRZYTRZYMAJ)";
            case LocalizedText.Language.Turkish:    return "KONUŞ (BASILI TUT)";
            // Any language value without its own case gets the English label.
            default:                                return "SPEAK (HOLD)";
        }
    }
}
