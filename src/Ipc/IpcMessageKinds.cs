namespace GarnoRio.Ipc
{
    /// <summary>Message kinds sent from the service to its client.</summary>
    internal static class IpcMessageKinds
    {
        public const string StatusChanged = "StatusChanged";
        public const string ConfigChanged = "ConfigChanged";
        public const string Error = "Error";
    }
}
