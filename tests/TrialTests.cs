/*
 * These tests check how a track's network path is escaped and how the Licensing trial works, using
 * the current user's registry key Software\VideoChrome, with FirstUse and LastUse written directly
 * to set times in the past or the future.
 */
using System;
using Microsoft.Win32;
using VideoChrome.Utilities;
using VideoChrome.ViewModels;
using Xunit;

namespace VideoChrome.Tests
{
    public class TrialTests
    {
        private const string KeyPath = @"Software\VideoChrome";

        private static void RecordUse(string name, DateTime time)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                // Written as DateTime.Ticks in decimal text, the form these tests expect Licensing
                // to read.
                key.SetValue(name, time.Ticks.ToString());
            }
        }

        [Fact]
        public void NetworkPathEscapesTheFileName()
        {
            Environment.SetEnvironmentVariable("VIDEOCHROME_IP", "127.0.0.1");
            // The folder is dropped, the space becomes %20 and # becomes %23, after the address on
            // port 22114.
            Assert.Equal("http://127.0.0.1:22114/my%20holiday%20%231.mp4", new TrackViewModel("/videos/my holiday #1.mp4").NetworkPath);
        }

        [Fact]
        public void TrialRunsFromTheFirstUse()
        {
            // With false, a missing key raises no error, so the trial starts fresh from this run.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);

            Assert.False(Licensing.IsLicenseExpired());
            Assert.InRange(Licensing.GetTrialStart(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);

            Licensing.UpdateLastTime();
            Assert.False(Licensing.IsLicenseExpired());
        }

        [Fact]
        public void TrialExpiresAfter30DaysOrWhenTheClockGoesBack()
        {
            // FirstUse 31 days back exceeds the 30-day trial, even with a normal LastUse.
            RecordUse("FirstUse", DateTime.UtcNow.AddDays(-31));
            RecordUse("LastUse", DateTime.UtcNow.AddDays(-1));
            Assert.True(Licensing.IsLicenseExpired());

            // At 29 days back, and with LastUse still one day back, the trial holds.
            RecordUse("FirstUse", DateTime.UtcNow.AddDays(-29));
            Assert.False(Licensing.IsLicenseExpired());

            // LastUse an hour ahead of now reads as the clock having gone back, which expires the
            // trial.
            RecordUse("LastUse", DateTime.UtcNow.AddHours(1));
            Assert.True(Licensing.IsLicenseExpired());
        }
    }
}
