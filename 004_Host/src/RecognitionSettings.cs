/*
 * Positional record holding a byte buffer and its audio format values.
 */
#nullable disable

namespace Host;

internal sealed record RecognitionSettings(
    byte[] Data,
    int Channels,
    float Gain,
    int BitDepth,
    float Pitch,
    long Length,
    bool Muted
);
