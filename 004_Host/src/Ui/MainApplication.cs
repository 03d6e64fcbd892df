using System.Windows;

namespace Host;

/// <summary>
/// WPF-приложение трея: создаёт TrayHost, завершается по его сигналу остановки и освобождает его.
/// </summary>
internal sealed class MainApplication : Application
{
    private TrayHost? trayHost;

    /// <summary>Аргументы командной строки (без пути к программе).</summary>
    public string[] Args { get; private set; } = [];

    public void Arguments(string[] args) => Args = args;

    /// <summary>Окна закрываются в трей, поэтому приложение завершается только явно.</summary>
    public void InitializeComponent() => ShutdownMode = ShutdownMode.OnExplicitShutdown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Windows look their state brushes up in the application resources, from their constructors on.
        ThemeManager.Apply(ZalriNor.App.AppConfig.Load().Theme);
        trayHost = new TrayHost();
        trayHost.AddStoppedHandler(() => Dispatcher.BeginInvoke(() => Shutdown()));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        trayHost?.Dispose();
        trayHost = null;
        base.OnExit(e);
    }
}
