using System.Windows;
using System.Windows.Media;
using Localization;
using ZalriNor.App;

namespace Host;

/// <summary>Тема в списке настроек: пустой id - системная.</summary>
internal sealed record ThemeItem(string Id, string Label)
{
    public override string ToString() => Label;
    public string GetId() => Id;
}

/// <summary>
/// Темы окон: кисти состояний (ключи, которые ищут окна через FindResource) и цвета окна.
/// Выбранная тема применяется ко всем присоединённым окнам.
/// </summary>
internal static class ThemeManager
{
    public static readonly ThemeItem[] Themes = [new("", "Системная"), new("light", "Светлая"), new("dark", "Тёмная")];

    private static readonly List<Window> Windows = [];
    private static string? current;

    /// <summary>Окно получает тему сейчас и при каждой следующей смене.</summary>
    public static void Attach(Window window)
    {
        if (!Windows.Contains(window))
        {
            Windows.Add(window);
            window.Closed += (_, _) => Windows.Remove(window);
        }
        Apply(window);
    }

    public static void Apply(string id)
    {
        current = id;
        foreach (var window in Windows.ToArray()) Apply(window);
    }

    public static void Apply(Window window)
    {
        current ??= AppConfig.Load().Theme;
        var dark = current == "dark";
        // Brushes for states: warning, idle, running, error, plain text.
        SetBrush(window, StringTable.GetString313(), Color.FromRgb(230, 160, 30));
        SetBrush(window, StringTable.GetString320(), Color.FromRgb(140, 140, 140));
        SetBrush(window, StringTable.GetString323(), Color.FromRgb(46, 160, 67));
        SetBrush(window, StringTable.GetString330(), Color.FromRgb(210, 60, 50));
        SetBrush(window, StringTable.GetString654(), dark ? Colors.WhiteSmoke : Colors.Black);
        if (current.Length == 0)
        {
            window.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            window.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            return;
        }
        window.Background = new SolidColorBrush(dark ? Color.FromRgb(32, 32, 32) : Colors.White);
        window.Foreground = new SolidColorBrush(dark ? Colors.WhiteSmoke : Colors.Black);
    }

    private static void SetBrush(Window window, string key, Color color) => window.Resources[key] = new SolidColorBrush(color);
}
