using System;
using System.IO;
using System.Net;
using DotRas;

namespace GarnoRio.Service
{
    /// <summary>
    /// Owns the DotRas RasConnectionWatcher for the service and exposes real connection state.
    /// Every connect/disconnect decision is taken from DotRas's connection enumeration
    /// matched by the GarnoRio entry name.
    /// </summary>
    internal sealed class VpnEngine : IDisposable
    {
        /// <summary>
        /// Guards starting and stopping the watcher.
        /// </summary>
        private readonly object _sync = new object();
        private RasConnectionWatcher _watcher;

        /// <summary>
        /// Raised on a watcher thread when the GarnoRio phonebook entry
        /// connects or disconnects. True = connected.
        /// </summary>
        public event EventHandler<bool> ConnectionChanged;

        /// <summary>
        /// All-user phonebook path, passed explicitly to every phonebook operation.
        /// </summary>
        public static string AllUserPhoneBookPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Microsoft\Network\Connections\Pbk",
                    "rasphone.pbk");
            }
        }

        /// <summary>
        /// Starts watching the RAS manager and raises ConnectionChanged for the GarnoRio
        /// entry. Idempotent.
        /// </summary>
        public void Start()
        {
            // The lock makes concurrent Start and Stop calls create or tear down at most one
            // watcher.
            lock (_sync)
            {
                if (_watcher != null) return;
                _watcher = new RasConnectionWatcher();
                _watcher.Connected += OnConnected;
                _watcher.Disconnected += OnDisconnected;
                _watcher.Start();
            }
        }

        /// <summary>
        /// Stops the watcher and unhooks its events. Idempotent.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                if (_watcher == null) return;
                // Stop failures are swallowed so the handlers are still unhooked and the watcher
                // is still disposed. _watcher then returns to null, allowing a later Start.
                try { _watcher.Stop(); } catch { }
                _watcher.Connected -= OnConnected;
                _watcher.Disconnected -= OnDisconnected;
                _watcher.Dispose();
                _watcher = null;
            }
        }

        /// <summary>
        /// Ensures the all-user phonebook SSTP entry exists, then dials it
        /// through RasDialer with the given credentials. Blocks until the dial completes;
        /// any failure is thrown to the caller.
        /// </summary>
        public void Connect(string username, string password)
        {
            // The dialer needs the entry to be present in the phonebook given below. Creating it
            // here lets Connect work on a clean machine.
            VpnEntryManager.EnsureAllUserSstpEntry();
            using (var dialer = new RasDialer())
            {
                dialer.EntryName = "GarnoRio";
                // Pointing at the all-user phonebook makes the dial use the machine-wide entry
                // rather than a per-user one.
                dialer.PhoneBookPath = AllUserPhoneBookPath;
                dialer.Credentials = new NetworkCredential(username, password);
                dialer.Connect();
            }
        }

        /// <summary>
        /// Disconnects our own RAS connection only (never a user's pre-existing VPN).
        /// No-op if our entry is not connected.
        /// </summary>
        public void Disconnect()
        {
            // Matching is by entry name, so other RAS connections on the machine are never
            // disconnected here.
            RasConnection connection = FindConnection();
            if (connection != null)
            {
                connection.Disconnect();
            }
        }

        /// <summary>
        /// True only if our own GarnoRio entry is currently connected, based on the
        /// enumeration by entry name and the runtime RAS state.
        /// </summary>
        public bool IsConnected()
        {
            RasConnection connection = FindConnection();
            if (connection == null) return false;
            try
            {
                // Any exception from the status query, such as the link dropping right after
                // enumeration, reads as not connected.
                return connection.GetStatus().ConnectionState == RasConnectionState.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the active connection whose entry name is GarnoRio, or null.
        /// </summary>
        private static RasConnection FindConnection()
        {
            // This returns the first match. The name comparison ignores case, as in IsOurEntry.
            foreach (RasConnection connection in RasConnection.EnumerateConnections())
            {
                if (string.Equals(connection.EntryName, "GarnoRio", StringComparison.OrdinalIgnoreCase))
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// Watcher-thread handler: raises ConnectionChanged only for our own entry.
        /// </summary>
        private void OnConnected(object sender, RasConnectionEventArgs e)
        {
            if (IsOurEntry(e)) ConnectionChanged?.Invoke(this, true);
        }

        /// <summary>
        /// Watcher-thread handler: raises ConnectionChanged only for our own entry.
        /// </summary>
        private void OnDisconnected(object sender, RasConnectionEventArgs e)
        {
            if (IsOurEntry(e)) ConnectionChanged?.Invoke(this, false);
        }

        /// <summary>
        /// True when the watcher event belongs to our own GarnoRio phonebook entry.
        /// </summary>
        private static bool IsOurEntry(RasConnectionEventArgs e)
        {
            // Watcher events for any other connection, or with no connection information, are
            // ignored.
            return e != null && e.ConnectionInformation != null
                && string.Equals(e.ConnectionInformation.EntryName, "GarnoRio", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stops the watcher.
        /// </summary>
        public void Dispose()
        {
            // Stop is idempotent, so disposing after an explicit Stop, or twice, is harmless.
            Stop();
        }
    }
}
