using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices.GetDeviceVidAndPid
{
    public class GetDeviceVidAndPidRequest
    {
        /// <summary>
        /// The USB device's instance id: a storage device's serial number, or an MTP device's
        /// dashed id.
        /// </summary>
        [JsonProperty(PropertyName = "DeviceId")]
        public string DeviceId { get; set; }
    }
}
