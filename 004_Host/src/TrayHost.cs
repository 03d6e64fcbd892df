/*
 * Runs a Windows tray icon that owns a speech server and an optional speech-to-text host, and
 * starts, stops and restarts them from a context menu, a timer and public calls made by the
 * windows it opens. Starting goes through StartServerAsync: the server launches first, and the STT
 * host starts only if the server is then running, reading its own config each time. A shared busy
 * counter is raised around operations, and lock-free handler lists report busy changes and the
 * final stop to listeners. Each state change ends in UpdateTrayStatus, which picks a coloured dot
 * icon and a tooltip from license state, running state and LastError.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using ZalriNor.App;
using QualeVo.Core;
using QualeVo.Host;
using Localization;

namespace Host;

internal sealed class TrayHost : IDisposable
{
    /// <summary>
    /// Built once by the static constructor and shared by every instance; UpdateTrayStatus swaps
    /// among these three.
    /// </summary>
    private static readonly Icon ActiveIcon;

    private static readonly Icon IdleIcon;

    private static readonly Icon WarningIcon;

    private readonly NotifyIcon notifyIcon;

    private readonly ContextMenuStrip contextMenu;

    /// <summary>
    /// Null whenever no main window exists; OnMainWindowClosed resets it so the next show builds a
    /// fresh window.
    /// </summary>
    private MainWindow mainWindow;

    private SettingsWindow settingsWindow;

    /// <summary>
    /// Loaded once at construction; the same instance is handed to SettingsWindow and read for the
    /// port and auto-start flag.
    /// </summary>
    private readonly AppConfig config = AppConfig.Load();

    private readonly SpeechHost speechHost;

    private readonly ToolStripMenuItem toggleServerItem;

    /// <summary>
    /// A DispatcherTimer ticks on the dispatcher of the thread that created it, so the license
    /// check runs there every 60 seconds.
    /// </summary>
    private readonly DispatcherTimer statusTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromSeconds(60.0)
    };

    /// <summary>
    /// These two flags make the final-week warning and the expired notice appear at most once per
    /// instance.
    /// </summary>
    private bool trialWarningShown;

    private bool expiredNoticeShown;

    /// <summary>
    /// Null until a start succeeds, and set back to null at the start of StopSttAsync.
    /// </summary>
    private SttHost sttHost;

    private Action stopped;

    /// <summary>
    /// Stays true until StartSttAsync first reads the STT config, then mirrors its SttEnabled
    /// value.
    /// </summary>
    private bool sttEnabled = true;

    /// <summary>
    /// Holds the message of the last failed STT start; StopSttAsync and each new start attempt
    /// clear it.
    /// </summary>
    public string LastError { get; private set; }

    private int? listenPort;

    /// <summary>
    /// Operations nest, so this can exceed one: RestartAllAsync raises it to 1, StopAllAsync inside
    /// it to 2, and StopServerAsync inside that to 3.
    /// </summary>
    private int busyCount;

    private Action busyChanged;

    /// <summary>
    /// The RGB values give green for active, grey for idle and amber for warning.
    /// </summary>
    static TrayHost()
    {
        ActiveIcon = CreateDotIcon(Color.FromArgb(46, 160, 67));
        IdleIcon = CreateDotIcon(Color.FromArgb(140, 140, 140));
        WarningIcon = CreateDotIcon(Color.FromArgb(230, 160, 30));
    }

    /// <summary>
    /// Reads the current list, builds a combined delegate and swaps it in only if no other thread
    /// changed the field meanwhile; otherwise it retries with the newer value.
    /// </summary>
    public void AddStoppedHandler(Action handler)
    {
        Action current = stopped;
        Action seen;
        do
        {
            seen = current;
            Action updated = (Action)Delegate.Combine(seen, handler);
            current = Interlocked.CompareExchange(ref stopped, updated, seen);
        }
        while (current != seen);
    }

    /// <summary>
    /// Same retry loop as AddStoppedHandler; removing a handler that is not in the list leaves the
    /// list as it was.
    /// </summary>
    public void RemoveStoppedHandler(Action handler)
    {
        Action current = stopped;
        Action seen;
        do
        {
            seen = current;
            Action updated = (Action)Delegate.Remove(seen, handler);
            current = Interlocked.CompareExchange(ref stopped, updated, seen);
        }
        while (current != seen);
    }

    /// <summary>
    /// The notify icon must exist before the optional auto-start at the end, because start failures
    /// and license notices are shown as balloon tips on it.
    /// </summary>
    public TrayHost()
    {
        Log.Init(Path.Combine(AppConfig.ConfigDir, StringTable.GetString60()), StringTable.GetString197());
        Artifacts.Materialize = AssetMaterializer.Materialize;
        speechHost = new SpeechHost(config);
        contextMenu = new ContextMenuStrip();
        toggleServerItem = new ToolStripMenuItem(StringTable.GetString198(), null, OnToggleServerClick);
        contextMenu.Items.Add(toggleServerItem);
        contextMenu.Items.Add(StringTable.GetString199(), null, OnShowWindowClick);
        contextMenu.Items.Add(StringTable.GetString200(), null, OnSettingsClick);
        contextMenu.Items.Add(StringTable.GetString201(), null, OnSttSettingsClick);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(StringTable.GetString202(), null, OnExitClick);
        notifyIcon = new NotifyIcon
        {
            Icon = IdleIcon,
            Text = StringTable.GetString203(),
            Visible = true,
            ContextMenuStrip = contextMenu
        };
        notifyIcon.DoubleClick += OnTrayDoubleClick;
        // An expired trial's notice is logged as a warning, any other notice as info.
        string notice = TrialLicense.Notice;
        if (notice != null)
        {
            if (TrialLicense.IsExpired())
            {
                Logger.LogWarning(notice);
            }
            else
            {
                Logger.LogInfo(notice);
            }
        }
        statusTimer.Tick += OnStatusTimerTick;
        statusTimer.Start();
        UpdateTrayStatus();
        if (config.StartServerOnLaunch)
        {
            // Fire-and-forget: start failures are caught and reported inside LaunchServerAsync and
            // StartSttAsync.
            _ = StartServerAsync();
        }
    }

    public bool IsServerRunning()
    {
        return speechHost.IsRunning();
    }

    public AppConfig GetConfig()
    {
        return config;
    }

    /// <summary>
    /// May be null while STT is not running.
    /// </summary>
    public SttHost CurrentStt => sttHost;

    public bool IsSttRunning()
    {
        return sttHost?.IsRunning ?? false;
    }

    public bool IsSttEnabled()
    {
        return sttEnabled;
    }

    private void SetSttEnabled(bool enabled)
    {
        sttEnabled = enabled;
    }

    public SpeechService GetSpeechService()
    {
        return speechHost.GetSpeechService();
    }

    public int? GetListenPort()
    {
        return listenPort;
    }

    private void SetListenPort(int? port)
    {
        listenPort = port;
    }

    /// <summary>
    /// Volatile.Read lets any thread see counter updates made through Interlocked.
    /// </summary>
    public bool IsBusy()
    {
        return Volatile.Read(in busyCount) > 0;
    }

    public void AddBusyChangedHandler(Action handler)
    {
        Action current = busyChanged;
        Action seen;
        do
        {
            seen = current;
            Action updated = (Action)Delegate.Combine(seen, handler);
            current = Interlocked.CompareExchange(ref busyChanged, updated, seen);
        }
        while (current != seen);
    }

    public void RemoveBusyChangedHandler(Action handler)
    {
        Action current = busyChanged;
        Action seen;
        do
        {
            seen = current;
            Action updated = (Action)Delegate.Remove(seen, handler);
            current = Interlocked.CompareExchange(ref busyChanged, updated, seen);
        }
        while (current != seen);
    }

    /// <summary>
    /// The busyChanged handlers run synchronously on whichever thread called BeginBusy.
    /// </summary>
    private void BeginBusy()
    {
        Interlocked.Increment(ref busyCount);
        busyChanged?.Invoke();
    }

    private void EndBusy()
    {
        Interlocked.Decrement(ref busyCount);
        busyChanged?.Invoke();
    }

    /// <summary>
    /// STT is attempted only when the server actually came up, so a failed launch leaves both
    /// stopped.
    /// </summary>
    public async Task StartServerAsync()
    {
        BeginBusy();
        try
        {
            await LaunchServerAsync();
            if (IsServerRunning())
            {
                await StartSttIfEnabledAsync();
            }
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// Returns quietly if the server is already running or the trial has expired; CheckExpired
    /// shows its own notice in the expired case.
    /// </summary>
    public async Task LaunchServerAsync()
    {
        if (speechHost.IsRunning() || CheckExpired())
        {
            return;
        }
        BeginBusy();
        try
        {
            try
            {
                await speechHost.StartServerAsync(config.Port, config);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(StringTable.GetString627() + ex.Message);
                // On failure the port stays unset and the menu and tray fall back to the stopped
                // state.
                notifyIcon.ShowBalloonTip(5000, StringTable.GetString5(), StringTable.GetString628() + ex.Message, ToolTipIcon.Error);
                UpdateServerState(false);
                return;
            }
            // The port is recorded only after a successful start, using the config value of that
            // moment.
            SetListenPort(config.Port);
            UpdateServerState(true);
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// Stops only the server; StopAllAsync stops STT first.
    /// </summary>
    public async Task StopServerAsync()
    {
        BeginBusy();
        try
        {
            await speechHost.StopServerAsync();
            SetListenPort(null);
            UpdateServerState(false);
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// Passing true starts STT even when the config disables it, though an expired trial still
    /// blocks it.
    /// </summary>
    public Task RequestSttStartAsync()
    {
        return StartSttAsync(true);
    }

    /// <summary>
    /// The field is cleared before awaiting the stop, so IsSttRunning reports false during shutdown
    /// and a second call returns at once.
    /// </summary>
    public async Task StopSttAsync()
    {
        if (sttHost == null)
        {
            return;
        }
        SttHost host = sttHost;
        sttHost = null;
        await host.StopAsync();
        LastError = null;
        UpdateTrayStatus();
        UpdateServerState(IsServerRunning());
    }

    private async Task StartSttIfEnabledAsync()
    {
        await StartSttAsync(false);
    }

    /// <summary>
    /// The STT config is read again on each call, so edits saved from settings take effect on the
    /// next start.
    /// </summary>
    private async Task StartSttAsync(bool ignoreEnabled)
    {
        SttHost current = sttHost;
        if ((current != null && current.IsRunning) || CheckExpired())
        {
            return;
        }
        LastError = null;
        SttConfig sttCfg = ConfigStore.LoadConfig();
        // The enabled flag is updated even when the start is skipped below.
        SetSttEnabled(sttCfg.SttEnabled);
        if (!ignoreEnabled && !sttCfg.SttEnabled)
        {
            Logger.LogInfo(StringTable.GetString622());
            UpdateTrayStatus();
            UpdateServerState(IsServerRunning());
            return;
        }
        SttHost host = new SttHost(sttCfg);
        // Raises the thread-pool minimum to the larger of the two counts, e.g. 2 model instances
        // and 8 streams give 8.
        ThreadPoolConfig.RaiseMinThreads(Math.Max(sttCfg.ModelInstances, sttCfg.MaxStreams));
        host.FinalObserver = (SttFinalInfo sttFinalInfo) => { };
        try
        {
            // The host is stored in the field only after StartAsync succeeds, so a failed host is
            // never reachable through CurrentStt.
            await Task.Run(() => host.StartAsync());
            sttHost = host;
            Logger.LogInfo(StringTable.GetString623() + host.Url + StringTable.GetString624() + sttCfg.MaxStreams + StringTable.GetString376() + sttCfg.ModelInstances + StringTable.GetString29());
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Logger.LogWarning(StringTable.GetString625() + ex.Message);
            notifyIcon.ShowBalloonTip(5000, StringTable.GetString5(), StringTable.GetString626() + ex.Message, ToolTipIcon.Error);
        }
        // Tray and menu are refreshed on both the success and failure paths.
        UpdateTrayStatus();
        UpdateServerState(IsServerRunning());
    }

    /// <summary>
    /// The restart goes through the enabled check, so a disabled config leaves STT stopped, and STT
    /// is skipped entirely if the server is down.
    /// </summary>
    public async Task RestartSttAsync()
    {
        BeginBusy();
        try
        {
            await StopSttAsync();
            if (IsServerRunning())
            {
                await StartSttIfEnabledAsync();
            }
            UpdateTrayStatus();
            UpdateServerState(IsServerRunning());
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// STT is stopped before the server it was started alongside.
    /// </summary>
    public async Task StopAllAsync()
    {
        BeginBusy();
        try
        {
            await StopSttAsync();
            await StopServerAsync();
        }
        finally
        {
            EndBusy();
        }
    }

    public async Task RestartAllAsync()
    {
        BeginBusy();
        try
        {
            await StopAllAsync();
            await StartServerAsync();
        }
        finally
        {
            EndBusy();
        }
    }

    /// <summary>
    /// Decides only by the server's state; a running STT host alone does not count as running here.
    /// </summary>
    private async Task ToggleServerAsync()
    {
        if (IsServerRunning())
        {
            await StopAllAsync();
        }
        else
        {
            await StartServerAsync();
        }
    }

    /// <summary>
    /// Sets the menu item's label by server state and passes that state on to the main window's
    /// OnAllowCloseChanged.
    /// </summary>
    private void UpdateServerState(bool running)
    {
        toggleServerItem.Text = (running ? StringTable.GetString204() : StringTable.GetString198());
        mainWindow?.OnAllowCloseChanged(running);
        UpdateTrayStatus();
    }

    /// <summary>
    /// Returns true for every call while the trial is expired, but logs and shows the balloon only
    /// on the first.
    /// </summary>
    private bool CheckExpired()
    {
        if (!TrialLicense.IsExpired())
        {
            return false;
        }
        if (!expiredNoticeShown)
        {
            expiredNoticeShown = true;
            Logger.LogWarning(StringTable.GetString27());
            notifyIcon.ShowBalloonTip(8000, StringTable.GetString5(), StringTable.GetString27(), ToolTipIcon.Error);
        }
        UpdateTrayStatus();
        return true;
    }

    /// <summary>
    /// Timer path: once expired, anything still running is stopped in the background; during the
    /// final week a one-time warning balloon appears.
    /// </summary>
    private void CheckLicense()
    {
        if (TrialLicense.IsExpired())
        {
            if (IsServerRunning() || IsSttRunning())
            {
                Logger.LogWarning(StringTable.GetString205());
                _ = StopAllAsync();
            }
            CheckExpired();
            return;
        }
        if (TrialLicense.IsFinalWeek() && !trialWarningShown)
        {
            trialWarningShown = true;
            Logger.LogInfo(StringTable.GetString206() + TrialLicense.GetDaysLeft() + StringTable.GetString207() + StringTable.GetString24() + StringTable.GetString29());
            notifyIcon.ShowBalloonTip(8000, StringTable.GetString5(), StringTable.GetString208() + StringTable.GetString24() + StringTable.GetString209() + TrialLicense.GetDaysLeft() + StringTable.GetString26(), ToolTipIcon.Warning);
        }
        UpdateTrayStatus();
    }

    /// <summary>
    /// Precedence is expired, then idle, then STT error, then the running combinations; an
    /// expiring-soon trial overrides the icon with amber and appends a suffix.
    /// </summary>
    private void UpdateTrayStatus()
    {
        if (TrialLicense.IsExpired())
        {
            notifyIcon.Icon = WarningIcon;
            notifyIcon.Text = StringTable.GetString210();
            return;
        }
        string text;
        if (!IsServerRunning() && !IsSttRunning())
        {
            notifyIcon.Icon = IdleIcon;
            text = StringTable.GetString203();
        }
        else if (LastError != null)
        {
            notifyIcon.Icon = WarningIcon;
            text = StringTable.GetString211() + ShortenError(LastError);
        }
        else
        {
            notifyIcon.Icon = ActiveIcon;
            bool serverRunning = IsServerRunning();
            // With at least one side running, the text distinguishes both running, server only and
            // STT only.
            text = ((!IsSttRunning()) ? (serverRunning ? StringTable.GetString213() : StringTable.GetString203()) : (serverRunning ? StringTable.GetString212() : StringTable.GetString214()));
        }
        if (TrialLicense.IsExpiringSoon())
        {
            notifyIcon.Icon = WarningIcon;
            text = TruncateTooltip(text + StringTable.GetString215());
        }
        notifyIcon.Text = TruncateTooltip(text);
    }

    /// <summary>
    /// Keeps the first 34 characters and appends a suffix string, e.g. a 50-character message
    /// becomes 34 characters plus the suffix.
    /// </summary>
    private static string ShortenError(string error)
    {
        if (error.Length > 34)
        {
            return error.Substring(0, 34) + StringTable.GetString190();
        }
        return error;
    }

    /// <summary>
    /// A 70-character text becomes its first 62 characters plus the suffix string; texts of 63
    /// characters or fewer pass through unchanged.
    /// </summary>
    private static string TruncateTooltip(string text)
    {
        if (text.Length > 63)
        {
            return text.Substring(0, 62) + StringTable.GetString190();
        }
        return text;
    }

    /// <summary>
    /// Reuses a single window, restores it from minimized and brings it forward; failures are
    /// logged, not thrown.
    /// </summary>
    public void ShowMainWindow()
    {
        try
        {
            if (mainWindow == null)
            {
                mainWindow = new MainWindow(this);
                mainWindow.Closed += OnMainWindowClosed;
            }
            mainWindow.Show();
            if (mainWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                mainWindow.WindowState = System.Windows.WindowState.Normal;
            }
            mainWindow.Activate();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(StringTable.GetString216() + ex.Message);
        }
    }

    /// <summary>
    /// Settings are refreshed on every show, and an optional page name selects which page is shown.
    /// </summary>
    public void ShowSettingsWindow(string page = null)
    {
        try
        {
            if (settingsWindow == null)
            {
                settingsWindow = new SettingsWindow(config, this);
                settingsWindow.Closed += OnSettingsWindowClosed;
            }
            settingsWindow.Show();
            settingsWindow.RefreshSettings();
            if (settingsWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                settingsWindow.WindowState = System.Windows.WindowState.Normal;
            }
            settingsWindow.Activate();
            if (page != null)
            {
                settingsWindow.ShowPage(page);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(StringTable.GetString217() + ex.Message);
        }
    }

    public void OpenSettingsTab()
    {
        ShowSettingsWindow(StringTable.GetString218());
    }

    /// <summary>
    /// The stopped handlers are raised only after both hosts have stopped and the icon is hidden,
    /// so listeners can end the process.
    /// </summary>
    private async Task ExitAsync()
    {
        await StopAllAsync();
        notifyIcon.Visible = false;
        stopped?.Invoke();
    }

    /// <summary>
    /// Sets AllowClose on each open window before closing it and then drops the reference.
    /// </summary>
    public void Dispose()
    {
        statusTimer.Stop();
        notifyIcon.Visible = false;
        notifyIcon.Dispose();
        contextMenu.Dispose();
        if (mainWindow != null)
        {
            mainWindow.AllowClose = true;
            mainWindow.Close();
            mainWindow = null;
        }
        if (settingsWindow != null)
        {
            settingsWindow.AllowClose = true;
            settingsWindow.Close();
            settingsWindow = null;
        }
    }

    /// <summary>
    /// Draws an anti-aliased 12-pixel circle inset 2 pixels in a 16×16 bitmap and wraps the
    /// bitmap's icon handle.
    /// </summary>
    private static Icon CreateDotIcon(Color color)
    {
        using Bitmap bitmap = new Bitmap(16, 16);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using SolidBrush solidBrush = new SolidBrush(color);
        graphics.FillEllipse(solidBrush, 2f, 2f, 12f, 12f);
        return Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>
    /// An async void event handler, so an exception escaping the toggle would surface on the UI
    /// thread.
    /// </summary>
    private async void OnToggleServerClick(object sender, EventArgs e)
    {
        await ToggleServerAsync();
    }

    private void OnShowWindowClick(object sender, EventArgs e)
    {
        ShowMainWindow();
    }

    private void OnSettingsClick(object sender, EventArgs e)
    {
        ShowSettingsWindow(null);
    }

    private void OnSttSettingsClick(object sender, EventArgs e)
    {
        OpenSettingsTab();
    }

    /// <summary>
    /// Exit runs in the background so the menu click returns at once.
    /// </summary>
    private void OnExitClick(object sender, EventArgs e)
    {
        _ = ExitAsync();
    }

    private void OnTrayDoubleClick(object sender, EventArgs e)
    {
        ShowMainWindow();
    }

    private void OnStatusTimerTick(object sender, EventArgs e)
    {
        CheckLicense();
    }

    /// <summary>
    /// Dropping the reference makes ShowMainWindow create a new window next time instead of reusing
    /// a closed one.
    /// </summary>
    private void OnMainWindowClosed(object sender, EventArgs e)
    {
        mainWindow = null;
    }

    private void OnSettingsWindowClosed(object sender, EventArgs e)
    {
        settingsWindow = null;
    }
}
