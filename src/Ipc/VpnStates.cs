namespace GarnoRio.Ipc
{
    /// <summary>Tunnel state strings carried in <see cref="IpcMessage.State"/> for StatusChanged messages.</summary>
    internal static class VpnStates
    {
        public const string Disconnected = "Disconnected";
        public const string Connecting = "Connecting";
        public const string Connected = "Connected";
        public const string Reconnecting = "Reconnecting";
        public const string Failed = "Failed";
    }
}
