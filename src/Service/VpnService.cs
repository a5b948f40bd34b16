using System;
using System.Diagnostics;
using System.ServiceProcess;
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

        private readonly object _sync = new object();
        private VpnEngine _engine;
        private PipeServer _server;
        private string _state = VpnStates.Disconnected;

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
            try
            {
                SelfHeal.EnsureEntry();
            }
            catch (Exception ex)
            {
                Log("Could not ensure the VPN entry: " + ex.Message, EventLogEntryType.Error);
            }

            _engine = new VpnEngine();
            _engine.Start();
            _state = _engine.IsConnected() ? VpnStates.Connected : VpnStates.Disconnected;

            _server = new PipeServer(HandleRequest);
            _server.Start();
            Log("Service started.", EventLogEntryType.Information);
        }

        protected override void OnStop()
        {
            if (_server != null) _server.Dispose();
            if (_engine != null) _engine.Dispose();
            _server = null;
            _engine = null;
            Log("Service stopped.", EventLogEntryType.Information);
        }

        /// <summary>Answers one request from a pipe client; null when the broadcasts answer it.</summary>
        internal IpcMessage HandleRequest(IpcRequest request, IClientPrincipal client)
        {
            switch (request.Command)
            {
                case IpcCommands.GetStatus:
                    lock (_sync) return IpcMessage.Status(_state);
                default:
                    return IpcMessage.Error("Unknown command: " + request.Command);
            }
        }
    }
}
