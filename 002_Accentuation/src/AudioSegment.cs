namespace Accentuation;

/// <summary>
/// Pcm16 is written to disk after a WAV header; null or empty samples store no file.
/// </summary>
public sealed record AudioSegment(string Name, int SampleRate, int Channels, int BitsPerSample, int FrameCount, double Duration, int StartOffset, int EndOffset, string Format, byte[] Pcm16);
