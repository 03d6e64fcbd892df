using System;
using System.IO;
using System.Text.Json;

namespace ZalriNor.App
{
    /// <summary>
    /// Настройки приложения: JSON-файл в каталоге настроек; нет файла - значения по умолчанию.
    /// </summary>
    internal sealed class AppConfig
    {
        /// <summary>
        /// The trial record shares this folder.
        /// </summary>
        public static string ConfigDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalriNor");

        private static string FilePath => Path.Combine(ConfigDir, "config.json");

        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        public int Port { get; set; } = 5005;
        public string Language { get; set; } = Host.Localizer.BaseLanguageCode;
        public string Voice { get; set; } = Host.Localizer.AlternateLanguageCode;
        public int SampleRate { get; set; } = 48000;
        public int TtsStreams { get; set; } = 4;
        public bool StartServerOnLaunch { get; set; } = true;
        public string Theme { get; set; } = "";
        /// <summary>
        /// The default is the loopback address.
        /// </summary>
        public string BindAddress { get; set; } = "127.0.0.1";

        /// <summary>Unreadable or malformed file: defaults, with a warning in the log.</summary>
        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                Host.Logger.LogWarning("Настройки не прочитаны, взяты значения по умолчанию: " + ex.Message);
            }
            return new AppConfig();
        }

        public void Save()
        {
            // Creates the folder on first save. Write errors are not caught here and reach the
            // caller.
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
        }
    }
}
