namespace LorviDex.Services.Audio;

/// <summary>
/// Tells a recording that holds speech from one that never rose above the noise floor, over
/// 16-bit little-endian PCM.
/// </summary>
/// <remarks>
/// The threshold is an RMS of 200 (about -44 dBFS). A quiet room through a laptop microphone sits
/// well under 100, while normal speech at arm's length is 1,000 and more, so 200 keeps ambient hum
/// and a bare key press out without cutting soft speech.
/// </remarks>
public static class AudioSilenceDetector
{
    public const double SilenceRmsThreshold = 200;

    /// <summary>True when the RMS of the samples is below <see cref="SilenceRmsThreshold"/>.</summary>
    public static bool IsSilent(byte[] pcm16) => ComputeRms(pcm16) < SilenceRmsThreshold;

    /// <summary>Root mean square of the 16-bit samples; 0 for fewer than one whole sample.</summary>
    public static double ComputeRms(byte[] pcm16)
    {
        var samples = pcm16.Length / 2;
        if (samples == 0) return 0;

        double sum = 0;
        for (int i = 0; i < samples; i++)
        {
            double sample = BitConverter.ToInt16(pcm16, i * 2);
            sum += sample * sample;
        }
        return Math.Sqrt(sum / samples);
    }
}
