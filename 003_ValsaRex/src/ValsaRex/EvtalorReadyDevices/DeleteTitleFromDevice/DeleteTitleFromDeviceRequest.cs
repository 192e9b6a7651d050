using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices.DeleteTitleFromDevice
{
    public class DeleteTitleFromDeviceRequest
    {
        /// <summary>
        /// The title's path as the transfer and GetEvtalorReadyDeviceInfo report it.
        /// </summary>
        [JsonProperty(PropertyName = "TargetFilePath")]
        public string TargetFilePath { get; set; }
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "Protocol")]
        public string Protocol { get; set; }
        [JsonProperty(PropertyName = "VendorId")]
        public int VendorId { get; set; }
        [JsonProperty(PropertyName = "ProductId")]
        public int ProductId { get; set; }
    }
}
