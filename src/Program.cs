/*
 * Starts the process as the Windows service when it has no arguments, or otherwise as one of three
 * console self-tests picked by the first argument; any further arguments are ignored. A self-test
 * runs only for an administrator, and its return value becomes the process exit code.
 */
using System;
using System.ServiceProcess;
using GarnoRio.Service;

namespace GarnoRio
{
    /// <summary>
    /// Entry point: with no argument the Windows service, else one of the console self-tests,
    /// which run elevated only.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                ServiceBase.Run(new VpnService());
                return 0;
            }

            // The argument is matched before elevation is checked, so an unknown argument fails
            // with exit code 1 even from an unelevated console.
            Func<int> selfTest;
            switch (args[0])
            {
                case "--selftest-vpn": selfTest = VpnSelfTest.Run; break;
                case "--selftest-net": selfTest = NetSelfTest.Apply; break;
                case "--selftest-net-clean": selfTest = NetSelfTest.Clean; break;
                default:
                    Console.Error.WriteLine("Unknown argument: " + args[0]);
                    return 1;
            }

            if (!AuthUtil.IsCurrentUserAdministrator())
            {
                Console.Error.WriteLine("Run " + args[0] + " from an elevated console (Run as administrator).");
                return 1;
            }
            return selfTest();
        }
    }
}
