/*
 * Loads and saves the machine-wide VPN settings as JSON in a shared data folder. Load returns the
 * all-empty Defaults when the file is missing, unreadable or deserializes to null. Save first
 * calls EnsureDirectory and then writes the whole file. EnsureDirectory creates the folder and
 * gives it an explicit access list only on the first creation. Failures in Load and in the folder
 * ACL step are logged as warnings and swallowed, but write failures in Save reach the caller.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GarnoRio.Service
{
    /// <summary>
    /// DataContract for %PROGRAMDATA%\RALNONO\VPN\config.json. Empty strings mean "not configured".
    /// </summary>
    [DataContract]
    internal sealed class MachineConfig
    {
        /// <summary>
        /// SelfHeal splits this value into CIDRs and adds a route for each on the GarnoRio adapter.
        /// </summary>
        [DataMember] public string RouteCidr { get; set; }
        /// <summary>
        /// Used for the NRPT rule together with DnsSuffix, and also set as the GarnoRio adapter's
        /// DNS server.
        /// </summary>
        [DataMember] public string DnsServer { get; set; }
        /// <summary>
        /// The NRPT rule is written only when both this and DnsServer are non-blank; otherwise the
        /// rule is removed.
        /// </summary>
        [DataMember] public string DnsSuffix { get; set; }
        [DataMember] public bool UseWindowsCredentialsForResources { get; set; }
    }

    /// <summary>
    /// Reads and writes the machine config file via a [DataContract] + DataContractJsonSerializer.
    /// </summary>
    internal static class MachineConfigStore
    {
        /// <summary>
        /// Directory that holds the machine config file.
        /// </summary>
        public static string ConfigDirectory
        {
            get
            {
                // This is recomputed on every access, and ConfigPath builds on it.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RALNONO", "VPN");
            }
        }

        /// <summary>
        /// Full path to config.json.
        /// </summary>
        public static string ConfigPath
        {
            get { return Path.Combine(ConfigDirectory, "config.json"); }
        }

        /// <summary>
        /// Reads config.json or returns defaults if missing/corrupt.
        /// </summary>
        public static MachineConfig Load()
        {
            try
            {
                // A missing file is not logged; it simply falls through to Defaults.
                if (File.Exists(ConfigPath))
                {
                    using (var fs = File.OpenRead(ConfigPath))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(MachineConfig));
                        // A JSON null deserializes to null and falls through to Defaults. Members
                        // absent from the JSON stay null rather than empty, because the serializer
                        // does not run initializers.
                        var cfg = serializer.ReadObject(fs) as MachineConfig;
                        if (cfg != null) return cfg;
                    }
                }
            }
            catch (Exception ex)
            {
                VpnService.Log("Config load failed, using defaults: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
            return Defaults();
        }

        /// <summary>
        /// Writes config.json, creating the folder and restricting ACLs if needed.
        /// </summary>
        public static void Save(MachineConfig config)
        {
            EnsureDirectory();
            // The object is serialized fully in memory first, so a serialization error throws
            // before the existing config.json is overwritten.
            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(MachineConfig));
                serializer.WriteObject(ms, config);
                File.WriteAllBytes(ConfigPath, ms.ToArray());
            }
        }

        /// <summary>
        /// Returns the default (all-empty) configuration.
        /// </summary>
        private static MachineConfig Defaults()
        {
            return new MachineConfig
            {
                RouteCidr = string.Empty,
                DnsServer = string.Empty,
                DnsSuffix = string.Empty,
                UseWindowsCredentialsForResources = false
            };
        }

        /// <summary>
        /// Creates the config directory if needed and restricts ACLs to
        /// Administrators and SYSTEM (full control) and authenticated users (read).
        /// </summary>
        private static void EnsureDirectory()
        {
            // An existing folder is returned untouched, so the ACL below is applied only when this
            // call creates the folder.
            if (Directory.Exists(ConfigDirectory)) return;
            var di = Directory.CreateDirectory(ConfigDirectory);
            try
            {
                var sec = new DirectorySecurity();
                // Blocks inheritance and discards inherited rules, so only the three rules added
                // below grant access.
                sec.SetAccessRuleProtection(true, false);
                var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var users  = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                sec.AddAccessRule(new FileSystemAccessRule(
                    admins, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                sec.AddAccessRule(new FileSystemAccessRule(
                    system, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                sec.AddAccessRule(new FileSystemAccessRule(
                    users, FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                di.SetAccessControl(sec);
            }
            catch (Exception ex)
            {
                // The folder still exists with its inherited permissions, and Save goes on to
                // write the file.
                VpnService.Log("Could not set config folder ACL: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
        }
    }
}
