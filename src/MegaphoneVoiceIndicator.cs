using UnityEngine;

/// <summary>
/// Shows a bar meter of the voice that plays through the active megaphone.
/// </summary>
public class MegaphoneVoiceIndicator : MonoBehaviour
{
    private const float BarWidth = 12f; // Width of one indicator bar in pixels.
    private const float BarHeight = 30f; // Height of one indicator bar in pixels.
    private const float BarSpacing = 4f; // Gap between two indicator bars in pixels.

    private readonly float[] samples = new float[256]; // Latest output samples of the megaphone voice.

    private void OnGUI()
    {
        if (MegaphonePlugin.EnableVoiceIndicator == null || !MegaphonePlugin.EnableVoiceIndicator.Value)
            return;

        MegaphoneNetworkController controller = MegaphoneNetworkController.ActiveController;
        if (controller == null || controller.VoiceSource == null)
            return;

        // The loudest recent sample gives the voice level, from 0 (silent) to 1 (full scale).
        controller.VoiceSource.GetOutputData(samples, 0);

        float level = 0f;
        foreach (float sample in samples)
            level = Mathf.Max(level, Mathf.Abs(sample));

        int bars = MegaphonePlugin.IndicatorBars.Value;
        int litBars = Mathf.RoundToInt(Mathf.Clamp01(level) * bars);

        for (int i = 0; i < bars; i++)
        {
            GUI.color = i < litBars ? Color.green : Color.gray;
            GUI.Box(new Rect(20f + i * (BarWidth + BarSpacing), 20f, BarWidth, BarHeight), string.Empty);
        }
    }
}
