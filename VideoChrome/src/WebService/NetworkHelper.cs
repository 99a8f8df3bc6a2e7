using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VideoChrome.WebService
{
    public static class NetworkHelper
    {
        /// <summary>
        /// The port that the console program's firewall rule opens.
        /// </summary>
        public const int Port = 22114;

        /// <summary>
        /// This machine's IPv4 LAN address, or the address that the VIDEOCHROME_IP setting names.
        /// </summary>
        public static string GetLocalIPAddress()
        {
            var setting = Environment.GetEnvironmentVariable("VIDEOCHROME_IP");
            if (!string.IsNullOrEmpty(setting))
                return setting;

            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .First(x => x.Address.AddressFamily == AddressFamily.InterNetwork)
                .Address.ToString();
        }

        public static string GetVideoChromeAddress()
        {
            return $"http://{GetLocalIPAddress()}:{Port}/";
        }

        /// <summary>
        /// Where the web service serves the file of that name: what the device fetches.
        /// </summary>
        public static string GetNetworkPath(string fileName)
        {
            return GetVideoChromeAddress() + Uri.EscapeDataString(fileName);
        }

        /// <summary>
        /// Runs VideoChromeConsole.exe from the program's folder elevated, and waits for it. Returns
        /// false when it fails or the elevation is refused.
        /// </summary>
        public static bool StartVideoChromeConsole()
        {
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VideoChromeConsole.exe"))
            {
                Verb = "runas",
                UseShellExecute = true
            };

            try
            {
                using (var console = Process.Start(info))
                {
                    console.WaitForExit();
                    return console.ExitCode == 0;
                }
            }
            catch (Win32Exception)
            {
                return false;
            }
        }
    }
}
