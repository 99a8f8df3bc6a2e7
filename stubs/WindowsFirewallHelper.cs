// Stand-in for WindowsFirewallHelper, which is not served here, and for the Windows firewall, which
// is not on this machine. Rules are kept in WindowsFirewallHelper/rules.txt in the user's
// application-data folder, one line a rule, so that a rule one program adds is found by the others.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace WindowsFirewallHelper
{
    /// <summary>
    /// Keeps firewall rules as tab-separated lines in a file: every new FirewallRules reads all
    /// lines back into memory, and each rule inserted into one appends a single line.
    /// </summary>
    [Flags]
    public enum FirewallProfiles
    {
        Domain = 1,
        Private = 2,
        Public = 4
    }

    public enum FirewallAction
    {
        Block,
        Allow
    }

    public enum FirewallDirection
    {
        Inbound,
        Outbound
    }

    public enum FirewallProtocol
    {
        Any,
        TCP,
        UDP
    }

    public class FirewallRule
    {
        public string Name { get; set; }
        public FirewallProfiles Profiles { get; set; }
        public FirewallAction Action { get; set; }
        public FirewallDirection Direction { get; set; }
        public FirewallProtocol Protocol { get; set; }
        public ushort[] LocalPorts { get; set; }
    }

    public class FirewallRules : Collection<FirewallRule>
    {
        private static string RulesFile
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WindowsFirewallHelper");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "rules.txt");
            }
        }

        public FirewallRules()
        {
            if (!File.Exists(RulesFile))
                return;

            foreach (var fields in File.ReadAllLines(RulesFile).Select(x => x.Split('\t')))
            {
                Items.Add(new FirewallRule
                {
                    Name = fields[0],
                    Profiles = (FirewallProfiles)Enum.Parse(typeof(FirewallProfiles), fields[1]),
                    Action = (FirewallAction)Enum.Parse(typeof(FirewallAction), fields[2]),
                    Direction = (FirewallDirection)Enum.Parse(typeof(FirewallDirection), fields[3]),
                    Protocol = (FirewallProtocol)Enum.Parse(typeof(FirewallProtocol), fields[4]),
                    LocalPorts = fields[5].Split(',').Select(ushort.Parse).ToArray()
                });
            }
        }

        /// <summary>
        /// Only inserts reach the file, so removing a rule from the collection changes just this
        /// in-memory copy, unlike the real library, which deletes the rule from the Windows
        /// firewall.
        /// </summary>
        protected override void InsertItem(int index, FirewallRule rule)
        {
            base.InsertItem(index, rule);
            File.AppendAllText(RulesFile, string.Join("\t", rule.Name, rule.Profiles, rule.Action, rule.Direction,
                rule.Protocol, string.Join(",", rule.LocalPorts)) + Environment.NewLine);
        }
    }

    public class FirewallManager
    {
        public static FirewallManager Instance { get; } = new FirewallManager();

        /// <summary>
        /// Read anew on every call, so rules added by another process are seen.
        /// </summary>
        public FirewallRules Rules
        {
            get { return new FirewallRules(); }
        }

        public FirewallRule CreatePortRule(FirewallProfiles profiles, string name, FirewallAction action, ushort port, FirewallProtocol protocol)
        {
            return new FirewallRule
            {
                Name = name,
                Profiles = profiles,
                Action = action,
                Protocol = protocol,
                LocalPorts = new[] { port }
            };
        }
    }
}
