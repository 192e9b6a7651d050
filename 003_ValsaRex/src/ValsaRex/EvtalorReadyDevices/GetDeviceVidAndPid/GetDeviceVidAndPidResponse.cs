using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices.GetDeviceVidAndPid
{
    public class GetDeviceVidAndPidResponse
    {
        public const string GetDeviceVidAndPidCommandName = nameof(GetDeviceVidAndPid);

        [JsonProperty(PropertyName = "Result")]
        public GetDeviceVidAndPidResponseResult Result { get; set; }
        [JsonProperty(PropertyName = "Vid")]
        public int Vid { get; set; }
        [JsonProperty(PropertyName = "Pid")]
        public int Pid { get; set; }
        [JsonProperty(PropertyName = "Error")]
        public string Error { get; set; }

        public enum GetDeviceVidAndPidResponseResult
        {
            Success,
            Failed,
            NoInput,
            DeviceNotFound
        }
    }
}
