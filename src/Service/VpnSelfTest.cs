using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GarnoRio.Service
{
    /// <summary>
    /// Console validation of <see cref="VpnEngine"/>: Connect / Disconnect / IsConnected
    /// through DotRas, printing the connection state after each step. Prompts for credentials
    /// at the console so the password is never echoed.
    /// </summary>
    internal static class VpnSelfTest
    {
        /// <summary>
        /// This is the Win32 value (DWORD)-1, which asks to attach to the console of the parent
        /// process.
        /// </summary>
        private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        /// <summary>
        /// Attaches to the parent console and runs one connect/disconnect cycle.
        /// Returns 0 on success, 1 on failure.
        /// </summary>
        public static int Run()
        {
            // This attaches to the launching console so Console I/O reaches it. The result is
            // ignored, so the run continues even with no parent console.
            AttachConsole(ATTACH_PARENT_PROCESS);

            Console.WriteLine();
            Console.WriteLine("RALNONO VPN engine self-test (run elevated).");

            Console.Write("Username: ");
            string username = Console.ReadLine();
            Console.Write("Password: ");
            string password = ReadHidden();

            // The using block disposes the engine, and so stops the watcher, on both the success
            // and failure returns.
            using (var engine = new VpnEngine())
            {
                engine.ConnectionChanged += (s, connected) =>
                    Console.WriteLine(connected ? "[event] entry connected" : "[event] entry disconnected");
                engine.Start();

                try
                {
                    Console.WriteLine("Connecting...");
                    engine.Connect(username, password);
                    Console.WriteLine("IsConnected = " + engine.IsConnected());

                    Console.WriteLine("Press Enter to disconnect.");
                    Console.ReadLine();
                    engine.Disconnect();
                    Console.WriteLine("IsConnected = " + engine.IsConnected());

                    return 0;
                }
                catch (Exception ex)
                {
                    // Any exception from Connect or Disconnect ends the test with exit code 1.
                    Console.Error.WriteLine("Self-test failed: " + ex.Message);
                    return 1;
                }
            }
        }

        /// <summary>
        /// Reads a password from the console without echoing it.
        /// </summary>
        private static string ReadHidden()
        {
            var sb = new StringBuilder();
            ConsoleKeyInfo key;
            // ReadKey(true) suppresses echo. Enter ends input and is not stored.
            while ((key = Console.ReadKey(true)).Key != ConsoleKey.Enter)
            {
                if (key.Key == ConsoleKey.Backspace)
                {
                    // Backspace removes the last character and does nothing on an empty buffer.
                    if (sb.Length > 0) sb.Length--;
                    continue;
                }
                // Other control keys, such as Tab or Escape, are dropped rather than stored.
                if (char.IsControl(key.KeyChar)) continue;
                sb.Append(key.KeyChar);
            }
            // Enter was not echoed, so this moves the console cursor to a new line.
            Console.WriteLine();
            return sb.ToString();
        }
    }
}
