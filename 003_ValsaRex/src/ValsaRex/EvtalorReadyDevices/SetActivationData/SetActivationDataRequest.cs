/*
 * Input of the SetActivationData command: a non-empty Id sends ActivationData to that device,
 * otherwise it is written to ActivationDataFilePath.
 */
using Newtonsoft.Json;
using System;

namespace ValsaRex.EvtalorReadyDevices.SetActivationData
{
    public class SetActivationDataRequest
    {
        [JsonProperty(PropertyName = "ActivationDataFilePath")]
        public string ActivationDataFilePath { get; set; }
        [JsonProperty(PropertyName = "ActivationData")]
        public Byte[] ActivationData { get; set; }
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }
    }
}
