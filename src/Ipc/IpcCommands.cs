namespace GarnoRio.Ipc
{
    /// <summary>
    /// IPC command names exchanged over the named pipe. Constants instead of an enum so the
    /// value carried in <see cref="IpcRequest.Command"/> stays a plain, stable string.
    /// </summary>
    internal static class IpcCommands
    {
        public const string GetStatus = "GetStatus";
        public const string Connect = "Connect";
        public const string Disconnect = "Disconnect";

        /// <summary>Requests the machine configuration.</summary>
        public const string GetConfig = "GetConfig";

        /// <summary>Sets a new machine configuration.</summary>
        public const string SetConfig = "SetConfig";
    }
}
