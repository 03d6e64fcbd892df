using System;

namespace Host;

/// <summary>
/// Exception with a fixed message taken from the localized string table.
/// </summary>
internal sealed class SttException : Exception
{
    public SttException()
        : base(Localization.StringTable.GetString125())
    {
    }
}
