namespace EvtalorWin32Adapter
{
    /// <summary>
    /// Request to activate a device: the player whose licence is fetched, how the device is
    /// reached (protocol "MTP" with its vendor and product ids, else a storage device) and where
    /// the activation file goes.
    /// </summary>
    public class ActivationRequest
    {
        public ActivationRequest(string playerId, string protocol, int vendorId, int productId, string targetFilePath, string storageRoot, string activationFolder, string activationFile)
        {
            this.playerId = playerId;
            this.protocol = protocol;
            this.vendorId = vendorId;
            this.productId = productId;
            this.targetFilePath = targetFilePath;
            this.storageRoot = storageRoot;
            this.activationFolder = activationFolder;
            this.activationFile = activationFile;
        }

        public string playerId { get; private set; }
        public string protocol { get; private set; }
        public int vendorId { get; private set; }
        public int productId { get; private set; }
        public string targetFilePath { get; private set; }
        public string storageRoot { get; private set; }
        public string activationFolder { get; private set; }
        public string activationFile { get; private set; }
    }
}
