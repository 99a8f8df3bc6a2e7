using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VideoChrome.WebService;
using WindowsFirewallHelper;
using Xunit;

namespace VideoChrome.Tests
{
    /// <summary>
    /// The console's firewall rule and reservation land in a new application-data folder
    /// (XDG_CONFIG_HOME), with stubs/ on PATH for netsh.exe.
    /// </summary>
    public class ConsoleTests : IDisposable
    {
        /// <summary>
        /// Found relative to the test binaries' folder, four levels up.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        private readonly string _applicationData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public ConsoleTests()
        {
            // The colon is the Unix PATH separator; the stubs folder comes first so its netsh.exe
            // is found before any other.
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + _path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _applicationData);
        }

        private string[] Read(string file)
        {
            return File.ReadAllLines(Path.Combine(_applicationData, "WindowsFirewallHelper", file));
        }

        [Fact]
        public void ConsoleAddsTheRuleOnceAndReservesTheAddress()
        {
            // Two runs, and the single expected lines below, show that a second start adds neither
            // a second rule nor a second reservation.
            for (var run = 0; run < 2; run++)
            {
                Service.Run("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VideoChromeConsole.exe"));
            }

            Assert.Equal(new[] { "VideoChrome\tDomain, Private, Public\tAllow\tInbound\tTCP\t22114" }, Read("rules.txt"));
            Assert.Equal(new[] { $"url={NetworkHelper.GetVideoChromeAddress()} user={Environment.UserName}" }, Read("urlacl.txt"));
        }

        [Fact]
        public void WindowStartsTheConsoleAndThenFindsTheRule()
        {
            Assert.True(NetworkHelper.StartVideoChromeConsole());

            // The rule can be seen here because Rules reads the rules file again on every access.
            Assert.Contains(FirewallManager.Instance.Rules, x => x.Name == "VideoChrome" && x.LocalPorts.Contains((ushort)22114));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            // The folder exists only if something was written to it.
            if (Directory.Exists(_applicationData))
            {
                Directory.Delete(_applicationData, true);
            }
        }
    }
}
