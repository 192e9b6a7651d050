using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices.GetEvtalorReadyDeviceInfo
{
    public class GetEvtalorReadyDeviceInfoRequest
    {
        [JsonProperty(PropertyName = "ActivationDataFilePath")]
        public string ActivationDataFilePath { get; set; }
        [JsonProperty(PropertyName = "EvtalorFolderPath")]
        public string EvtalorFolderPath { get; set; }
        [JsonProperty(PropertyName = "DeviceStoragePathList")]
        public List<string> DeviceStoragePathList { get; set; }
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "PlaybackPositionFilesFolder")]
        public string PlaybackPositionFilesFolder { get; set; }
        /// <summary>
        /// The position files count bytes of the title when true, else milliseconds.
        /// </summary>
        [JsonProperty(PropertyName = "PlaybackPositionInBytes")]
        public bool PlaybackPositionInBytes { get; set; }
    }
}
