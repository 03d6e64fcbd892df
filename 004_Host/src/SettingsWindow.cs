/*
 * Implements a settings window that switches between five scrollable pages through a navigation
 * list, keeps numeric fields within fixed ranges, and marks the window as changed whenever the
 * on-screen values differ from the stored configuration. Typing, pasting, stepping and losing
 * focus all pass through ReadValue, so every field is parsed and clamped the same way whether it
 * is being compared, stepped or saved. Save writes the values into the shared app config and STT
 * config, hides the window, and then restarts the servers only when something that needs a restart
 * has changed. The apply path runs a stream benchmark through callbacks that temporarily change
 * the server settings, and it always restores and restarts afterwards. Closing only hides the
 * window unless AllowClose is set, so one instance is kept and reused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Host
{
    /// <summary>
    /// Окно настроек сервиса: разделы выбираются в списке навигации.
    /// Кнопкам шага у числовых полей назначаются AutomationId для UI-тестов.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Upper bound for the TTS and STT stream fields; the lower bound is 0 for both.
        /// </summary>
        private const int MaxStreamCount = 64;
        private const string SaveHint = "«Сохранить» применяет параметры и закрывает окно";
        private const string UnsavedHint = "Есть несохранённые изменения - нажмите «Сохранить»";
        private const string TuningHint = "Здесь появятся рекомендации после замеров.";
        /// <summary>
        /// Shared with the tray host: save, apply, theme and dirty checks all read or write this
        /// one object.
        /// </summary>
        private readonly ZalriNor.App.AppConfig config;
        private readonly TrayHost host;
        /// <summary>
        /// While true, UpdateDirtyState, OnLanguageChanged, OnThemeChanged and OnAutoStartToggled
        /// return at once, so setting controls programmatically does not count as a user edit.
        /// </summary>
        private bool isLoading;
        private string[] voices = System.Array.Empty<string>();
        /// <summary>
        /// Holds the last voice picked for each language prefix, so switching language and back
        /// brings back that choice instead of the default.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> voiceByLanguage = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Maps a navigation key to the page element it shows; ShowPage makes exactly one of these
        /// visible.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, UIElement> pages = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Stays null until it is assigned; while null, the STT fields are left out of the dirty
        /// check and out of saving.
        /// </summary>
        private QualeVo.Core.SttConfig? sttConfig;
        /// <summary>
        /// Re-entrancy guard: ShowPage sets NavList.SelectedItem, which raises SelectionChanged,
        /// and without this flag OnNavSelectionChanged would call ShowPage again.
        /// </summary>
        private bool isSelectingPage;
        private bool allowClose;

        internal SettingsWindow(ZalriNor.App.AppConfig appConfig, TrayHost trayHost)
        {
            config = appConfig;
            host = trayHost;
            InitializeComponent();
            Title = Localization.StringTable.GetString351();
            // The page keys come from the same string table entries as the first argument of each
            // NavItem below, so ShowPage can match a nav item to its page by key.
            pages[Localization.StringTable.GetString352()] = GeneralScroll;
            pages[Localization.StringTable.GetString52()] = SttScroll;
            pages[Localization.StringTable.GetString353()] = ServerScroll;
            pages[Localization.StringTable.GetString354()] = VoiceScroll;
            pages[Localization.StringTable.GetString218()] = LogScroll;
            NavList.ItemsSource = new[]
            {
                new NavItem(Localization.StringTable.GetString352(), Localization.StringTable.GetString355()),
                new NavItem(Localization.StringTable.GetString52(), Localization.StringTable.GetString356()),
                new NavItem(Localization.StringTable.GetString353(), Localization.StringTable.GetString357()),
                new NavItem(Localization.StringTable.GetString354(), Localization.StringTable.GetString358()),
                new NavItem(Localization.StringTable.GetString218(), Localization.StringTable.GetString201()),
            };
            HeaderText.Text = Localization.StringTable.GetString359() + ProductInfo.GetVersion();
            ShowPage(Localization.StringTable.GetString352());

            // Ports are limited to 1024–65535; stream counts to 0–MaxStreamCount; model instances
            // to 1–SttModelPool.MaxInstances.
            SetupNumericBox(PortBox, 1024, 65535);
            SetupNumericBox(TtsStreamsBox, 0, MaxStreamCount);
            SetupNumericBox(SttPortBox, 1024, 65535);
            SetupNumericBox(SttMaxStreamsBox, 0, MaxStreamCount);
            SetupNumericBox(SttModelInstancesBox, 1, QualeVo.Core.SttModelPool.MaxInstances);
            // Runs after InitializeComponent so the step buttons already exist in the logical tree
            // when their automation ids are set.
            AssignStepButtonIds(this);

            StartServerCheck.Checked += OnStartServerToggled;
            StartServerCheck.Unchecked += OnStartServerToggled;
            SampleRateCombo.SelectionChanged += OnNavSelectionChanged;
            VoiceCombo.SelectionChanged += OnNavSelectionChanged;
            LanguageCombo.SelectionChanged += OnLanguageChanged;
            AutoStartCheck.Checked += OnAutoStartToggled;
            AutoStartCheck.Unchecked += OnAutoStartToggled;

            // The settings are loaded on Loaded, and the theme is attached once a window handle
            // exists.
            Loaded += OnLoaded;
            SourceInitialized += OnSourceInitialized;
            Closing += OnClosing;
        }

        /// <summary>
        /// A field initializer, so it is filled before the constructor body calls SetupNumericBox,
        /// even though it is declared below the constructor.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<TextBox, (int Min, int Max)> numericRanges = new();

        public bool AllowClose
        {
            get { return allowClose; }
            set { allowClose = value; }
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Unless closing has been allowed, the close is cancelled and the window is only
            // hidden, so the same instance and its state can be shown again.
            if (AllowClose) return;
            e.Cancel = true;
            Hide();
        }

        private void OnStartServerToggled(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateDirtyState();
        }

        public void ShowPage(string key)
        {
            // An unknown key falls back to the general page. The nav lookup below then falls back
            // to the first item.
            if (!pages.TryGetValue(key, out var page)) page = GeneralScroll;
            isSelectingPage = true;
            try
            {
                if (NavList.ItemsSource is IEnumerable<NavItem> items)
                {
                    var item = items.FirstOrDefault(i => i.GetKey() == key) ?? items.First();
                    // The selection is set only when it differs, which avoids raising
                    // SelectionChanged for no change.
                    if (!ReferenceEquals(NavList.SelectedItem, item)) NavList.SelectedItem = item;
                }
                foreach (var pair in pages) pair.Value.Visibility = ReferenceEquals(pair.Value, page) ? Visibility.Visible : Visibility.Collapsed;
                // Refreshes the title and state text each time the page changes.
                UpdateDirtyState();
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave navigation permanently
                // blocked.
                isSelectingPage = false;
            }
        }

        private void OnNavSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!isSelectingPage && NavList.SelectedItem is NavItem item) ShowPage(item.GetKey());
        }

        private Brush GetBrush(string key)
        {
            return (Brush)FindResource(key);
        }

        private void RunOnUi(System.Action action)
        {
            // On the UI thread the action runs synchronously. Any other thread queues it without
            // waiting, so SetStatus calls from the benchmark can come from any thread.
            if (Dispatcher.CheckAccess())
            {
                action();
                return;
            }
            _ = Dispatcher.BeginInvoke(action);
        }

        private void SetupNumericBox(TextBox box, int min, int max)
        {
            numericRanges[box] = (min, max);
            // Typed input is rejected unless every character is an ASCII digit, so minus signs,
            // spaces and separators never reach the box by keyboard.
            box.PreviewTextInput += (sender, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
            box.TextChanged += (sender, e) => UpdateDirtyState();
            box.PreviewMouseWheel += OnNumericBoxMouseWheel;
            // On blur the text is normalized to its clamped value, using min as the fallback: with
            // a port range of 1024–65535, an empty box becomes "1024" and "70000" becomes "65535".
            box.LostFocus += (sender, e) => box.Text = ReadValue(box, min, max, min).ToString();
            System.Windows.DataObject.AddPastingHandler(box, (sender, e) =>
            {
                // A paste is cancelled when any character is not a digit; pasted text that does
                // not come as plain text is let through.
                if (e.DataObject.GetData(System.Windows.DataFormats.Text) is string text && text.Any(c => !char.IsAsciiDigit(c)))
                    e.CancelCommand();
            });
        }

        private void StepValue(TextBox box, int delta)
        {
            if (!numericRanges.TryGetValue(box, out var range)) return;
            // An unparsable value is read as min before the step, so an empty port box stepped up
            // becomes 1025. The result is clamped again, so 64 + 1 in a stream box stays 64.
            var value = Math.Clamp(ReadValue(box, range.Min, range.Max, range.Min) + delta, range.Min, range.Max);
            box.Text = value.ToString();
            // Moves the caret to the end so repeated steps keep editing after the number.
            box.CaretIndex = box.Text.Length;
            UpdateDirtyState();
        }

        private void OnStepButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // The Tag of the button holds the name of its target text box, which is resolved with
            // FindName. Buttons that have no Tag, or whose name does not lead to a TextBox, do
            // nothing.
            if (sender is not System.Windows.Controls.Primitives.RepeatButton button
                || button.Tag is not string target || FindName(target) is not TextBox box) return;
            // A button whose content equals this string table entry steps up; any other content
            // steps down.
            StepValue(box, button.Content as string == Localization.StringTable.GetString360() ? 1 : -1);
        }

        private static void AssignStepButtonIds(DependencyObject element)
        {
            // Each step button gets an id made from its target box name plus an up or down suffix,
            // so that tests can find each button by id.
            if (element is System.Windows.Controls.Primitives.RepeatButton button && button.Tag is string target && button.Content is string content)
                System.Windows.Automation.AutomationProperties.SetAutomationId(button, target + (content == Localization.StringTable.GetString360() ? Localization.StringTable.GetString362() : Localization.StringTable.GetString361()));
            // Walks the whole logical tree recursively, so buttons nested inside panels are
            // reached as well.
            foreach (var child in LogicalTreeHelper.GetChildren(element))
                if (child is DependencyObject dependencyChild) AssignStepButtonIds(dependencyChild);
        }

        private void OnNumericBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Only the Up and Down keys step the value; all other keys reach the box unchanged.
            if (sender is not TextBox box || e.Key is not (Key.Up or Key.Down)) return;
            StepValue(box, e.Key == Key.Up ? 1 : -1);
            e.Handled = true;
        }

        private void OnNumericBoxMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // The wheel steps the value only while the box has keyboard focus, so scrolling the
            // page over an unfocused box does not change its value.
            if (sender is not TextBox box || !box.IsKeyboardFocusWithin) return;
            StepValue(box, e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        }

        private static int ReadValue(TextBox box, int min, int max, int fallback)
        {
            // Whitespace is trimmed and the text parsed. Text that fails to parse, including an
            // empty string or a number too large for int, gives the fallback, and the result is
            // always clamped. Example: "abc" in the port box with fallback 8080 gives 8080, and "
            // 80 " gives 1024.
            return Math.Clamp(int.TryParse(box.Text.Trim(), out var value) ? value : fallback, min, max);
        }

        internal void RefreshSettings()
        {
            LoadSettings();
        }

        private void FillLanguages()
        {
            // Keeps the language already selected across refills, and falls back to the configured
            // language when nothing is selected yet.
            var current = LanguageCombo.SelectedItem is TitlePair selected ? selected.GetFirstLabel() : config.Language;
            var items = Localizer.SortedKeys(voices).Select(key => new TitlePair(key, Localizer.Translate(key))).ToList();
            LanguageCombo.ItemsSource = items;
            LanguageCombo.SelectedItem = items.FirstOrDefault(item => item.GetFirstLabel() == current) ?? items.FirstOrDefault();
        }

        private void FillVoices()
        {
            // Before the list is rebuilt, the outgoing voice is remembered under its own language
            // prefix.
            if (VoiceCombo.SelectedItem is NamePair selected) voiceByLanguage[Localizer.GetLanguagePrefix(selected.GetFirstText())] = selected.GetFirstText();
            var language = (LanguageCombo.SelectedItem as TitlePair)?.GetFirstLabel() ?? Localization.StringTable.GetString12();
            // Choice order: the voice remembered for this language, then the configured voice if
            // its prefix matches, and otherwise no key, which ends in the first item being picked.
            var voiceKey = voiceByLanguage.TryGetValue(language, out var remembered) ? remembered : Localizer.GetLanguagePrefix(config.Voice) == language ? config.Voice : null;
            // Known variants are left out, and the list is sorted by its display label using the
            // current culture.
            var items = voices.Where(voice => !Localizer.IsKnownVariant(voice) && Localizer.GetLanguagePrefix(voice) == language).Select(voice => new NamePair(voice, Localizer.FormatLabel(voice)))
                .OrderBy(item => item.GetSecondText(), System.StringComparer.CurrentCulture).ToList();
            VoiceCombo.ItemsSource = items;
            VoiceCombo.SelectedItem = items.FirstOrDefault(item => item.GetFirstText() == voiceKey) ?? items.FirstOrDefault();
        }

        private void ApplyServerFields()
        {
            // Each field falls back to its current config value, so unparsable text keeps the old
            // setting instead of resetting it to the minimum.
            config.Port = ReadValue(PortBox, 1024, 65535, config.Port);
            config.TtsStreams = ReadValue(TtsStreamsBox, 0, MaxStreamCount, config.TtsStreams);
            config.StartServerOnLaunch = StartServerCheck.IsChecked == true;
            // The sample rate is changed only when the selected item is a string that parses as an
            // int.
            if (SampleRateCombo.SelectedItem is string rateText && int.TryParse(rateText, out var rate)) config.SampleRate = rate;
            if (LanguageCombo.SelectedItem is TitlePair language) config.Language = language.GetFirstLabel();
            if (VoiceCombo.SelectedItem is NamePair voice) config.Voice = voice.GetFirstText();
            // Writes the clamped values back so the boxes show exactly what was stored.
            PortBox.Text = config.Port.ToString();
            TtsStreamsBox.Text = config.TtsStreams.ToString();
        }

        private void OnThemeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Re-selecting the theme already in use is ignored, so nothing is saved or logged for
            // it.
            if (isLoading || ThemeCombo.SelectedItem is not ThemeItem theme || theme.GetId() == config.Theme) return;
            config.Theme = theme.GetId();
            // The theme is saved and applied at once, independently of the Save button and the
            // dirty state.
            config.Save();
            ThemeManager.Apply(theme.GetId());
            Logger.LogInfo(Localization.StringTable.GetString368() + (theme.GetId().Length == 0 ? Localization.StringTable.GetString369() : theme.GetId()));
        }

        private void OnAutoStartToggled(object sender, System.Windows.RoutedEventArgs e)
        {
            if (isLoading) return;
            try
            {
                // Applied immediately, not through Save.
                AutoStart.SetEnabled(AutoStartCheck.IsChecked == true);
                Logger.LogInfo(Localization.StringTable.GetString370() + (AutoStartCheck.IsChecked == true ? Localization.StringTable.GetString372() : Localization.StringTable.GetString371()));
            }
            catch (System.Exception ex)
            {
                // If the change fails, the checkbox is set back to the state actually reported by
                // AutoStart before the warning is shown.
                AutoStartCheck.IsChecked = AutoStart.IsEnabled();
                MessageBox.Show(this, Localization.StringTable.GetString373() + ex.Message, Localization.StringTable.GetString5(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void OnSaveClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var restarted = false;
            // Snapshots taken before ApplyServerFields overwrites the config, so the code can tell
            // which settings actually changed.
            var oldPort = config.Port;
            var oldTtsStreams = config.TtsStreams;
            var oldSampleRate = config.SampleRate;
            var oldLanguage = config.Language;
            ApplyServerFields();
            config.Save();
            // True only when the STT values differed from the stored ones; this is what decides
            // below whether the STT server restarts.
            var ok = SaveSttFields();
            UpdateDirtyState();
            Logger.LogInfo(Localization.StringTable.GetString668());
            var pending = new System.Collections.Generic.List<string>();
            // The port is compared with the port the host is actually listening on, not the old
            // config value, so a port that differs from the live one is also treated as pending.
            if (host.GetListenPort() != config.Port) pending.Add(Localization.StringTable.GetString669() + config.Port);
            if (oldTtsStreams != config.TtsStreams) pending.Add(Localization.StringTable.GetString670() + config.TtsStreams);
            if (oldSampleRate != config.SampleRate) pending.Add(Localization.StringTable.GetString671() + config.SampleRate);
            if (oldLanguage != config.Language) pending.Add(Localization.StringTable.GetString672() + config.Language);
            // The window is hidden before the restarts are awaited, so it closes without waiting
            // for the servers.
            Hide();
            try
            {
                // Pending changes restart everything only while the server is running. Otherwise a
                // port change is only logged.
                if (host.IsServerRunning() && pending.Count > 0)
                {
                    Logger.LogInfo(string.Join(Localization.StringTable.GetString340(), pending) + Localization.StringTable.GetString673());
                    restarted = true;
                    await host.RestartAllAsync();
                }
                else if (oldPort != config.Port) Logger.LogInfo(Localization.StringTable.GetString674() + config.Port + Localization.StringTable.GetString675());
                // STT is restarted on its own only when no full restart ran in this call.
                if (ok && host.IsSttRunning() && !restarted)
                {
                    Logger.LogInfo(Localization.StringTable.GetString676());
                    await host.RestartSttAsync();
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning(Localization.StringTable.GetString677() + ex.Message);
                _ = MessageBox.Show(Localization.StringTable.GetString678() + ex.Message, Localization.StringTable.GetString5(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Hide();
        }

        private async void OnApplyClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Disabled for the whole run and re-enabled only in the finally block, so runs cannot
            // overlap.
            ApplyButton.IsEnabled = false;
            StatusBox.Text = Localization.StringTable.GetString10();
            StatusBox.Foreground = GetBrush(Localization.StringTable.GetString323());
            // Captured before the benchmark: these values are used to detect what the benchmark
            // recommends changing, and they are written back in the finally block.
            var instances = ReadValue(SttModelInstancesBox, 1, QualeVo.Core.SttModelPool.MaxInstances, 1);
            var sttStreams = ReadValue(SttMaxStreamsBox, 0, MaxStreamCount, 0);
            var ttsStreams = ReadValue(TtsStreamsBox, 0, MaxStreamCount, 0);
            Logger.LogInfo(Localization.StringTable.GetString652() + ttsStreams + Localization.StringTable.GetString653() + sttStreams + Localization.StringTable.GetString508() + instances);
            try
            {
                try
                {
                    // Without a running STT host or a known listen port, the run stops early; the
                    // finally block still runs.
                    if (host.CurrentStt is not { IsRunning: true })
                    {
                        StatusBox.Foreground = GetBrush(Localization.StringTable.GetString654());
                        StatusBox.Text = Localization.StringTable.GetString655();
                        return;
                    }
                    if (host.GetListenPort() is not int port)
                    {
                        StatusBox.Foreground = GetBrush(Localization.StringTable.GetString654());
                        StatusBox.Text = Localization.StringTable.GetString656();
                        return;
                    }
                    // The benchmark receives callbacks that apply TTS streams set to 0 and STT
                    // with max streams 0 at a given instance count, plus SetStatus for progress
                    // messages.
                    var result = await StreamBenchmark.RunAsync(port, ApplyAutoTtsStreamsAsync, ApplySttInstancesAsync, SetStatus, default);
                    StatusBox.Foreground = GetBrush(Localization.StringTable.GetString654());
                    // A result counts as changed when any of the three recommended values differs
                    // from the value captured before the run.
                    var changed = sttStreams != result.GetSttStreams() || ttsStreams != result.GetTtsStreams() || instances != result.GetModelInstances();
                    StatusBox.Text = changed
                        ? result.GetSummary() + Localization.StringTable.GetString658() + ttsStreams + Localization.StringTable.GetString659() + result.GetTtsStreams() + Localization.StringTable.GetString653() + sttStreams + Localization.StringTable.GetString659() + result.GetSttStreams() + Localization.StringTable.GetString660() + instances + Localization.StringTable.GetString659() + result.GetModelInstances() + Localization.StringTable.GetString661()
                        : result.GetSummary() + Localization.StringTable.GetString657();
                    Logger.LogInfo(Localization.StringTable.GetString662() + result.GetSummary() + Localization.StringTable.GetString73() + result.GetDetails());
                    if (changed)
                    {
                        // The recommendations only fill the boxes, which makes the window dirty;
                        // nothing is stored until Save is clicked.
                        TtsStreamsBox.Text = result.GetTtsStreams().ToString();
                        SttMaxStreamsBox.Text = result.GetSttStreams().ToString();
                        SttModelInstancesBox.Text = result.GetModelInstances().ToString();
                        UpdateDirtyState();
                        Logger.LogInfo(Localization.StringTable.GetString663() + result.GetTtsStreams() + Localization.StringTable.GetString653() + result.GetSttStreams() + Localization.StringTable.GetString508() + result.GetModelInstances());
                    }
                }
                catch (System.Exception ex)
                {
                    StatusBox.Foreground = GetBrush(Localization.StringTable.GetString330());
                    StatusBox.Text = Localization.StringTable.GetString664() + ex.Message;
                    Logger.LogWarning(Localization.StringTable.GetString665() + ex.Message);
                }
            }
            finally
            {
                try
                {
                    // Writes back the values captured before the run, undoing the temporary values
                    // the benchmark callbacks applied, and then restarts the servers.
                    config.TtsStreams = ttsStreams;
                    config.Save();
                    await host.RestartAllAsync();
                }
                catch (System.Exception ex)
                {
                    Logger.LogWarning(Localization.StringTable.GetString666() + ex.Message + Localization.StringTable.GetString29());
                }
                // A separate try, so that a failure restarting the TTS side does not stop the STT
                // settings from being restored.
                try
                {
                    await ApplySttAsync(instances, sttStreams);
                }
                catch (System.Exception ex)
                {
                    Logger.LogWarning(Localization.StringTable.GetString667() + ex.Message + Localization.StringTable.GetString29());
                }
                ApplyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Saves the stream count and restarts all servers. Returns the port the host listens on
        /// afterwards, or null if it has none.
        /// </summary>
        private async Task<int?> ApplyTtsStreamsAsync(int streams)
        {
            config.TtsStreams = streams;
            config.Save();
            await host.RestartAllAsync();
            return host.GetListenPort();
        }

        private async Task<string?> ApplySttAsync(int instances, int maxStreams)
        {
            // Returns null without doing anything when no STT config is loaded. Otherwise returns
            // the URL of the STT host if it is running after the restart, or else null.
            if (sttConfig is not { } stt) return null;
            stt.MaxStreams = maxStreams;
            stt.ModelInstances = instances;
            stt.Save(ConfigStore.ConfigFilePath);
            await host.RestartSttAsync();
            return host.CurrentStt is { IsRunning: true } sttHost ? sttHost.Url : null;
        }

        private bool SaveSttFields()
        {
            var stt = sttConfig;
            if (stt is null) return false;
            // Each box falls back to the stored STT value and is written back in normalized form,
            // even when nothing changed.
            var port = ReadValue(SttPortBox, 1024, 65535, stt.Port);
            var maxStreams = ReadValue(SttMaxStreamsBox, 0, MaxStreamCount, stt.MaxStreams);
            var instances = ReadValue(SttModelInstancesBox, 1, QualeVo.Core.SttModelPool.MaxInstances, stt.ModelInstances);
            SttPortBox.Text = port.ToString();
            SttMaxStreamsBox.Text = maxStreams.ToString();
            SttModelInstancesBox.Text = instances.ToString();
            // Returns false when all three values match, so no file is written and no restart
            // happens.
            if (stt.Port == port && stt.MaxStreams == maxStreams && stt.ModelInstances == instances) return false;
            stt.Port = port;
            stt.MaxStreams = maxStreams;
            stt.ModelInstances = instances;
            try
            {
                stt.Save(ConfigStore.ConfigFilePath);
                Logger.LogInfo(Localization.StringTable.GetString374() + stt.Port + Localization.StringTable.GetString375() + stt.MaxStreams + Localization.StringTable.GetString376() + stt.ModelInstances + Localization.StringTable.GetString29());
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning(Localization.StringTable.GetString377() + ex.Message);
            }
            // Returns true whenever the values differed, even if writing the file threw, because
            // that failure is only logged.
            return true;
        }

        private void UpdateDirtyState()
        {
            if (isLoading) return;
            // Each field is compared in the form it would be saved: parsed, clamped, and falling
            // back to the stored value. So text that fails to parse never counts as a change. The
            // STT fields count only when an STT config is loaded.
            var unsaved = ReadValue(PortBox, 1024, 65535, config.Port) != config.Port
                       || ReadValue(TtsStreamsBox, 0, MaxStreamCount, config.TtsStreams) != config.TtsStreams
                       || StartServerCheck.IsChecked == true != config.StartServerOnLaunch
                       || SampleRateCombo.SelectedItem is string sampleRate && sampleRate != config.SampleRate.ToString()
                       || LanguageCombo.SelectedItem is TitlePair language && language.GetFirstLabel() != config.Language
                       || VoiceCombo.SelectedItem is NamePair voice && voice.GetFirstText() != config.Voice
                       || sttConfig is { } stt && (ReadValue(SttPortBox, 1024, 65535, stt.Port) != stt.Port
                                        || ReadValue(SttMaxStreamsBox, 0, MaxStreamCount, stt.MaxStreams) != stt.MaxStreams
                                        || ReadValue(SttModelInstancesBox, 1, QualeVo.Core.SttModelPool.MaxInstances, stt.ModelInstances) != stt.ModelInstances);
            Title = unsaved ? Localization.StringTable.GetString378() : Localization.StringTable.GetString351();
            SaveButton.FontWeight = unsaved ? FontWeights.Bold : FontWeights.SemiBold;
            StateText.Text = unsaved ? Localization.StringTable.GetString380() : Localization.StringTable.GetString379();
            StateText.Foreground = unsaved ? GetBrush(Localization.StringTable.GetString313()) : GetBrush(Localization.StringTable.GetString323());
        }

        private void OnLanguageChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // After a language change the voice list is refilled for that language before the
            // dirty state is checked.
            if (isLoading) return;
            FillVoices();
            UpdateDirtyState();
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadSettings();
        }

        private void OnSourceInitialized(object sender, System.EventArgs e)
        {
            ThemeManager.Attach(this);
        }

        private bool IsCurrentTheme(ThemeItem theme)
        {
            return theme.GetId() == config.Theme;
        }

        /// <summary>
        /// Benchmark callback that applies TTS streams set to 0.
        /// </summary>
        private Task<int?> ApplyAutoTtsStreamsAsync()
        {
            return ApplyTtsStreamsAsync(0);
        }

        /// <summary>
        /// Benchmark callback that applies the given model instance count with STT max streams set
        /// to 0.
        /// </summary>
        private Task<string?> ApplySttInstancesAsync(int instances)
        {
            return ApplySttAsync(instances, 0);
        }

        private void SetStatus(string message)
        {
            // Goes through RunOnUi because the benchmark may report status from a thread other
            // than the UI thread.
            RunOnUi(() => StatusBox.Text = message);
        }
    }
}
