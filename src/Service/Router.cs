/*
 * Adds and removes IPv4 routes for subnets given as CIDR strings, and finds interface indexes and
 * gateways. ParseCidr turns a CIDR into a native route row holding the network and mask; BuildRow
 * adds the interface, next hop, type, protocol and metric. EnsureRouteVia and RemoveRouteVia pass
 * that row straight to the create or delete call. RemoveRoute instead reads the whole forward
 * table and deletes each row with the same prefix. Nonzero native results become a Win32Exception
 * through Check, and no state is kept between calls.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace GarnoRio.Service
{
    /// <summary>
    /// IPv4 routes for the proxy subnets through the IP Helper API (iphlpapi.dll), and
    /// interface look-ups through System.Net.NetworkInformation.
    /// </summary>
    internal static class Router
    {
        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// CreateIpForwardEntry returns this code for a route that already exists, and
        /// EnsureRouteVia treats it as success.
        /// </summary>
        private const int ERROR_OBJECT_ALREADY_EXISTS = 5010;

        private const uint MIB_IPROUTE_TYPE_DIRECT = 3;
        private const uint MIB_IPROUTE_TYPE_INDIRECT = 4;
        private const uint MIB_IPPROTO_NETMGMT = 3;

        /// <summary>Route metric; Windows wants it no lower than the interface metric.</summary>
        private const uint RouteMetric = 100;

        /// <summary>
        /// The fields must keep this order to match the native row: 14 uints, or 56 bytes, which
        /// RemoveRoute also uses as the stride when it walks the table.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPFORWARDROW
        {
            public uint dwForwardDest;
            public uint dwForwardMask;
            public uint dwForwardPolicy;
            public uint dwForwardNextHop;
            public uint dwForwardIfIndex;
            public uint dwForwardType;
            public uint dwForwardProto;
            public uint dwForwardAge;
            public uint dwForwardNextHopAS;
            public uint dwForwardMetric1;
            public uint dwForwardMetric2;
            public uint dwForwardMetric3;
            public uint dwForwardMetric4;
            public uint dwForwardMetric5;
        }

        [DllImport("iphlpapi.dll")]
        private static extern int GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex);

        [DllImport("iphlpapi.dll")]
        private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        [DllImport("iphlpapi.dll")]
        private static extern int CreateIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        [DllImport("iphlpapi.dll")]
        private static extern int DeleteIpForwardEntry(ref MIB_IPFORWARDROW pRoute);

        /// <summary>
        /// The CIDRs of a RouteCidr setting, separated by commas, semicolons or white space.
        /// </summary>
        public static string[] SplitCidrs(string routeCidr)
        {
            if (string.IsNullOrWhiteSpace(routeCidr)) return new string[0];
            return routeCidr.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The index of the interface that Windows would use for the CIDR's network.</summary>
        public static uint GetBestInterfaceIndex(string cidr)
        {
            uint ifIndex;
            Check(GetBestInterface(ParseCidr(cidr).dwForwardDest, out ifIndex));
            return ifIndex;
        }

        /// <summary>The first IPv4 gateway of the interface, or null.</summary>
        public static IPAddress GetInterfaceGateway(uint ifIndex)
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters without IPv4 give a null index, and a null never equals ifIndex, so
                // they are skipped.
                if (GetIPv4Index(adapter) != ifIndex) continue;
                foreach (GatewayIPAddressInformation gateway in adapter.GetIPProperties().GatewayAddresses)
                {
                    if (gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any))
                    {
                        return gateway.Address;
                    }
                }
            }
            return null;
        }

        /// <summary>The IPv4 interface index of the adapter with that name, or null.</summary>
        public static uint? GetInterfaceIndexByName(string name)
        {
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            // The first case-insensitive name match wins; an adapter without IPv4 also yields
            // null.
            return adapter == null ? null : GetIPv4Index(adapter);
        }

        /// <summary>Adds an on-link route on the interface; an identical route is left alone.</summary>
        public static void EnsureRoute(string cidr, uint ifIndex)
        {
            EnsureRouteVia(cidr, ifIndex, null);
        }

        /// <summary>Adds a route through the gateway; an identical route is left alone.</summary>
        public static void EnsureRouteVia(string cidr, uint ifIndex, IPAddress gateway)
        {
            MIB_IPFORWARDROW row = BuildRow(cidr, ifIndex, gateway);
            int result = CreateIpForwardEntry(ref row);
            // Any other nonzero code throws.
            if (result != ERROR_OBJECT_ALREADY_EXISTS) Check(result);
        }

        /// <summary>Removes the route through the gateway (null: the on-link one).</summary>
        public static void RemoveRouteVia(string cidr, uint ifIndex, IPAddress gateway)
        {
            MIB_IPFORWARDROW row = BuildRow(cidr, ifIndex, gateway);
            // Unlike EnsureRouteVia, no error code is tolerated here; any nonzero result throws.
            Check(DeleteIpForwardEntry(ref row));
        }

        /// <summary>Removes every route to the CIDR's prefix, on whatever interface.</summary>
        public static void RemoveRoute(string cidr)
        {
            MIB_IPFORWARDROW prefix = ParseCidr(cidr);
            int size = 0;
            // A first call with no buffer and size 0 is expected to fail with
            // ERROR_INSUFFICIENT_BUFFER and set size to the bytes needed; any other error throws.
            int result = GetIpForwardTable(IntPtr.Zero, ref size, false);
            if (result != ERROR_INSUFFICIENT_BUFFER) Check(result);

            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                Check(GetIpForwardTable(table, ref size, false));
                // The native table starts with a 4-byte row count, and the rows follow it, so row
                // i sits at offset 4 + i * 56.
                int count = Marshal.ReadInt32(table);
                int rowSize = Marshal.SizeOf(typeof(MIB_IPFORWARDROW));
                for (int i = 0; i < count; i++)
                {
                    var row = (MIB_IPFORWARDROW)Marshal.PtrToStructure(table + 4 + i * rowSize, typeof(MIB_IPFORWARDROW));
                    if (row.dwForwardDest == prefix.dwForwardDest && row.dwForwardMask == prefix.dwForwardMask)
                    {
                        // The rows are read from a local copy, so deleting one does not shift the
                        // ones still to come. A failed delete throws and leaves the earlier
                        // deletions in place, while finally still frees the buffer.
                        Check(DeleteIpForwardEntry(ref row));
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }

        private static MIB_IPFORWARDROW BuildRow(string cidr, uint ifIndex, IPAddress gateway)
        {
            MIB_IPFORWARDROW row = ParseCidr(cidr);
            row.dwForwardIfIndex = ifIndex;
            // Next hop 0 together with the direct type makes an on-link route; a gateway gives an
            // indirect one.
            row.dwForwardNextHop = gateway == null ? 0 : ToUInt32(gateway);
            row.dwForwardType = gateway == null ? MIB_IPROUTE_TYPE_DIRECT : MIB_IPROUTE_TYPE_INDIRECT;
            // NETMGMT marks the route as a static, managed one; all other metrics stay 0.
            row.dwForwardProto = MIB_IPPROTO_NETMGMT;
            row.dwForwardMetric1 = RouteMetric;
            return row;
        }

        /// <summary>
        /// A row holding the CIDR's network and mask (network byte order); throws a
        /// FormatException naming it when it isn't a.b.c.d/0-32.
        /// </summary>
        private static MIB_IPFORWARDROW ParseCidr(string cidr)
        {
            // A null CIDR becomes an empty string, so it fails the format check below instead of
            // throwing NullReferenceException.
            string[] parts = (cidr ?? string.Empty).Split('/');
            IPAddress address;
            int bits;
            // The four-part check is needed because IPAddress.TryParse also accepts short forms
            // such as "10.1", and the family check rejects IPv6.
            if (parts.Length != 2 || parts[0].Split('.').Length != 4
                || !IPAddress.TryParse(parts[0], out address) || address.AddressFamily != AddressFamily.InterNetwork
                || !int.TryParse(parts[1], out bits) || bits < 0 || bits > 32)
            {
                throw new FormatException("Not an IPv4 CIDR (a.b.c.d/0-32): '" + cidr + "'.");
            }
            // For 24 bits, -1 << 8 is 0xFFFFFF00, and network order stores it as bytes
            // 255.255.255.0. Zero bits is special-cased because C# masks the shift count to 5
            // bits, so -1 << 32 would stay all ones.
            uint mask = (uint)IPAddress.HostToNetworkOrder(bits == 0 ? 0 : -1 << (32 - bits));
            return new MIB_IPFORWARDROW { dwForwardDest = ToUInt32(address) & mask, dwForwardMask = mask };
        }

        private static uint ToUInt32(IPAddress address)
        {
            // The address bytes stay in network order and are reinterpreted as a uint with no
            // swapping, the same layout as the mask.
            return BitConverter.ToUInt32(address.GetAddressBytes(), 0);
        }

        private static uint? GetIPv4Index(NetworkInterface adapter)
        {
            if (!adapter.Supports(NetworkInterfaceComponent.IPv4)) return null;
            return (uint)adapter.GetIPProperties().GetIPv4Properties().Index;
        }

        private static void Check(int result)
        {
            if (result != NO_ERROR) throw new Win32Exception(result);
        }
    }
}
