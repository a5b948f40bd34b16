using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace GarnoRio.Service
{
    /// <summary>
    /// Creates and removes the all-user SSTP phonebook entry <c>GarnoRio</c> using
    /// PowerShell's <c>Add-VpnConnection -AllUserConnection</c>, and edits individual
    /// values of that entry in the all-user phonebook file.
    /// </summary>
    internal static class VpnEntryManager
    {
        /// <summary>
        /// Ensures the all-user SSTP entry exists. Does nothing if it already exists.
        /// </summary>
        public static void EnsureAllUserSstpEntry()
        {
            // The entry is created only when its section header is absent. A read failure counts
            // as absent, and -Force then lets the command overwrite.
            if (EntryExists())
                return;

            // Values are single-quoted because RunPowerShell wraps the whole command in double
            // quotes.
            string command =
                "Add-VpnConnection -Name 'GarnoRio' -ServerAddress 'vpn-gateway.example' " +
                "-TunnelType Sstp -AuthenticationMethod MSChapv2 -EncryptionLevel Optional " +
                "-SplitTunneling -AllUserConnection -Force";
            RunPowerShell(command);
        }

        /// <summary>
        /// Returns true if the all-user phonebook already has a GarnoRio entry.
        /// </summary>
        public static bool EntryExists()
        {
            try
            {
                string path = VpnEngine.AllUserPhoneBookPath;
                if (!File.Exists(path))
                    return false;

                string header = "[GarnoRio]";
                foreach (string line in File.ReadAllLines(path))
                {
                    // Only an exact section header line matches, ignoring case and surrounding
                    // spaces. A key value that happens to contain the name does not count.
                    if (line.Trim().Equals(header, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                VpnService.Log("Phonebook read failed, assuming entry missing: " + ex.Message, EventLogEntryType.Warning);
                return false;
            }
        }

        /// <summary>
        /// Removes the all-user phonebook entry GarnoRio.
        /// </summary>
        public static void RemoveAllUserSstpEntry()
        {
            if (!EntryExists())
                return;
            RunPowerShell("Remove-VpnConnection -Name 'GarnoRio' -AllUserConnection -Force");
        }

        /// <summary>
        /// Writes UseRasCredentials= into the all-user phonebook entry, which controls whether
        /// the current Windows user's credentials are used for the connection.
        /// </summary>
        public static void SetUseRasCredentials(bool useRasCredentials)
        {
            SetPhonebookValue("UseRasCredentials", useRasCredentials ? "1" : "0");
        }

        /// <summary>
        /// Writes IpDnsSuffix= into the all-user phonebook entry.
        /// </summary>
        public static void SetConnectionDnsSuffix(string suffix)
        {
            SetPhonebookValue("IpDnsSuffix", suffix ?? string.Empty);
        }

        /// <summary>
        /// Writes IpDnsAddress= into the all-user phonebook entry.
        /// </summary>
        public static void SetConnectionDnsAddress(string dnsServer)
        {
            SetPhonebookValue("IpDnsAddress", dnsServer ?? string.Empty);
        }

        /// <summary>
        /// Sets the GarnoRio adapter's preferred DNS server via Set-DnsClientServerAddress.
        /// An empty value resets to DHCP/automatic.
        /// </summary>
        public static void SetAdapterDnsAddress(string dnsServer)
        {
            IPAddress address = null;
            // Null or blank means reset to automatic. Text that does not parse as an IP address is
            // logged and leaves the adapter as it was.
            if (!string.IsNullOrWhiteSpace(dnsServer) && !IPAddress.TryParse(dnsServer.Trim(), out address))
            {
                VpnService.Log("Invalid DNS server address '" + dnsServer + "'; adapter DNS left unchanged.", EventLogEntryType.Warning);
                return;
            }

            string command = address == null
                ? "Set-DnsClientServerAddress -InterfaceAlias 'GarnoRio' -ResetServerAddresses"
                : "Set-DnsClientServerAddress -InterfaceAlias 'GarnoRio' -ServerAddresses '" + address + "'";
            RunPowerShell(command);
        }

        /// <summary>
        /// Rewrites one plain-text Key=Value line inside the [GarnoRio] section of the
        /// all-user phonebook, adding it to the section if missing.
        /// </summary>
        private static void SetPhonebookValue(string key, string value)
        {
            try
            {
                string path = VpnEngine.AllUserPhoneBookPath;
                // A missing phonebook is a silent no-op, not an error.
                if (!File.Exists(path))
                    return;

                string desiredLine = key + "=" + value;
                // The prefix includes "=", so "IpDnsAddress=" does not match a longer key such as
                // "IpDnsAddressX=".
                string prefix = key + "=";
                string header = "[GarnoRio]";
                string[] lines = File.ReadAllLines(path);
                // The capacity allows for the single line added when the key is missing.
                var output = new System.Collections.Generic.List<string>(lines.Length + 1);
                bool inSection = false;
                bool written = false;
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    bool isSectionHeader = trimmed.StartsWith("[") && trimmed.EndsWith("]");
                    if (isSectionHeader)
                    {
                        // We are leaving our section without having seen the key. The line is
                        // appended at the end of that section, before the next header.
                        if (inSection && !written)
                        {
                            output.Add(desiredLine);
                            written = true;
                        }
                        inSection = trimmed.Equals(header, StringComparison.OrdinalIgnoreCase);
                        output.Add(line);
                        continue;
                    }
                    if (inSection && trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // Every matching line in the section is replaced. Duplicates remain
                        // duplicates, each holding the new value.
                        output.Add(desiredLine);
                        written = true;
                        continue;
                    }
                    output.Add(line);
                }
                // Our section was the last one in the file, so the line goes at the end.
                if (inSection && !written)
                {
                    output.Add(desiredLine);
                    written = true;
                }
                // If there is no [GarnoRio] section, the file is left untouched and nothing is
                // logged.
                if (!written)
                    return;
                File.WriteAllLines(path, output);
                VpnService.Log("Set " + desiredLine + " on VPN entry.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                VpnService.Log("Failed to set " + key + ": " + ex.Message, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Runs a single PowerShell command, logs stdout/stderr and returns stdout.
        /// </summary>
        private static string RunPowerShell(string command)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + command + "\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var proc = Process.Start(psi))
            {
                // Stdout is read to the end before WaitForExit, so the process cannot block on a
                // full output pipe.
                string stdout = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                // The log level depends only on whether stderr has text. The exit code plays no
                // part.
                VpnService.Log("VPN entry cmdlet:" + Environment.NewLine + command +
                    Environment.NewLine + "out: " + stdout + Environment.NewLine + "err: " + stderr,
                    string.IsNullOrWhiteSpace(stderr) ? EventLogEntryType.Information : EventLogEntryType.Warning);
                return stdout ?? string.Empty;
            }
        }
    }
}
