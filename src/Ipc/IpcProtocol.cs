using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GarnoRio.Ipc
{
    /// <summary>A command sent to the service by a client.</summary>
    [DataContract]
    internal sealed class IpcRequest
    {
        /// <summary>One of <see cref="IpcCommands"/>.</summary>
        [DataMember]
        public string Command { get; set; }

        /// <summary>SSL VPN username (only for Connect).</summary>
        [DataMember]
        public string Username { get; set; }

        /// <summary>Password (only for Connect).</summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>Whether the service should redial the tunnel when it drops (only for Connect).</summary>
        [DataMember]
        public bool AutoReconnect { get; set; }

        /// <summary>Proxy subnet in CIDR notation (only for SetConfig).</summary>
        [DataMember]
        public string RouteCidr { get; set; }

        /// <summary>DNS server on the proxy (only for SetConfig).</summary>
        [DataMember]
        public string DnsServer { get; set; }

        /// <summary>DNS suffix to intercept (only for SetConfig).</summary>
        [DataMember]
        public string DnsSuffix { get; set; }

        /// <summary>Whether resources use the Windows credentials (only for SetConfig).</summary>
        [DataMember]
        public bool UseWindowsCredentialsForResources { get; set; }
    }

    /// <summary>A message sent from the service to the client (status updates, errors).</summary>
    [DataContract]
    internal sealed class IpcMessage
    {
        /// <summary>One of <see cref="IpcMessageKinds"/>.</summary>
        [DataMember]
        public string Kind { get; set; }

        /// <summary>For StatusChanged: one of <see cref="VpnStates"/>.</summary>
        [DataMember]
        public string State { get; set; }

        /// <summary>Human-readable detail for the client to log or display.</summary>
        [DataMember]
        public string Detail { get; set; }

        /// <summary>Machine configuration for ConfigChanged messages.</summary>
        [DataMember]
        public string RouteCidr { get; set; }

        /// <summary>Machine configuration for ConfigChanged messages.</summary>
        [DataMember]
        public string DnsServer { get; set; }

        /// <summary>Machine configuration for ConfigChanged messages.</summary>
        [DataMember]
        public string DnsSuffix { get; set; }

        /// <summary>Machine configuration for ConfigChanged messages.</summary>
        [DataMember]
        public bool UseWindowsCredentialsForResources { get; set; }

        public static IpcMessage Status(string state, string detail = null)
        {
            return new IpcMessage { Kind = IpcMessageKinds.StatusChanged, State = state, Detail = detail };
        }

        public static IpcMessage Error(string detail)
        {
            return new IpcMessage { Kind = IpcMessageKinds.Error, Detail = detail };
        }

        public static IpcMessage Config(string routeCidr, string dnsServer, string dnsSuffix, bool useWindowsCredentialsForResources)
        {
            return new IpcMessage
            {
                Kind = IpcMessageKinds.ConfigChanged,
                RouteCidr = routeCidr,
                DnsServer = dnsServer,
                DnsSuffix = dnsSuffix,
                UseWindowsCredentialsForResources = useWindowsCredentialsForResources
            };
        }
    }

    /// <summary>
    /// Newline-delimited JSON framing over a message stream. Each message is one JSON object
    /// terminated by a newline. Both the server and the client side use the same helpers.
    /// </summary>
    internal static class PipeProtocol
    {
        /// <summary>UTF-8 without BOM.</summary>
        internal static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>Longest line read; a peer that sends more without a newline is cut off.</summary>
        internal const int MaxLineBytes = 64 * 1024;

        /// <summary>Serializes <paramref name="message"/> as one newline-terminated JSON line.</summary>
        public static void Write<T>(Stream stream, T message) where T : class
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            byte[] payload;
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, message);
                payload = ms.ToArray();
            }
            stream.Write(payload, 0, payload.Length);
            stream.WriteByte((byte)'\n');
            stream.Flush();
        }

        /// <summary>
        /// Reads one newline-terminated JSON line, or returns null when nothing is pending
        /// (peer closed / pipe disconnected, or an empty line). Throws InvalidDataException
        /// for a line longer than <see cref="MaxLineBytes"/>.
        /// </summary>
        public static T Read<T>(Stream stream) where T : class
        {
            using (var line = new MemoryStream())
            {
                int b;
                while ((b = stream.ReadByte()) != -1)
                {
                    if (b == '\n') break;
                    if (line.Length == MaxLineBytes) throw new InvalidDataException("A message is longer than " + MaxLineBytes + " bytes.");
                    line.WriteByte((byte)b);
                }

                if (line.Length == 0)
                {
                    // Clean EOF or a bare newline: no message.
                    return null;
                }

                line.Position = 0;
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(line);
            }
        }
    }
}
