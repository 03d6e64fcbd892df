using System;

namespace Host;

/// <summary>
/// Exception whose message prefixes the given text with a fixed STT error label.
/// </summary>
internal sealed class SttMessageException : Exception
{
    public SttMessageException(string message)
        : base($"Ошибка STT . {message}")
    {
    }
}
