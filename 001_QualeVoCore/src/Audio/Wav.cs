/*
 * Reads a whole WAV file, checks the RIFF header, then walks chunks from offset 12, keeping format
 * fields from the "fmt " chunk and the bytes of the "data" chunk; a later chunk with the same id
 * overwrites an earlier one. After checking for 16-bit samples, it turns each frame into one float
 * by averaging its channels.
 */
using System.Text;

namespace QualeVo.Core.Audio;

/// <summary>
/// Загрузка WAV (PCM 16, little-endian) в float[]-моно со сведением каналов.
/// </summary>
public static class Wav
{
    /// <summary>Read a WAV file into normalised mono samples (каналы усредняются).
    /// Returns float[] values normalised to [-1.0, 1.0] и the actual sample rate (Гц).
    /// Неподдерживаемый формат → InvalidDataException.</summary>
    public static (float[] Pcm, int SampleRate) ReadMono(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 44 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF")
            throw new InvalidDataException("не RIFF/WAV: " + path);

        int off = 12, channels = 0, sampleRate = 0, bits = 0;
        byte[] data = Array.Empty<byte>();
        while (off + 8 <= bytes.Length)
        {
            string id = Encoding.ASCII.GetString(bytes, off, 4);
            uint declared = BitConverter.ToUInt32(bytes, off + 4);
            off += 8;
            // Declared sizes past the end of the file are clipped to the bytes left, so truncated
            // files still read.
            int size = (int)Math.Min(declared, (uint)(bytes.Length - off));
            if (id == "fmt ")
            {
                if (size < 16)
                    throw new InvalidDataException("повреждённый fmt-чанк: " + path);
                channels = BitConverter.ToInt16(bytes, off + 2);
                sampleRate = BitConverter.ToInt32(bytes, off + 4);
                bits = BitConverter.ToInt16(bytes, off + 14);
            }
            else if (id == "data")
            {
                data = bytes[off..Math.Min(off + size, bytes.Length)];
            }
            // RIFF chunks are word-aligned, so an odd size is followed by one pad byte.
            off += size + (size & 1);
        }
        if (bits != 16 || channels < 1 || sampleRate <= 0)
            throw new InvalidDataException($"неподдерживаемый WAV: bits={bits} ch={channels} sr={sampleRate} ({path})");

        // Integer division drops a trailing partial frame; for example, 10 bytes with 2 channels
        // give 2 frames.
        int frames = data.Length / 2 / channels;
        var pcm = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            // Dividing by 32768 maps -32768 to exactly -1.0 and 32767 to just under 1.0.
            if (channels == 1)
                pcm[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
            else
            {
                int sum = 0;
                for (int c = 0; c < channels; c++)
                    sum += BitConverter.ToInt16(data, (i * channels + c) * 2);
                pcm[i] = (sum / (float)channels) / 32768f; // mono: сумма каналов / их число.
            }
        }
        return (pcm, sampleRate);
    }
}
