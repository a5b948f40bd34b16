using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace GarnoRio.Ipc
{
    /// <summary>
    /// Client side of the service↔client control pipe. Connects to the named pipe, reads
    /// NDJSON-framed IpcMessage lines on a background thread and raises events for them,
    /// and writes IpcRequest frames for connect/disconnect/status queries.
    /// </summary>
    internal sealed class PipeVpnClient : IDisposable
    {
        private NamedPipeClientStream _pipe;
        private Thread _readThread;
        private volatile bool _running;
        private readonly object _sync = new object();

        /// <summary>A status/config/error push received from the service.</summary>
        public event EventHandler<IpcMessage> MessageReceived;

        /// <summary>Fires once when the connection to the service is lost (read EOF/exception/close).</summary>
        public event EventHandler Disconnected;

        /// <summary>True while connected to the service control pipe.</summary>
        public bool IsConnected
        {
            get
            {
                var pipe = _pipe;
                return pipe != null && pipe.IsConnected;
            }
        }

        /// <summary>
        /// Connects to the control pipe. Throws if the service is not running or the
        /// pipe is not available within <paramref name="timeoutMilliseconds"/>.
        /// </summary>
        public void Connect(int timeoutMilliseconds = 3000)
        {
            lock (_sync)
            {
                if (IsConnected) return;

                var pipe = new NamedPipeClientStream(".", "RALNONO.Vpn.Control", PipeDirection.InOut, PipeOptions.Asynchronous);
                pipe.Connect(timeoutMilliseconds);

                _pipe = pipe;
                _running = true;
                _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "RALNONO-PipeReader" };
                _readThread.Start();
            }
        }

        /// <summary>Sends a request frame. Caller picks the right command.</summary>
        public void Send(IpcRequest request)
        {
            var pipe = _pipe;
            if (pipe == null || !pipe.IsConnected)
            {
                throw new InvalidOperationException("Not connected to the RALNONO Cloud VPN service.");
            }

            lock (_sync)
            {
                PipeProtocol.Write(pipe, request);
            }
        }

        public void RequestStatus()
        {
            Send(new IpcRequest { Command = IpcCommands.GetStatus });
        }

        public void RequestConnect(string username, string password, bool autoReconnect)
        {
            Send(new IpcRequest
            {
                Command = IpcCommands.Connect,
                Username = username,
                Password = password,
                AutoReconnect = autoReconnect
            });
        }

        public void RequestDisconnect()
        {
            Send(new IpcRequest { Command = IpcCommands.Disconnect });
        }

        private void ReadLoop()
        {
            try
            {
                while (_running)
                {
                    IpcMessage message = PipeProtocol.Read<IpcMessage>(_pipe);
                    if (message == null)
                    {
                        break; // service closed the pipe cleanly
                    }
                    if (MessageReceived != null) MessageReceived(this, message);
                }
            }
            catch (IOException)
            {
                // Pipe broke / message truncated — treat as a disconnect.
            }
            catch (ObjectDisposedException)
            {
                // Close() ran while we were reading — normal shutdown, not an error.
            }
            catch
            {
                // Any other read failure ends the session the same way.
            }
            finally
            {
                _running = false;
                if (Disconnected != null) Disconnected(this, EventArgs.Empty);
            }
        }

        public void Close()
        {
            lock (_sync)
            {
                _running = false;
                try { _pipe?.Dispose(); } catch { }
                _pipe = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
