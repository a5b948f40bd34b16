/*
 * Applies the configured networking state for the GarnoRio connection in a fixed order: routes,
 * then the NRPT rule, then adapter DNS. Each step runs in its own try, so one failure is logged
 * and the later steps still run. RemoveNetworking undoes the routes and the NRPT rule.
 */
using System;

namespace GarnoRio.Service
{
    /// <summary>
    /// Ensures the phonebook entry exists and applies or removes the networking
    /// configuration (routes, NRPT rule, adapter DNS) for the GarnoRio connection.
    /// </summary>
    internal static class SelfHeal
    {
        /// <summary>
        /// Ensures the all-user VPN phonebook entry exists.
        /// </summary>
        public static void EnsureEntry()
        {
            VpnEntryManager.EnsureAllUserSstpEntry();
        }

        /// <summary>
        /// Installs/refreshes the GarnoRio routes, NRPT rule, and preferred adapter DNS.
        /// </summary>
        public static void ApplyNetworking(MachineConfig config)
        {
            // A null config changes nothing here, whereas RemoveNetworking still removes the NRPT
            // rule.
            if (config == null) return;
            var cidrs = Router.SplitCidrs(config.RouteCidr);
            if (cidrs.Length > 0)
            {
                // Routes need the adapter's interface index. If no adapter is found, the routes
                // are skipped, but the DNS steps below still run.
                var ifIndex = Router.GetInterfaceIndexByName("GarnoRio");
                if (ifIndex.HasValue)
                {
                    foreach (var cidr in cidrs)
                    {
                        // Each CIDR is tried separately, so one bad route does not stop the rest.
                        try { Router.EnsureRoute(cidr, ifIndex.Value); }
                        catch (Exception ex)
                        {
                            VpnService.Log("Route apply failed for " + cidr + ": " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
                        }
                    }
                }
                else
                {
                    VpnService.Log("VPN adapter 'GarnoRio' not found; routes not added.", System.Diagnostics.EventLogEntryType.Warning);
                }
            }

            // If the suffix or the server is blank, Apply removes the rule instead of writing it.
            try { NrptManager.Apply(config.DnsSuffix, config.DnsServer); }
            catch (Exception ex)
            {
                VpnService.Log("NRPT apply failed: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }

            // A blank DnsServer resets the adapter to automatic DNS; a value that is not an IP
            // address is logged and the adapter is left unchanged.
            try { VpnEntryManager.SetAdapterDnsAddress(config.DnsServer); }
            catch (Exception ex)
            {
                VpnService.Log("Adapter DNS override failed: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Removes the configured routes and the NRPT rule.
        /// </summary>
        public static void RemoveNetworking(MachineConfig config)
        {
            if (config != null)
            {
                foreach (var cidr in Router.SplitCidrs(config.RouteCidr))
                {
                    try { Router.RemoveRoute(cidr); }
                    catch (Exception ex)
                    {
                        VpnService.Log("Route removal failed for " + cidr + ": " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
                    }
                }
            }

            // This runs even when config is null, so the NRPT rule is always cleared.
            try { NrptManager.Remove(); }
            catch (Exception ex)
            {
                VpnService.Log("NRPT removal failed: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
        }
    }
}
