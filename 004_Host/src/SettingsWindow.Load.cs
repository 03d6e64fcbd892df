using System.Linq;

namespace Host
{
    public partial class SettingsWindow
    {
        /// <summary>Частоты, которые принимает голосовая модель.</summary>
        private static readonly string[] SampleRates = ["8000", "24000", "48000"];

        /// <summary>
        /// Fills every page from the app config and the recognition config; isLoading keeps the
        /// handlers from treating the filling as user changes.
        /// </summary>
        private void LoadSettings()
        {
            isLoading = true;
            try
            {
                // The recognition config is reread on every load, so unsaved edits in its boxes
                // are replaced.
                sttConfig = ConfigStore.LoadConfig();
                voices = host.GetSpeechService().GetInstalledVoices().ToArray();
                StartServerCheck.IsChecked = config.StartServerOnLaunch;
                AutoStartCheck.IsChecked = AutoStart.IsEnabled();
                ThemeCombo.ItemsSource = ThemeManager.Themes;
                ThemeCombo.SelectedItem = ThemeManager.Themes.FirstOrDefault(IsCurrentTheme) ?? ThemeManager.Themes[0];
                PortBox.Text = config.Port.ToString();
                TtsStreamsBox.Text = config.TtsStreams.ToString();
                SampleRateCombo.ItemsSource = SampleRates;
                // A saved rate that is not in the list selects the last entry, 48000.
                SampleRateCombo.SelectedItem = SampleRates.FirstOrDefault(rate => rate == config.SampleRate.ToString()) ?? SampleRates[^1];
                // Both selections are cleared first so that FillLanguages and FillVoices start
                // from the saved config values instead of the old selection, and no old voice gets
                // remembered.
                LanguageCombo.SelectedItem = null;
                VoiceCombo.SelectedItem = null;
                FillLanguages();
                FillVoices();
                SttPortBox.Text = sttConfig.Port.ToString();
                SttMaxStreamsBox.Text = sttConfig.MaxStreams.ToString();
                SttModelInstancesBox.Text = sttConfig.ModelInstances.ToString();
            }
            finally
            {
                isLoading = false;
            }
            // This runs after isLoading is cleared, so the dirty flag is computed once for the
            // loaded values.
            UpdateDirtyState();
        }
    }
}
