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
/// Выбранная тема применяется ко всем открытым окнам приложения.
/// </summary>
internal static class ThemeManager
{
    public static readonly ThemeItem[] Themes = [new("", "Системная"), new("light", "Светлая"), new("dark", "Тёмная")];

    private static string? current;

    /// <summary>Окно получает тему сейчас; следующие смены доходят до него как до открытого окна приложения.</summary>
    public static void Attach(Window window) => Apply(window);

    /// <summary>Тема процесса: кисти состояний в ресурсах приложения (их ищут окна), цвета всех открытых окон.</summary>
    public static void Apply(string id)
    {
        current = id;
        // Brushes for states: warning, running, idle, error, and the status text of a TextBox,
        // whose background stays white in every theme.
        SetBrush(StringTable.GetString313(), Color.FromRgb(230, 160, 30));
        SetBrush(StringTable.GetString320(), Color.FromRgb(46, 160, 67));
        SetBrush(StringTable.GetString323(), Color.FromRgb(140, 140, 140));
        SetBrush(StringTable.GetString330(), Color.FromRgb(210, 60, 50));
        SetBrush(StringTable.GetString654(), Colors.Black);
        foreach (Window window in Application.Current.Windows) Apply(window);
    }

    public static void Apply(Window window)
    {
        if (current == null) Apply(AppConfig.Load().Theme);
        if (current!.Length == 0)
        {
            window.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            window.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            return;
        }
        var dark = current == "dark";
        window.Background = new SolidColorBrush(dark ? Color.FromRgb(32, 32, 32) : Colors.White);
        window.Foreground = new SolidColorBrush(dark ? Colors.WhiteSmoke : Colors.Black);
    }

    private static void SetBrush(string key, Color color) => Application.Current.Resources[key] = new SolidColorBrush(color);
}
