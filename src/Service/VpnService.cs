using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using GarnoRio.Ipc;

namespace GarnoRio.Service
{
    /// <summary>
    /// The GarnoRio Windows service: ensures the phonebook entry, watches the tunnel through
    /// <see cref="VpnEngine"/> and serves the control pipe through <see cref="PipeServer"/>.
    /// </summary>
    internal sealed class VpnService : ServiceBase
    {
        private const string EventSource = "GarnoRio";

        /// <summary>Pause before each redial of a dropped tunnel.</summary>
        private const int RedialPauseMilliseconds = 2000;

        /// <summary>
        /// _sync guards _state, the kept credentials, _autoReconnect and _attempt. Engine calls and
        /// broadcasts are made outside it.
        /// </summary>
        private readonly object _sync = new object();
        private VpnEngine _engine;
        private PipeServer _server;
        private string _state = VpnStates.Disconnected;

        /// <summary>Credentials and choice of the last Connect, kept for redialing.</summary>
        private string _username;
        private string _password;
        private bool _autoReconnect;

        /// <summary>Bumped whenever the tunnel takes a new course: a dial loop of an older attempt stops.</summary>
        private int _attempt;

        public VpnService()
        {
            ServiceName = "GarnoRio";
        }

        /// <summary>Writes to the Windows event log under the GarnoRio source; never throws.</summary>
        public static void Log(string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(EventSource, message, type);
            }
            catch
            {
                // Logging must never take the service down.
            }
        }

        protected override void OnStart(string[] args)
        {
            // If the entry cannot be ensured or written, the failure is only logged and start goes
            // on. The pipe then still answers status and config requests.
            try
            {
                SelfHeal.EnsureEntry();
                WriteEntrySettings(MachineConfigStore.Load());
            }
            catch (Exception ex)
            {
                Log("Could not ensure the VPN entry: " + ex.Message, EventLogEntryType.Error);
            }

            _engine = new VpnEngine();
            // The handler is attached before Start, so a change the engine raises once it watches
            // is not missed.
            _engine.ConnectionChanged += OnConnectionChanged;
            _engine.Start();
            // Set directly rather than through SetState: _server does not exist yet, and SetState
            // broadcasts on it.
            _state = _engine.IsConnected() ? VpnStates.Connected : VpnStates.Disconnected;

            // The pipe opens last, so every request finds _engine already running.
            _server = new PipeServer(HandleRequest);
            _server.Start();
            Log("Service started.", EventLogEntryType.Information);
        }

        protected override void OnStop()
        {
            // The bump makes a dial loop that is still running return at its next check instead of
            // redialing after stop.
            lock (_sync) _attempt++;
            if (_server != null) _server.Dispose();
            if (_engine != null) _engine.Dispose();
            Log("Service stopped.", EventLogEntryType.Information);
        }

        /// <summary>Answers one request from a pipe client; null when the broadcasts answer it.</summary>
        internal IpcMessage HandleRequest(IpcRequest request, IClientPrincipal client)
        {
            switch (request.Command)
            {
                case IpcCommands.GetStatus:
                    lock (_sync) return IpcMessage.Status(_state);
                case IpcCommands.Connect:
                    Connect(request);
                    // The caller hears Connecting and then Connected or Failed through the
                    // broadcasts.
                    return null;
                case IpcCommands.Disconnect:
                    Disconnect();
                    return null;
                case IpcCommands.GetConfig:
                    return ConfigMessage(MachineConfigStore.Load());
                case IpcCommands.SetConfig:
                    return SetConfig(request, client);
                default:
                    return IpcMessage.Error("Unknown command: " + request.Command);
            }
        }

        private void Connect(IpcRequest request)
        {
            int attempt;
            lock (_sync)
            {
                _username = request.Username;
                _password = request.Password;
                _autoReconnect = request.AutoReconnect;
                // The new number overtakes any dial or redial loop already running.
                attempt = ++_attempt;
            }
            // Broadcast before the dial thread starts, so Connecting always precedes that thread's
            // Connected or Failed.
            SetState(VpnStates.Connecting);
            StartDialing(attempt, false);
        }

        private void StartDialing(int attempt, bool redial)
        {
            // A background thread, so a dial still pending does not keep the process alive.
            new Thread(() => Dial(attempt, redial)) { IsBackground = true, Name = "RALNONO-Dial" }.Start();
        }

        /// <summary>
        /// Dials with the kept credentials, then applies the networking. A first dial that fails
        /// gives Failed; a redial pauses and tries again until it connects or a newer attempt starts.
        /// A dial that a newer attempt overtook reports nothing, and a Disconnect hangs up its tunnel.
        /// </summary>
        private void Dial(int attempt, bool redial)
        {
            while (true)
            {
                // A redial waits 2000 ms before every try, the first one included.
                if (redial) Thread.Sleep(RedialPauseMilliseconds);
                string username, password;
                lock (_sync)
                {
                    // Checked after the pause, so a Disconnect or a newer Connect during the pause
                    // stops the loop before it dials.
                    if (attempt != _attempt) return;
                    username = _username;
                    password = _password;
                }
                try
                {
                    _engine.Connect(username, password);
                    // The networking is in place before Connected is broadcast.
                    SelfHeal.ApplyNetworking(MachineConfigStore.Load());
                    bool current, idle;
                    lock (_sync)
                    {
                        current = attempt == _attempt;
                        idle = IsIdle;
                    }
                    // Overtaken by a newer Connect (not idle), the tunnel is left to that attempt.
                    if (current)
                    {
                        SetState(VpnStates.Connected);
                    }
                    else if (idle)
                    {
                        // A Disconnect came while dialing: hang up, and take back the networking applied since.
                        _engine.Disconnect();
                        SelfHeal.RemoveNetworking(MachineConfigStore.Load());
                    }
                    return;
                }
                catch (Exception ex)
                {
                    Log("VPN dial failed: " + ex.Message, EventLogEntryType.Error);
                    // A redial that fails loops again with no limit. A first dial reports Failed
                    // only if no newer attempt has started.
                    if (!redial)
                    {
                        bool current;
                        lock (_sync) current = attempt == _attempt;
                        if (current) SetState(VpnStates.Failed, ex.Message);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The tunnel came up (ours or another process's dial) or went down. A drop while
        /// Connected that no Disconnect caused is redialed with AutoReconnect, else cleaned up.
        /// </summary>
        private void OnConnectionChanged(object sender, bool connected)
        {
            if (connected)
            {
                // A dial of ours in flight reports for itself.
                bool idle;
                // While a dial is in flight or the state is already Connected, nothing is
                // broadcast here.
                lock (_sync) idle = IsIdle;
                if (idle) SetState(VpnStates.Connected);
                return;
            }

            int attempt;
            bool redial;
            lock (_sync)
            {
                // Only a drop while Connected counts. During a dial, that loop deals with it.
                // After a Disconnect the state is already Disconnected, so its own hang-up is
                // ignored here.
                if (_state != VpnStates.Connected) return;
                redial = _autoReconnect;
                attempt = ++_attempt;
            }

            if (redial)
            {
                Log("VPN tunnel dropped; redialing.", EventLogEntryType.Warning);
                SetState(VpnStates.Reconnecting);
                StartDialing(attempt, true);
            }
            else
            {
                Log("VPN tunnel dropped.", EventLogEntryType.Warning);
                SelfHeal.RemoveNetworking(MachineConfigStore.Load());
                SetState(VpnStates.Disconnected);
            }
        }

        private void Disconnect()
        {
            lock (_sync)
            {
                // From here on the tunnel going down is this Disconnect, not a drop.
                _attempt++;
                // Set in the same lock as the bump and before hanging up. A dial in flight then
                // sees IsIdle and hangs up its own tunnel.
                _state = VpnStates.Disconnected;
            }
            _engine.Disconnect();
            SelfHeal.RemoveNetworking(MachineConfigStore.Load());
            SetState(VpnStates.Disconnected);
        }

        private IpcMessage SetConfig(IpcRequest request, IClientPrincipal client)
        {
            // Checked before anything is loaded or saved, so a refused request leaves config.json
            // as it was.
            if (!client.IsAdministrator())
            {
                return IpcMessage.Error("Administrator rights are needed to change the VPN configuration.");
            }

            // Loaded before Save so that the old routes and rule can be taken off.
            MachineConfig old = MachineConfigStore.Load();
            var config = new MachineConfig
            {
                RouteCidr = request.RouteCidr,
                DnsServer = request.DnsServer,
                DnsSuffix = request.DnsSuffix,
                UseWindowsCredentialsForResources = request.UseWindowsCredentialsForResources
            };
            MachineConfigStore.Save(config);
            WriteEntrySettings(config);
            // Swapped only while the tunnel is up; otherwise the next dial applies the new
            // configuration.
            if (_engine.IsConnected())
            {
                SelfHeal.RemoveNetworking(old);
                SelfHeal.ApplyNetworking(config);
            }
            // Every client, the requester included, hears the change here, so the reply is null.
            _server.Broadcast(ConfigMessage(config));
            Log("VPN configuration changed.", EventLogEntryType.Information);
            return null;
        }

        /// <summary>Writes the configuration's credential and DNS settings into the phonebook entry.</summary>
        private static void WriteEntrySettings(MachineConfig config)
        {
            VpnEntryManager.SetUseRasCredentials(config.UseWindowsCredentialsForResources);
            VpnEntryManager.SetConnectionDnsSuffix(config.DnsSuffix);
            VpnEntryManager.SetConnectionDnsAddress(config.DnsServer);
        }

        private static IpcMessage ConfigMessage(MachineConfig config)
        {
            return IpcMessage.Config(config.RouteCidr, config.DnsServer, config.DnsSuffix, config.UseWindowsCredentialsForResources);
        }

        /// <summary>No tunnel of ours is up or on its way (Disconnected or Failed); read under _sync.</summary>
        private bool IsIdle
        {
            get { return _state == VpnStates.Disconnected || _state == VpnStates.Failed; }
        }

        /// <summary>Records the new state and tells every client.</summary>
        private void SetState(string state, string detail = null)
        {
            lock (_sync) _state = state;
            _server.Broadcast(IpcMessage.Status(state, detail));
        }
    }
}
