/*
 * Result and Error of the SetActivationData command; SetActivationDataCommandName is the name the
 * handler's Supports accepts. Under Newtonsoft's defaults the enum is written as its member
 * number.
 */
using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices.SetActivationData
{
    public class SetActivationDataResponse
    {
        public const string SetActivationDataCommandName = "SetActivationData";

        [JsonProperty(PropertyName = "Result")]
        public SetActivationDataResult Result { get; set; }
        [JsonProperty(PropertyName = "Error")]
        public string Error { get; set; }

        public enum SetActivationDataResult
        {
            Success,
            Failed,
            DeviceNotFound
        }
    }
}
