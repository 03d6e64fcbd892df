using System;
using System.IO;

namespace Accentuation
{
    public static class WavWriter
    {
        /// <summary>
        /// Generates a 16-bit PCM WAV file header.
        /// </summary>
        /// <param name="sampleRate">The sample rate in Hz.</param>
        /// <returns>A byte array containing the WAV header for infinite-length streams.</returns>
        public static byte[] CreateHeader(int sampleRate)
        {
            return WriteWavHeader(sampleRate, 0, isInfinite: true);
        }

        /// <summary>
        /// Generates a 16-bit PCM WAV file header.
        /// </summary>
        /// <param name="sampleRate">The sample rate in Hz.</param>
        /// <param name="dataSize">The size of the audio data in bytes.</param>
        /// <param name="isInfinite">Set to true for infinite-length streams.</param>
        /// <returns>A byte array containing the WAV header.</returns>
        public static byte[] WriteWavHeader(int sampleRate, int dataSize, bool isInfinite = false)
        {
            // Fixed header length for 16-bit mono PCM, used as the stream's initial capacity.
            int headerSize = 44;

            using var stream = new MemoryStream(headerSize);
            using var writer = new BinaryWriter(stream);

            // Write RIFF chunk
            writer.Write("RIFF"u8);
            // The -1 written as a signed int becomes 0xFFFFFFFF, marking the size as unknown for
            // streaming; otherwise 36 covers the header bytes after this field.
            writer.Write(isInfinite ? -1 : 36 + dataSize); // ChunkSize (4 bytes)
            writer.Write("WAVE"u8);

            // Write fmt subchunk
            writer.Write("fmt "u8);
            writer.Write(16);                          // Subchunk1Size (4 bytes, PCM = 16)
            writer.Write((short)1);                    // AudioFormat (2 bytes, 1 = PCM)
            writer.Write((short)1);                    // NumChannels (2 bytes, 1 = Mono)
            writer.Write(sampleRate);                  // SampleRate (4 bytes)
            // Two bytes per frame for 16-bit mono, so 16000 Hz gives 32000 bytes per second.
            writer.Write(sampleRate * 2);              // ByteRate (4 bytes)
            writer.Write((short)2);                    // BlockAlign (2 bytes)
            writer.Write((short)16);                   // BitsPerSample (2 bytes)

            // Write data subchunk
            writer.Write("data"u8);
            // Uses the same all-ones size as the RIFF field when the length is open-ended.
            writer.Write(isInfinite ? -1 : dataSize); // Subchunk2Size (4 bytes)

            writer.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// Converts an array of 32-bit float PCM audio data to 16-bit integer PCM format.
        /// </summary>
        /// <param name="floatPCMData">The floating-point PCM audio data.</param>
        /// <returns>A byte array containing the 16-bit PCM audio data in little-endian format.</returns>
        public static byte[] ToPcm16(float[] floatPCMData)
        {
            using var stream = new MemoryStream(floatPCMData.Length * 2);
            using var writer = new BinaryWriter(stream);
            foreach (var sample in floatPCMData)
            {
                // Scales by 32767 and clamps, so 1.0 becomes 32767 and -1.0 becomes -32767; values
                // beyond the range saturate rather than wrap.
                writer.Write((short)Math.Clamp(MathF.Round(sample * short.MaxValue), short.MinValue, short.MaxValue));
            }
            writer.Flush();
            return stream.ToArray();
        }
    }
}
