/*
 * Converts mono float audio from one sample rate to another using a polyphase windowed-sinc
 * filter. Resample gets a table of per-phase kernels and start offsets for the rate pair, which
 * CreateConfig builds once and the cache then reuses. Each output sample is then the dot product
 * of one kernel with a run of input samples. CreateConfig divides both rates by their GCD, so
 * there is one phase per unit of the reduced target rate, and each full cycle of phases moves the
 * input forward by the reduced source rate.
 */
using System;
using System.Collections.Concurrent;

namespace Accentuation
{
    public static class Resampler
    {
        // Design parameters
        private const double FILTER_WIDTH = 96.0;
        /// <summary>
        /// The cutoff sits at this fraction of the lower of the two Nyquist frequencies, which
        /// leaves a narrow transition band.
        /// </summary>
        private const double PASSBAND_FRACTION = 0.96;

        // Cache for resampling filter tables
        private static readonly ConcurrentDictionary<(int, int), FilterTable> ConfigCache = new();

        public static float[] Resample(float[] wav, int origSr, int targetSr)
        {
            if (origSr == targetSr || wav.Length == 0)
            {
                // Returns the caller's own array, not a copy.
                return wav;
            }

            var config = ConfigCache.GetOrAdd((origSr, targetSr), key => CreateConfig(key.Item1, key.Item2));

            // The length is truncated, and widening to long stops the product from overflowing;
            // 48000 samples at 48000→16000 gives 16000.
            float[] output = new float[(int)((long)wav.Length * targetSr / origSr)];
            int wavLength = wav.Length;
            int inputStep = config.InputStep;
            var kernels = config.Coefficients;
            var startIndices = config.Offsets;
            int outputLength = output.Length;
            for (int i = 0; i < outputLength; i++)
            {
                int kernelIndex = i % config.PhaseCount;
                var kernel = kernels[kernelIndex];
                // For 44100→16000 (GCD 100, 160 phases, step 441), output 161 uses phase 1 and
                // starts at 441 plus that phase's offset.
                int start = i / config.PhaseCount * inputStep + startIndices[kernelIndex];
                double sum = 0;

                for (int j = 0; j < kernel.Length; j++)
                {
                    // Taps before the start or past the end reuse the edge sample.
                    int sampleIndex = Math.Clamp(start + j, 0, wavLength - 1);
                    sum += wav[sampleIndex] * kernel[j];
                }

                output[i] = (float)sum;
            }

            return output;
        }

        private static FilterTable CreateConfig(int origSr, int newSr)
        {
            int gcd = GreatestCommonDivisor(origSr, newSr);
            int origSrAdj = origSr / gcd;
            int newSrAdj = newSr / gcd;

            // When downsampling, the width grows by the rate ratio, so the lower cutoff keeps the
            // same number of sinc lobes; 48000→16000 gives 288.
            int width = (int)Math.Ceiling(FILTER_WIDTH * Math.Max(1, (double)origSr / newSr));
            // The cutoff is in cycles per input sample; 48000→16000 gives 0.96 × 1/3 / 2 = 0.16.
            double passband = PASSBAND_FRACTION * Math.Min(1, (double)newSr / origSr) / 2;

            var kernels = new double[newSrAdj][];
            var startIndices = new int[newSrAdj];

            for (int i = 0; i < newSrAdj; i++)
            {
                // The exact input position of phase i; the kernel spans every integer index within
                // width of it.
                double time = (double)i * origSrAdj / newSrAdj;
                int start = (int)Math.Ceiling(time - width);
                int length = (int)Math.Floor(time + width) - start + 1;
                var kernel = new double[length];
                double tot = 0;

                for (int j = 0; j < length; j++)
                {
                    double dt = time - (start + j);
                    kernel[j] = WindowSinc(2 * dt * passband) * BlackmanHarrisWindow(dt / width);
                    tot += kernel[j];
                }

                // Dividing by the sum gives the kernel unit gain at DC.
                for (int j = 0; j < length; j++)
                {
                    kernel[j] /= tot;
                }

                kernels[i] = kernel;
                startIndices[i] = start;
            }

            return new FilterTable(newSrAdj, origSrAdj, kernels, startIndices);
        }

        private static double WindowSinc(double x)
        {
            // This is the limit of sin(πx)/(πx) as x goes to 0.
            if (x == 0)
            {
                return 1.0;
            }
            double piX = Math.PI * x;
            return Math.Sin(piX) / piX;
        }

        private static double BlackmanHarrisWindow(double x)
        {
            // The window is zero outside (-1, 1) and reaches 1.0 at its centre.
            if (Math.Abs(x) >= 1.0)
            {
                return 0.0;
            }
            return 0.35875 + 0.48829 * Math.Cos(Math.PI * x) + 0.14128 * Math.Cos(2 * Math.PI * x) + 0.01168 * Math.Cos(3 * Math.PI * x);
        }

        /// <summary>
        /// Euclid's algorithm.
        /// </summary>
        private static int GreatestCommonDivisor(int a, int b)
        {
            while (b != 0)
            {
                int temp = b;
                b = a % b;
                a = temp;
            }
            return a;
        }

        /// <summary>
        /// Data structure for caching resample filter tables.
        /// </summary>
        private sealed record FilterTable(
            int PhaseCount,
            int InputStep,
            double[][] Coefficients,
            int[] Offsets
        );
    }
}
