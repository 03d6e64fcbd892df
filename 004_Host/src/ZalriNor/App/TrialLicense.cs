using System;
using System.Globalization;
using System.IO;

namespace ZalriNor.App
{
    /// <summary>
    /// Пробный период: 30 дней от первого запуска, дата которого записывается в каталог настроек.
    /// Часы, переведённые назад от этой даты, период не продлевают: он считается истёкшим.
    /// </summary>
    internal static class TrialLicense
    {
        public const int TrialDays = 30;

        private static string FilePath => Path.Combine(AppConfig.ConfigDir, "trial");

        private static DateTime ReadOrRecordFirstStart()
        {
            // A record that exists but can't be read counts as expired and is left as it is.
            if (File.Exists(FilePath))
            {
                try
                {
                    if (DateTime.TryParse(File.ReadAllText(FilePath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var recorded))
                        return recorded;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                return DateTime.MinValue;
            }
            // Only a missing record starts the trial now and is written down.
            var now = DateTime.UtcNow;
            Directory.CreateDirectory(AppConfig.ConfigDir);
            File.WriteAllText(FilePath, now.ToString("O", CultureInfo.InvariantCulture));
            return now;
        }

        /// <summary>Whole days left, rounded up; 0 once expired.</summary>
        public static int GetDaysLeft()
        {
            var start = ReadOrRecordFirstStart();
            var now = DateTime.UtcNow;
            if (now < start) return 0;
            var left = start.AddDays(TrialDays) - now;
            return left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalDays);
        }

        public static bool IsExpired() => GetDaysLeft() == 0;

        public static bool IsFinalWeek() => GetDaysLeft() <= 7;

        public static bool IsExpiringSoon() => GetDaysLeft() <= 3;

        public static string Notice => GetDaysLeft() switch
        {
            0 => "Пробный период истёк: синтез речи и серверы недоступны",
            var left => $"Пробный период: осталось дней {left} из {TrialDays}",
        };
    }
}
