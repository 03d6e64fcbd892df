/*
 * Converts mono float audio between sample rates by polyphase filtering with normalised sinc
 * kernels windowed by Blackman-Harris. Resample reduces the rate pair by its GCD and gets one
 * kernel per output phase from the shared thread-safe cache, building it on first use. Each output
 * sample is then a dot product of its phase's weights with input samples, with indices clamped to
 * the input's edges. Kernels depend only on the rate pair, so repeated calls reuse them.
 */
using System.Collections.Concurrent;

namespace QualeVo.Core.Audio;

/// <summary>
/// Полифазный windowed-sinc ресемплер (окно Blackman-Harris) для моно-аудио,
/// например 48 kHz → 16 kHz для VAD/STT.
/// </summary>
public static class Resampler
{
    private const double TapsPerOutput = 96.0;
    private const double CutoffFraction = 0.96;

    private sealed record KernelSet(int Phases, int Step, double[][] Weights, int[] Starts);

    // Ядра кэшируются по паре (частота входа, частота выхода).
    private static readonly ConcurrentDictionary<(int In, int Out), KernelSet> Cache = new();

    /// <summary>
    /// Resample mono float[] to the target sample rate using windowed-sinc kernels.
    /// Сэмплы за краями входа берутся с ближайшего края.
    /// </summary>
    public static float[] Resample(float[] input, int inRate, int outRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outRate);
        // In these cases the caller gets the same array back, not a copy.
        if (inRate == outRate || input.Length == 0)
            return input;

        var kernel = Cache.GetOrAdd((inRate, outRate), key => BuildKernels(key.In, key.Out));
        // Output length is the floor of length times the rate ratio, computed in long arithmetic
        // to avoid int overflow; 1000 samples at 48000 to 16000 give 333.
        int n = (int)((long)input.Length * outRate / inRate);
        var output = new float[n];
        int last = input.Length - 1;
        for (int i = 0; i < n; i++)
        {
            int phase = i % kernel.Phases;
            var w = kernel.Weights[phase];
            // Output i sits at input position i*step/phases: the whole-cycle part (i/phases)*step
            // plus the phase's precomputed first index gives the first tap.
            int start = (i / kernel.Phases) * kernel.Step + kernel.Starts[phase];
            double acc = 0;
            for (int j = 0; j < w.Length; j++)
                acc += input[Math.Clamp(start + j, 0, last)] * w[j];
            output[i] = (float)acc;
        }
        return output;
    }

    private static KernelSet BuildKernels(int inRate, int outRate)
    {
        int g = Gcd(inRate, outRate);
        int phases = outRate / g;
        int step = inRate / g;
        // Downsampling widens the kernel by the rate ratio. For 48000 to 16000, g=16000, phases=1,
        // step=3, taps=288 and cutoff=0.16, giving 577 weights from offset -288 to 288.
        int taps = (int)Math.Ceiling(TapsPerOutput * Math.Max(1.0, (double)inRate / outRate));
        double cutoff = CutoffFraction * Math.Min(1.0, (double)outRate / inRate) / 2.0;
        var weights = new double[phases][];
        var starts = new int[phases];
        for (int p = 0; p < phases; p++)
        {
            // Fractional input position of phase p; the kernel spans taps samples on each side of
            // it, where the window reaches zero.
            double x_p = p * (double)step / phases;
            int start = (int)Math.Ceiling(x_p - taps);
            int end = (int)Math.Floor(x_p + taps);
            var w = new double[end - start + 1];
            double sum = 0;
            for (int j = 0; j < w.Length; j++)
            {
                double t = x_p - (start + j);
                w[j] = Sinc(2 * t * cutoff) * BlackmanHarris(t / taps);
                sum += w[j];
            }
            // Normalise to unit DC gain so the resampler does not change
            // the overall level.
            for (int j = 0; j < w.Length; j++)
                w[j] /= sum;
            weights[p] = w;
            starts[p] = start;
        }
        return new KernelSet(phases, step, weights, starts);
    }

    private static double Sinc(double x)
    {
        if (x == 0) return 1.0;
        double pix = Math.PI * x;
        return Math.Sin(pix) / pix;
    }

    private static double BlackmanHarris(double t)
    {
        if (Math.Abs(t) >= 1) return 0.0;
        return 0.35875 + 0.48829 * Math.Cos(Math.PI * t) + 0.14128 * Math.Cos(2.0 * Math.PI * t) + 0.01168 * Math.Cos(3.0 * Math.PI * t);
    }

    private static int Gcd(int a, int b)
    {
        // Euclid's algorithm; both rates are positive here, so the result is at least 1.
        while (b != 0) { int t = b; b = a % b; a = t; }
        return a;
    }
}
