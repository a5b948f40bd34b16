using System;
using Microsoft.Win32;

namespace GarnoRio.Service
{
    /// <summary>
    /// Writes / removes a Name Resolution Policy Table rule for the configured DNS suffix
    /// through the DnsCache policy registry keys.
    /// </summary>
    internal static class NrptManager
    {
        /// <summary>
        /// This is the fixed subkey for our single rule, so Apply overwrites it in place and Remove
        /// deletes only it.
        /// </summary>
        private const string RuleKeyPath = PolicyConfigPath + @"\{A05C9E11-7C3A-4D2B-9F6E-AC5C1D0F0001}";

        private const string PolicyConfigPath = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig";

        /// <summary>
        /// Creates/overwrites the NRPT rule. Both a suffix and a DNS server are required;
        /// otherwise the rule is removed.
        /// </summary>
        public static void Apply(string dnsSuffix, string dnsServer)
        {
            // A half-configured pair (suffix without server, or the reverse) removes any earlier
            // rule instead of leaving a stale one.
            if (string.IsNullOrWhiteSpace(dnsSuffix) || string.IsNullOrWhiteSpace(dnsServer))
            {
                Remove();
                return;
            }

            // The rule name must begin with a dot. For example, "corp.local" becomes
            // ".corp.local", and ".corp.local" is kept as is.
            var suffix = dnsSuffix.StartsWith(".") ? dnsSuffix : "." + dnsSuffix;

            // CreateSubKey opens the key if it already exists, so repeated Apply calls rewrite the
            // same values.
            using (var key = Registry.LocalMachine.CreateSubKey(RuleKeyPath))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Could not create NRPT rule key.");
                }
                key.SetValue("Version", 1, RegistryValueKind.DWord);
                key.SetValue("Name", new[] { suffix }, RegistryValueKind.MultiString);
                key.SetValue("GenericDNSServers", dnsServer, RegistryValueKind.String);
                // 0x8 = Use DNS server (standard rule)
                key.SetValue("ConfigOptions", 8, RegistryValueKind.DWord);
                key.SetValue("DisplayName", "RALNONO Cloud VPN", RegistryValueKind.String);
            }
            VpnService.Log("NRPT rule applied: " + suffix + " -> " + dnsServer + ".", System.Diagnostics.EventLogEntryType.Information);
        }

        /// <summary>
        /// Removes the NRPT rule if it exists.
        /// </summary>
        public static void Remove()
        {
            try
            {
                // Passing false means a missing key is not an error. Other failures are only
                // logged, so Remove never throws.
                Registry.LocalMachine.DeleteSubKeyTree(RuleKeyPath, false);
                VpnService.Log("NRPT rule removed.", System.Diagnostics.EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                VpnService.Log("NRPT rule removal failed: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
        }
    }
}
