namespace ValsaRex
{
    /// <summary>
    /// Constants
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// App Service info string to show that app service started and is running
        /// </summary>
        public const string AppServiceInitialized = "Initialized";

        /// <summary>Key for current device status</summary>
        public const string CurrentStatusKey = "CurrentStatus";

        /// <summary>Key for response to command key</summary>
        public const string ResponseKey = "Response";

        /// <summary>The service name</summary>
        public const string AppServiceName = "CommunicationService";
        /// <summary>
        /// Fixed length in bytes of the activation data block.
        /// </summary>
        public const int ActivationDataSize = 560;
    }
}
