// Stand-in for the DotRas library and the Windows RAS manager behind it, written from the
// calls that GarnoRio makes. A connection is a file named after its entry in the stand-in
// state folder ($TMPDIR or /tmp, then garnorio-standins/connections), so every process sees
// it; deleting that file from a shell drops the tunnel.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace DotRas
{
    /// <summary>State of a RAS connection.</summary>
    public enum RasConnectionState
    {
        Disconnected,
        Connected
    }

    /// <summary>Runtime status of a connection.</summary>
    public sealed class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
    }

    /// <summary>What the watcher knows of a connection that came or went.</summary>
    public sealed class RasConnectionInformation
    {
        public string EntryName { get; internal set; }
    }

    /// <summary>Arguments of the watcher's events.</summary>
    public sealed class RasConnectionEventArgs : EventArgs
    {
        public RasConnectionInformation ConnectionInformation { get; internal set; }
    }

    /// <summary>An active connection: one file in the connections folder.</summary>
    public sealed class RasConnection
    {
        internal static string Folder
        {
            get { return Path.Combine(Path.GetTempPath(), "garnorio-standins", "connections"); }
        }

        public string EntryName { get; private set; }

        private string FilePath
        {
            get { return Path.Combine(Folder, EntryName); }
        }

        /// <summary>Lists the connections that are up now.</summary>
        public static IEnumerable<RasConnection> EnumerateConnections()
        {
            return EntryNames().Select(name => new RasConnection { EntryName = name }).ToList();
        }

        internal static HashSet<string> EntryNames()
        {
            if (!Directory.Exists(Folder)) return new HashSet<string>();
            return new HashSet<string>(Directory.GetFiles(Folder).Select(Path.GetFileName));
        }

        public RasConnectionStatus GetStatus()
        {
            return new RasConnectionStatus
            {
                ConnectionState = File.Exists(FilePath) ? RasConnectionState.Connected : RasConnectionState.Disconnected
            };
        }

        /// <summary>Hangs the connection up.</summary>
        public void Disconnect()
        {
            File.Delete(FilePath);
        }
    }

    /// <summary>Dials a phonebook entry.</summary>
    public sealed class RasDialer : IDisposable
    {
        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public NetworkCredential Credentials { get; set; }

        /// <summary>
        /// Dials synchronously; throws with RAS's error number and text when the phonebook lacks
        /// the entry (623) or the credentials have no user name (691).
        /// </summary>
        public void Connect()
        {
            bool hasEntry = File.Exists(PhoneBookPath) && File.ReadAllLines(PhoneBookPath)
                .Any(line => line.Trim().Equals("[" + EntryName + "]", StringComparison.OrdinalIgnoreCase));
            if (!hasEntry)
            {
                throw new Win32Exception(623, "RAS error 623: the phone book entry '" + EntryName + "' was not found.");
            }
            if (Credentials == null || string.IsNullOrEmpty(Credentials.UserName))
            {
                throw new Win32Exception(691, "RAS error 691: access was denied because the user name or password is not valid.");
            }
            Directory.CreateDirectory(RasConnection.Folder);
            File.WriteAllText(Path.Combine(RasConnection.Folder, EntryName), Credentials.UserName + Environment.NewLine);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Looks at the connections folder a few times a second and reports what came or went.</summary>
    public sealed class RasConnectionWatcher : IDisposable
    {
        private Timer _timer;
        private HashSet<string> _known = new HashSet<string>();

        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public void Start()
        {
            _known = RasConnection.EntryNames();
            _timer = new Timer(Poll, null, 250, 250);
        }

        public void Stop()
        {
            if (_timer != null) _timer.Dispose();
            _timer = null;
        }

        private void Poll(object state)
        {
            if (!Monitor.TryEnter(this)) return;
            try
            {
                HashSet<string> now = RasConnection.EntryNames();
                foreach (string name in now.Except(_known)) Raise(Connected, name);
                foreach (string name in _known.Except(now)) Raise(Disconnected, name);
                _known = now;
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        private void Raise(EventHandler<RasConnectionEventArgs> handler, string entryName)
        {
            if (handler != null)
            {
                handler(this, new RasConnectionEventArgs { ConnectionInformation = new RasConnectionInformation { EntryName = entryName } });
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
