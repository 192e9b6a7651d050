using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices.GetEvtalorReadyDeviceInfo
{
    public class GetEvtalorReadyDeviceInfoResponse
    {
        public const string GetEvtalorReadyDeviceInfoCommandName = nameof(GetEvtalorReadyDeviceInfo);

        [JsonProperty(PropertyName = "Result")]
        public GetEvtalorReadyDeviceInfoResult Result { get; set; }
        [JsonProperty(PropertyName = "DeviceInfo", NullValueHandling = NullValueHandling.Ignore)]
        public EvtalorReadyDeviceInfo DeviceInfo { get; set; }
        [JsonProperty(PropertyName = "Error")]
        public string Error { get; set; }

        public enum GetEvtalorReadyDeviceInfoResult
        {
            Success,
            Failed,
            NoInput,
            DeviceNotFound
        }
    }
}
