/*
 * Measures how much of a clip comes before its trailing silence. Samples are split into frames of
 * sampleRate/40 samples (1200 at 48 kHz), and each frame's RMS is compared with 1% of the loudest
 * frame. The result is the fraction of frames up to the last frame above that threshold.
 */
namespace Accentuation;

public static class SilenceDetector
{
    public static float ActiveRatio(float[] samples, int sampleRate)
    {
        if (samples.Length == 0)
        {
            return 0f;
        }
        int frameSize = Math.Max(1, sampleRate / 40);
        int frameCount = samples.Length / frameSize;
        if (frameCount == 0)
        {
            return 1f;
        }
        float[] levels = new float[frameCount];
        float peak = 0f;
        for (int i = 0; i < frameCount; i++)
        {
            double sum = 0.0;
            int offset = i * frameSize;
            for (int j = 0; j < frameSize; j++)
            {
                sum += (double)samples[offset + j] * samples[offset + j];
            }
            levels[i] = (float)Math.Sqrt(sum / frameSize);
            peak = Math.Max(peak, levels[i]);
        }
        float threshold = peak * 0.01f;
        int last = frameCount - 1;
        while (last >= 0 && levels[last] <= threshold)
        {
            last--;
        }
        if (last >= 0)
        {
            // For example, with 10 frames whose last 3 are quiet, last is 6 and the result is 7/10
            // = 0.7.
            return (last + 1f) / frameCount;
        }
        return 0f;
    }
}
