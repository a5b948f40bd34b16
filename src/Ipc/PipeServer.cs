using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using GarnoRio.Service;

namespace GarnoRio.Ipc
{
    /// <summary>
    /// Identifies the remote process on a connected named-pipe client. Used to authorize
    /// management commands against the client's token (BUILTIN\Administrators membership).
    /// </summary>
    internal interface IClientPrincipal
    {
        bool IsAdministrator();
    }

    /// <summary>
    /// Server side of the service↔client control pipe. Listens on a named pipe, accepts
    /// connections, and exchanges NDJSON-framed messages. One thread per client.
    /// </summary>
    internal sealed class PipeServer : IDisposable
    {
        private const int MaxServerInstances = 8;

        private readonly Func<IpcRequest, IClientPrincipal, IpcMessage> _handler;
        private volatile bool _running;
        private Thread _acceptThread;

        private readonly List<ClientConnection> _clients = new List<ClientConnection>();
        private readonly object _clientsSync = new object();

        /// <summary>
        /// <paramref name="handler"/> is invoked with each request and a client principal
        /// for administrator checks; it returns the reply for that request (or null).
        /// </summary>
        public PipeServer(Func<IpcRequest, IClientPrincipal, IpcMessage> handler)
        {
            _handler = handler ?? throw new ArgumentNullException("handler");
        }

        public void Start()
        {
            if (_running) return;
            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "RALNONO-PipeAccept" };
            _acceptThread.Start();
        }

        public void Stop()
        {
            _running = false;

            ClientConnection[] snapshot;
            lock (_clientsSync)
            {
                snapshot = _clients.ToArray();
                _clients.Clear();
            }
            foreach (var client in snapshot)
            {
                client.Close();
            }

            // Unblock a pending WaitForConnection by making one throwaway client connection,
            // then let the accept loop observe `_running == false` and exit.
            try
            {
                using (var probe = new NamedPipeClientStream(".", "RALNONO.Vpn.Control", PipeDirection.InOut))
                {
                    probe.Connect(200);
                }
            }
            catch
            {
                // No listener right now (or already gone) — nothing to unblock.
            }
        }

        /// <summary>Pushes a status update to every connected client.</summary>
        public void Broadcast(IpcMessage message)
        {
            ClientConnection[] snapshot;
            lock (_clientsSync)
            {
                snapshot = _clients.ToArray();
            }
            foreach (var client in snapshot)
            {
                client.TrySend(message);
            }
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = CreatePipe();

                    // Blocks until a client connects or Stop() probes the listener.
                    pipe.WaitForConnection();

                    if (!_running)
                    {
                        SafeDispose(pipe);
                        return;
                    }

                    var client = new ClientConnection(pipe, _handler, RemoveClient);
                    lock (_clientsSync)
                    {
                        _clients.Add(client);
                    }
                    client.Start();
                }
                catch (Exception ex)
                {
                    SafeDispose(pipe);

                    if (!_running) return;

                    VpnService.Log("Pipe accept error: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);

                    // Brief back-off so a persistent failure does not spin the CPU.
                    Thread.Sleep(500);
                }
            }
        }

        private void RemoveClient(ClientConnection client)
        {
            lock (_clientsSync)
            {
                _clients.Remove(client);
            }
        }

        private static NamedPipeServerStream CreatePipe()
        {
            return new NamedPipeServerStream(
                "RALNONO.Vpn.Control",
                PipeDirection.InOut,
                MaxServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                4096,
                4096,
                Environment.OSVersion.Platform == PlatformID.Win32NT ? CreatePipeSecurity() : null);
        }

        private static PipeSecurity CreatePipeSecurity()
        {
            var security = new PipeSecurity();

            // Clients get read/write and attribute access, not full control, nor the right
            // to create instances of the pipe that would serve other clients.
            const PipeAccessRights clientAccess =
                PipeAccessRights.ReadData | PipeAccessRights.WriteData
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadPermissions;

            // Any signed-in user can connect; administrator checks on the caller's token
            // (ClientConnection.IsAdministrator) are made separately.
            // Authenticated Users does not include Local System, so list it explicitly.
            var authenticated = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            security.AddAccessRule(new PipeAccessRule(authenticated, clientAccess, AccessControlType.Allow));

            var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));

            var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            security.AddAccessRule(new PipeAccessRule(admins, PipeAccessRights.FullControl, AccessControlType.Allow));

            return security;
        }

        private static void SafeDispose(IDisposable d)
        {
            try { if (d != null) d.Dispose(); }
            catch { }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>A single connected client: its pipe, its read loop, and its send lock.</summary>
        private sealed class ClientConnection : IClientPrincipal
        {
            private readonly NamedPipeServerStream _pipe;
            private readonly Func<IpcRequest, IClientPrincipal, IpcMessage> _handler;
            private readonly Action<ClientConnection> _onClosed;
            private Thread _readThread;
            private readonly object _writeSync = new object();
            private volatile bool _open = true;

            public ClientConnection(NamedPipeServerStream pipe,
                                    Func<IpcRequest, IClientPrincipal, IpcMessage> handler,
                                    Action<ClientConnection> onClosed)
            {
                _pipe = pipe;
                _handler = handler;
                _onClosed = onClosed;
            }

            public void Start()
            {
                _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "RALNONO-PipeClient" };
                _readThread.Start();
            }

            private void ReadLoop()
            {
                try
                {
                    while (_open && _pipe.IsConnected)
                    {
                        IpcRequest request = PipeProtocol.Read<IpcRequest>(_pipe);
                        if (request == null)
                        {
                            // Clean EOF from the client.
                            break;
                        }

                        IpcMessage reply;
                        try
                        {
                            reply = _handler(request, this);
                        }
                        catch (Exception ex)
                        {
                            reply = IpcMessage.Error(ex.Message);
                        }

                        if (reply != null) TrySend(reply);
                    }
                }
                catch (IOException)
                {
                    // Client disconnected mid-message — normal.
                }
                catch (Exception ex)
                {
                    VpnService.Log("Pipe client read error: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
                }
                finally
                {
                    Close();
                    _onClosed(this);
                }
            }

            public void TrySend(IpcMessage message)
            {
                if (!_open) return;
                try
                {
                    lock (_writeSync)
                    {
                        if (_pipe.IsConnected) PipeProtocol.Write(_pipe, message);
                    }
                }
                catch
                {
                    // Client gone — the read loop will notice and clean up.
                    Close();
                }
            }

            public void Close()
            {
                if (!_open) return;
                _open = false;
                try { if (_pipe.IsConnected) _pipe.Disconnect(); } catch { }
                try { _pipe.Dispose(); } catch { }
            }

            /// <summary>
            /// Impersonates the client on this server thread so the identity reflects its
            /// token, and checks it for the BUILTIN\Administrators well-known SID.
            /// </summary>
            public bool IsAdministrator()
            {
                bool isAdmin = false;
                try
                {
                    _pipe.RunAsClient(() =>
                    {
                        using (var identity = WindowsIdentity.GetCurrent())
                        {
                            isAdmin = AuthUtil.IsAdministrator(identity);
                        }
                    });
                }
                catch (Exception ex)
                {
                    VpnService.Log("Caller authorization check failed: " + ex.Message,
                        System.Diagnostics.EventLogEntryType.Warning);
                }
                return isAdmin;
            }
        }
    }
}
