/*
 * Runs the main host window, which shows the state of the speech service and the recognition
 * server, lets the user start and stop both, and tries speech output and recognition through local
 * HTTP and the recognizer. A one-second timer calls RefreshStatus and UpdateMemory while the
 * window is visible. Log lines from the app logger and the core log are marshalled to the UI
 * thread and appended to two capped text boxes. Closing only hides the window unless AllowClose is
 * set, so the handlers added in the constructor are removed in OnClosed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZalriNor.App;
using QualeVo.Core;
using QualeVo.Host;
using Localization;

namespace Host;

public partial class MainWindow : Window {
	/// <summary>
	/// Cap on lines kept in each log box; older lines are dropped once it is passed.
	/// </summary>
	private const int MaxLogLines = 500;
	/// <summary>
	/// Listening time passed to the recognizer and shown in the prompt text.
	/// </summary>
	private const int RecognitionSeconds = 25;
	private readonly TrayHost host;
	private readonly SoundPlayer player = new();
	private readonly DispatcherTimer refreshTimer = new() {
		Interval = TimeSpan.FromSeconds(1),
	};
	/// <summary>
	/// Set while LoadVoices fills the combo box, so the selection events it raises do not write the
	/// config.
	/// </summary>
	private bool suppressVoiceChange;
	// Set while a Speak request runs, so the refresh tick leaves the Speak button disabled.
	private bool speaking;
	/// <summary>
	/// Non-null exactly while a recognition runs; a second click on the button cancels it.
	/// </summary>
	private CancellationTokenSource? recognitionCts;
	/// <summary>
	/// Last seen config language and voice pair, used by RefreshStatus to reload the voice list
	/// only when it changes.
	/// </summary>
	private string lastVoiceKey = StringTable.GetString10();

	/// <summary>
	/// When false, closing the window hides it instead of closing it.
	/// </summary>
	public bool AllowClose { get; set; }

	/// <summary>
	/// Subscriptions made here are undone in OnClosed, so handlers stay paired with the window's
	/// lifetime.
	/// </summary>
	internal MainWindow(TrayHost host) {
		this.host = host;
		InitializeComponent();
		Title = StringTable.GetString309();
		Loaded += OnLoaded;
		SourceInitialized += OnSourceInitialized;
		Closing += OnClosing;
		IsVisibleChanged += OnVisibleChanged;
		Closed += OnClosed;
		refreshTimer.Tick += OnRefreshTick;
		Logger.AddLineHandler(OnAppLogLine);
		Log.LineWritten += OnCoreLogLine;
		host.AddBusyChangedHandler(OnBusyChanged);
	}

	private void OnBusyChanged() {
		RunOnUi(RefreshStatus);
	}

	/// <summary>
	/// The argument is ignored; only the status is refreshed.
	/// </summary>
	public void OnAllowCloseChanged(bool allowClose) {
		RunOnUi(RefreshStatus);
	}

	private void OnLoaded(object sender, RoutedEventArgs e) {
		// Suppression keeps the first selection from being saved back as a user choice.
		suppressVoiceChange = true;
		LoadVoices();
		suppressVoiceChange = false;
		RefreshStatus();
		UpdateMemory();
		if (Logger.GetLogFilePath() != null)
			AppendLog(appLogBox, StringTable.GetString310() + Logger.GetLogFilePath());
		refreshTimer.Start();
	}

	/// <summary>
	/// Cancelling the close keeps the window object alive for reuse; the timer is stopped because a
	/// hidden window needs no refresh.
	/// </summary>
	private void OnClosing(object? sender, CancelEventArgs e) {
		if (AllowClose)
			return;
		e.Cancel = true;
		refreshTimer.Stop();
		Hide();
	}

	/// <summary>Loaded is raised once, so showing the hidden window again restarts the timer here.</summary>
	private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
		// The IsLoaded check leaves the first start to OnLoaded.
		if ((bool)e.NewValue && IsLoaded)
			refreshTimer.Start();
	}

	private void OnClosed(object? sender, EventArgs e) {
		refreshTimer.Stop();
		Logger.RemoveLineHandler(OnAppLogLine);
		Log.LineWritten -= OnCoreLogLine;
		host.RemoveBusyChangedHandler(OnBusyChanged);
	}

	/// <summary>
	/// Runs inline when already on the UI thread, otherwise queues the action without waiting for
	/// it.
	/// </summary>
	private void RunOnUi(Action action) {
		if (Dispatcher.CheckAccess()) {
			action();
			return;
		}
		Dispatcher.BeginInvoke(action);
	}

	private Brush FindBrush(string key) {
		return (Brush)FindResource(key);
	}

	/// <summary>
	/// While the host is busy, all toggles are disabled, both lights get the same brush, and the
	/// method returns early, skipping the voice reload and the detailed status text.
	/// </summary>
	private void RefreshStatus() {
		SpeechService service = host.GetSpeechService();
		bool busy = host.IsBusy();
		statusPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
		serverToggleButton.IsEnabled = !busy;
		modelToggleButton.IsEnabled = !busy;
		refreshButton.IsEnabled = !busy;
		speakButton.IsEnabled = !busy && !speaking;
		if (busy) {
			modelStatusText.Text = StringTable.GetString311();
			serverStatusText.Text = StringTable.GetString312();
			recognitionLight.Fill = FindBrush(StringTable.GetString313());
			serverLight.Fill = FindBrush(StringTable.GetString313());
			modelStopButton.IsEnabled = false;
			UpdateTrialStatus();
			return;
		}
		string voiceKey = host.GetConfig().Language + StringTable.GetString172() + host.GetConfig().Voice;
		// A key change means language or voice in the config changed since the last reload, so the
		// list is rebuilt under suppression.
		if (voiceKey != lastVoiceKey) {
			lastVoiceKey = voiceKey;
			suppressVoiceChange = true;
			LoadVoices();
			suppressVoiceChange = false;
		}
		if (host.IsServerRunning()) {
			// With no limit (zero or less) only the active count is shown; otherwise active and
			// maximum, for example 2 of 4.
			string streams = service.MaxConcurrent() <= 0 ? StringTable.GetString314() + service.ActiveCount() + StringTable.GetString315() : StringTable.GetString314() + service.ActiveCount() + StringTable.GetString316() + service.MaxConcurrent();
			modelStatusText.Text = StringTable.GetString317() + host.GetListenPort() + StringTable.GetString318() + streams;
			serverToggleButton.Content = StringTable.GetString319();
			recognitionLight.Fill = FindBrush(StringTable.GetString320());
		} else {
			modelStatusText.Text = StringTable.GetString321();
			serverToggleButton.Content = StringTable.GetString322();
			recognitionLight.Fill = FindBrush(StringTable.GetString323());
		}
		// Stop is enabled if either service runs.
		modelStopButton.IsEnabled = host.IsServerRunning() || host.IsSttRunning();
		SttHost? stt = host.CurrentStt;
		if (stt is not null && stt.IsRunning) {
			SttServer? server = stt.Server;
			// The maximum branch is reached only when MaxStreams is above zero, which requires
			// server to be non-null.
			string streams = (server?.MaxStreams ?? 0) <= 0 ? StringTable.GetString314() + (server?.ActiveStreams ?? 0) + StringTable.GetString315() : StringTable.GetString314() + (server?.ActiveStreams ?? 0) + StringTable.GetString316() + server!.MaxStreams;
			serverStatusText.Text = StringTable.GetString324() + stt.Port + StringTable.GetString318() + streams + StringTable.GetString325() + (server?.ModelInstances ?? 1);
			modelToggleButton.Content = StringTable.GetString326();
			serverLight.Fill = FindBrush(StringTable.GetString320());
		} else {
			// A recorded LastError switches the stopped text and light to their error variants.
			serverStatusText.Text = host.LastError is null ? StringTable.GetString328() : StringTable.GetString327();
			modelToggleButton.Content = StringTable.GetString329();
			serverLight.Fill = host.LastError is null ? FindBrush(StringTable.GetString323()) : FindBrush(StringTable.GetString330());
		}
		UpdateTrialStatus();
	}

	/// <summary>
	/// Three tiers: expired, expiring soon with days left, and normal with days left, each with its
	/// own brush.
	/// </summary>
	private void UpdateTrialStatus() {
		if (TrialLicense.IsExpired()) {
			deviceStatusText.Foreground = FindBrush(StringTable.GetString330());
			deviceStatusText.Text = StringTable.GetString331();
			return;
		}
		if (TrialLicense.IsExpiringSoon()) {
			deviceStatusText.Foreground = FindBrush(StringTable.GetString313());
			deviceStatusText.Text = StringTable.GetString332() + StringTable.GetString24() + StringTable.GetString25() + TrialLicense.GetDaysLeft() + StringTable.GetString26();
			return;
		}
		deviceStatusText.Foreground = FindBrush(StringTable.GetString323());
		deviceStatusText.Text = StringTable.GetString333() + StringTable.GetString24() + StringTable.GetString334() + TrialLicense.GetDaysLeft() + StringTable.GetString335();
	}

	/// <summary>
	/// Bytes become megabytes by dividing by 1024 twice, for example 5242880 bytes gives 5.
	/// </summary>
	private void UpdateMemory() {
		(int count, long bytes, long _, long _) = host.GetSpeechService().GetStats();
		memoryText.Text = StringTable.GetString336() + count + StringTable.GetString73() + Plural(count, StringTable.GetString337(), StringTable.GetString338(), StringTable.GetString339()) + StringTable.GetString340() + (bytes / 1024d / 1024d).ToString(StringTable.GetString139()) + StringTable.GetString140();
	}

	/// <summary>
	/// Picks a word form from the last digits: 21 gives one, 23 gives few, 12 and 111 give many
	/// because their last two digits fall in 11 to 14, and 25 gives many.
	/// </summary>
	private static string Plural(int count, string one, string few, string many) {
		int lastTwo = count % 100;
		if (lastTwo >= 11 && lastTwo <= 14)
			return many;
		int last = count % 10;
		return last switch {
			1 => one,
			2 or 3 or 4 => few,
			_ => many,
		};
	}

	private void OpenLogFolder() {
		string? logPath = Logger.GetLogFilePath();
		// Without a log file path, falls back to a folder under the config directory.
		string folder = logPath is null ? Path.Combine(AppConfig.ConfigDir, StringTable.GetString60()) : Path.GetDirectoryName(logPath)!;
		try {
			Process.Start(StringTable.GetString341(), new[] { folder });
		} catch (Exception ex) {
			AppendLog(appLogBox, StringTable.GetString342() + ex.Message);
		}
	}

	/// <summary>
	/// On failure the error is logged and the previous list and selection are left in place.
	/// </summary>
	private void LoadVoices() {
		IReadOnlyList<NamePair> voices;
		try {
			voices = host.GetSpeechService().GetVoices();
		} catch (Exception ex) {
			AppendLog(appLogBox, StringTable.GetString343() + ex.Message);
			return;
		}
		voiceComboBox.ItemsSource = voices;
		// Prefers the configured voice, then the first voice; an empty list leaves no selection.
		voiceComboBox.SelectedItem = voices.FirstOrDefault(IsCurrentVoice) ?? voices.FirstOrDefault();
	}

	private void OnVoiceSelectionChanged(object sender, SelectionChangedEventArgs e) {
		if (suppressVoiceChange)
			return;
		NamePair? voice = voiceComboBox.SelectedItem as NamePair;
		// Selecting the voice already in the config does nothing, so no redundant save or log
		// line.
		if (voice is null || voice.GetFirstText() == host.GetConfig().Voice)
			return;
		host.GetConfig().Voice = voice.GetFirstText();
		host.GetConfig().Save();
		AppendLog(appLogBox, StringTable.GetString344() + voice.GetSecondText() + StringTable.GetString345());
	}

	private async void OnRestartClick(object sender, RoutedEventArgs e) {
		await host.RestartAllAsync();
	}

	private async void OnStopAllClick(object sender, RoutedEventArgs e) {
		await host.StopAllAsync();
	}

	private void OnSettingsClick(object sender, RoutedEventArgs e) {
		host.ShowSettingsWindow(null);
	}

	private void OnOpenLogFolderClick(object sender, RoutedEventArgs e) {
		OpenLogFolder();
	}

	private async void OnServerToggleClick(object sender, RoutedEventArgs e) {
		if (host.IsServerRunning())
			await host.StopServerAsync();
		else
			await host.LaunchServerAsync();
	}

	private async void OnModelToggleClick(object sender, RoutedEventArgs e) {
		if (host.IsSttRunning())
			await host.StopSttAsync();
		else
			await host.RequestSttStartAsync();
	}

	private void OnReloadClick(object sender, RoutedEventArgs e) {
		host.GetSpeechService().LogStats();
		UpdateMemory();
	}

	/// <summary>
	/// Needs a listening port; without one the user is told and nothing is sent.
	/// </summary>
	private async void OnSpeakClick(object sender, RoutedEventArgs e) {
		int? listenPort = host.GetListenPort();
		if (listenPort is null) {
			MessageBox.Show(this, StringTable.GetString641(), StringTable.GetString5(), MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		int port = listenPort.Value;
		// Blank input falls back to a fixed sample text.
		string text = string.IsNullOrWhiteSpace(speakInputBox.Text) ? StringTable.GetString642() : speakInputBox.Text;
		NamePair? voice = voiceComboBox.SelectedItem as NamePair;
		string voiceId = voice?.GetFirstText() ?? StringTable.GetString10();
		string voiceName = voice?.GetSecondText() ?? voiceId;
		// The speaking flag keeps the refresh tick from re-enabling the button mid-request.
		speaking = true;
		speakButton.IsEnabled = false;
		// Text and voice id are URL-escaped; the sample rate comes from the config.
		string url = $"{StringTable.GetString499()}{port}{StringTable.GetString403()}{Uri.EscapeDataString(text)}{StringTable.GetString405()}{StringTable.GetString643()}{StringTable.GetString644()}{Uri.EscapeDataString(voiceId)}{StringTable.GetString404()}{host.GetConfig().SampleRate}";
		try {
			try {
				using HttpClient client = new() {
					Timeout = TimeSpan.FromSeconds(60),
				};
				byte[] audio = await client.GetByteArrayAsync(url);
				// Stopping first ends any earlier clip before the stream is replaced.
				player.Stop();
				player.Stream = new MemoryStream(audio);
				player.Play();
				AppendLog(appLogBox, StringTable.GetString645() + port + StringTable.GetString646() + voiceName + StringTable.GetString647() + text + StringTable.GetString648() + audio.Length + StringTable.GetString649());
			} catch (Exception ex) {
				AppendLog(appLogBox, StringTable.GetString650() + ex.Message);
				MessageBox.Show(this, StringTable.GetString651() + ex.Message, StringTable.GetString5(), MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		} finally {
			speaking = false;
			speakButton.IsEnabled = true;
			UpdateMemory();
		}
	}

	private async void OnRecognizeClick(object sender, RoutedEventArgs e) {
		SttHost? stt = host.CurrentStt;
		if (stt is null || !stt.IsRunning) {
			MessageBox.Show(this, StringTable.GetString631(), StringTable.GetString5(), MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		// Second click while running: cancel and return; the first call's finally does the
		// cleanup.
		CancellationTokenSource? running = recognitionCts;
		if (running is not null) {
			running.Cancel();
			recognizeButton.Content = StringTable.GetString632();
			return;
		}
		recognitionCts = new();
		recognizeButton.Content = StringTable.GetString633();
		recognizedText.Text = StringTable.GetString634() + RecognitionSeconds + StringTable.GetString170();
		try {
			try {
				// Holds the last partial text so repeated partials update the display but are
				// logged once.
				string lastText = StringTable.GetString10();
				string result = await SpeechRecognizer.RecognizeAsync(stt.Url, RecognitionSeconds, OnPartialText, recognitionCts.Token);
				recognizedText.Text = string.IsNullOrWhiteSpace(result) ? StringTable.GetString636() : StringTable.GetString635() + result;
				AppendLog(coreLogBox, StringTable.GetString637() + result + StringTable.GetString153());

				void OnPartialText(string partial) {
					// RunOnUi lets the callback work from any thread.
					RunOnUi(() => recognizedText.Text = StringTable.GetString630() + partial);
					if (partial == lastText)
						return;
					lastText = partial;
					AppendLog(coreLogBox, StringTable.GetString629() + partial + StringTable.GetString153());
				}
			} catch (Exception ex) {
				recognizedText.Text = StringTable.GetString638() + ex.Message;
				AppendLog(coreLogBox, StringTable.GetString639() + ex.Message);
			}
		} finally {
			// Disposing and clearing here lets the next click start a fresh recognition.
			recognitionCts.Dispose();
			recognitionCts = null;
			recognizeButton.Content = StringTable.GetString640();
		}
	}

	private void OnAppLogLine(string line) {
		AppendLog(appLogBox, line);
	}

	private void OnCoreLogLine(string line) {
		// Core log lines containing a set marker are left out of the box.
		if (line.Contains(StringTable.GetString346(), StringComparison.Ordinal))
			return;
		AppendLog(coreLogBox, line);
	}

	/// <summary>
	/// Calls from other threads re-queue themselves onto the UI thread.
	/// </summary>
	private void AppendLog(TextBox box, string message) {
		if (!Dispatcher.CheckAccess()) {
			Dispatcher.BeginInvoke(() => AppendLog(box, message));
			return;
		}
		// Auto-scroll happens only if the user was already at the bottom, so reading older lines
		// is not disturbed.
		bool scrollToEnd = IsScrolledToEnd(box);
		box.AppendText(message + Environment.NewLine);
		if (box.LineCount > MaxLogLines) {
			// The text is normalised to '\n' before splitting, so the last MaxLogLines lines are
			// kept and rejoined with Environment.NewLine.
			string[] lines = box.Text.Replace(StringTable.GetString347(), StringTable.GetString348()).Split('\n');
			if (lines.Length > MaxLogLines) {
				box.Text = string.Join(Environment.NewLine, lines[^MaxLogLines..]);
				// After trimming, the offset no longer matches, so the box jumps to the end.
				scrollToEnd = true;
			}
		}
		if (!scrollToEnd)
			return;
		box.CaretIndex = box.Text.Length;
		box.ScrollToEnd();
	}

	private static bool IsScrolledToEnd(TextBox box) {
		// A missing template part counts as scrolled to the end; the 2-unit tolerance absorbs
		// rounding in the offsets.
		ScrollViewer? viewer = box.Template?.FindName(StringTable.GetString349(), box) as ScrollViewer;
		return viewer is null || viewer.VerticalOffset >= viewer.ScrollableHeight - 2;
	}

	private void OnSourceInitialized(object? sender, EventArgs e) {
		ThemeManager.Apply(this);
	}

	private void OnRefreshTick(object? sender, EventArgs e) {
		RefreshStatus();
		UpdateMemory();
	}

	private bool IsCurrentVoice(NamePair voice) {
		return voice.GetFirstText() == host.GetConfig().Voice;
	}
}
