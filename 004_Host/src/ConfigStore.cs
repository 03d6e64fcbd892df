/*
 * Reads the STT configuration from a file in the app config directory, first creating that file
 * from the default config when it is missing and the default exists. Any exception while copying
 * or loading is logged as a warning, and a new SttConfig is returned.
 */
using System;
using System.IO;
using ZalriNor.App;
using QualeVo.Core;

namespace Host;

internal static class ConfigStore
{
    public static string ConfigFilePath => Path.Combine(AppConfig.ConfigDir, "spchcfg_stt.json");

    public static SttConfig LoadConfig()
    {
        try
        {
            // An existing file is never overwritten; the copy is made only while the file is
            // absent.
            if (!File.Exists(ConfigFilePath) && File.Exists(QualeVo.Core.SttConfig.DefaultPath))
            {
                Directory.CreateDirectory(AppConfig.ConfigDir);
                File.Copy(QualeVo.Core.SttConfig.DefaultPath, ConfigFilePath);
                Logger.LogInfo("Скопирован базовый STT конфиг: " + QualeVo.Core.SttConfig.DefaultPath);
            }

            return QualeVo.Core.SttConfig.Load(ConfigFilePath, out _);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Ошибка чтения STT конфига: " + ex.Message + Localization.StringTable.GetString14());
            return new SttConfig();
        }
    }
}
