using System.Reflection;
using Microsoft.Win32;

namespace Host;

/// <summary>Раздел в навигации окна настроек.</summary>
internal sealed record NavItem(string Key, string Label)
{
    /// <summary>
    /// List controls show the Label through ToString.
    /// </summary>
    public override string ToString() => Label;
    public string GetKey() => Key;
}

/// <summary>Версия программы из сборки.</summary>
internal static class ProductInfo
{
    /// <summary>
    /// The informational version comes first, then the assembly version, then an empty string.
    /// </summary>
    public static string GetVersion()
        => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
           ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
}

/// <summary>Запуск вместе с Windows для текущего пользователя (раздел Run реестра).</summary>
internal static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ZalriNor";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts as enabled; a missing key or value reads as off.
        return key?.GetValue(ValueName) is string;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The quotes keep a path with spaces as one command. Deleting with false does not throw
        // when the value is absent.
        if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(ValueName, false);
    }
}
