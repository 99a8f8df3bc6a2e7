using System;
using System.Globalization;
using Microsoft.Win32;

namespace VideoChrome.Utilities
{
    /// <summary>
    /// The trial, kept for the current user under HKCU\Software\VideoChrome: it runs for TrialDays
    /// from the first start.
    /// </summary>
    public static class Licensing
    {
        public const int TrialDays = 30;
        private const string KeyPath = @"Software\VideoChrome";
        private const string FirstUse = "FirstUse";
        private const string LastUse = "LastUse";

        /// <summary>
        /// When the trial began; the first call records the first start.
        /// </summary>
        public static DateTime GetTrialStart()
        {
            return ReadTime(FirstUse) ?? WriteTime(FirstUse);
        }

        /// <summary>
        /// True once the trial has run out, or when the clock reads earlier than the last recorded use.
        /// </summary>
        public static bool IsLicenseExpired()
        {
            var trialStart = GetTrialStart();
            var now = DateTime.UtcNow;
            return now > trialStart.AddDays(TrialDays) || now < (ReadTime(LastUse) ?? trialStart);
        }

        public static void UpdateLastTime()
        {
            WriteTime(LastUse);
        }

        private static DateTime? ReadTime(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                var ticks = key?.GetValue(name) as string;
                return ticks == null ? (DateTime?)null : new DateTime(long.Parse(ticks, CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }
        }

        private static DateTime WriteTime(string name)
        {
            var now = DateTime.UtcNow;
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(name, now.Ticks.ToString(CultureInfo.InvariantCulture));
            }

            return now;
        }
    }
}
