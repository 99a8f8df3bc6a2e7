/*
 * Opens the VideoChrome port in Windows Firewall and reserves the VideoChrome HTTP address for the
 * current Windows account. Main runs one step: it adds an inbound TCP allow rule unless a matching
 * rule exists, then starts netsh to add a URL reservation for this user.
 */
using VideoChrome.WebService;
using WindowsFirewallHelper;
using System.Linq;
using System.Diagnostics;
using System.Security.Principal;
using System;

namespace VideoChrome.Console
{
    class Program
    {
        private const string appName = "VideoChrome";
        private const ushort port = NetworkHelper.Port;

        static void Main(string[] args)
        {

            CreateRuleIfNecessary();
        }

        private static void CreateRuleIfNecessary()
        {
            // A rule counts as present only if both its name and its local ports match, so
            // rerunning adds no duplicate.
            if (!FirewallManager.Instance.Rules.Any(x => x.Name == appName && x.LocalPorts.ToList().Contains(port)))
            {
                var rule = FirewallManager.Instance.CreatePortRule(
                                FirewallProfiles.Domain
                                | FirewallProfiles.Private
                                | FirewallProfiles.Public,
                            appName,
                            FirewallAction.Allow,
                            port,
                            FirewallProtocol.Any);

                // The rule is created with any protocol, then set to inbound TCP on this one port
                // before it is added.
                rule.Direction = FirewallDirection.Inbound;
                rule.Protocol = FirewallProtocol.TCP;
                rule.LocalPorts = new ushort[] { port };

                FirewallManager.Instance.Rules.Add(rule);
            }

            var websharingAddress = NetworkHelper.GetVideoChromeAddress();
            
              var accountName = WindowsIdentity.GetCurrent().Name;

            Process netsh = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.FileName = "netsh.exe";
            info.Arguments = string.Format("http add urlacl url=\"{0}\" user=\"{1}\"",
                websharingAddress, accountName);
            info.Verb = "runas";
            netsh.StartInfo = info;
            // Main starts netsh and returns without waiting for it to exit.
            netsh.Start();
        }
    }
}
