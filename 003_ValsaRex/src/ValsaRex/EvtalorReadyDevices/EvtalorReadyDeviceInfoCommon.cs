/*
 * Data shapes serialized with Newtonsoft.Json to describe a device: an EvtalorReadyDeviceInfo
 * holds storage entries, each with free and total space and a list of titles.
 * EvtalorReadyDeviceStorageInfoBase on its own is what a transfer response reports as Storage,
 * filled by the space lookup in the transfer command. Every JsonProperty name equals its property
 * name, so renaming a property without keeping the attribute value would change the JSON keys.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ValsaRex.EvtalorReadyDevices
{
    public class EvtalorReadyDeviceTitle
    {
        [JsonProperty(PropertyName = "Path")]
        public string Path { get; set; }
        [JsonProperty(PropertyName = "Size")]
        public long Size { get; set; }
        [JsonProperty(PropertyName = "Title")]
        public string Title { get; set; }
        [JsonProperty(PropertyName = "Asin")]
        public string Asin { get; set; }
        [JsonProperty(PropertyName = "ProductId")]
        public string ProductId { get; set; }
        [JsonProperty(PropertyName = "Author")]
        public string Author { get; set; }
        [JsonProperty(PropertyName = "Narrator")]
        public string Narrator { get; set; }
        [JsonProperty(PropertyName = "Duration")]
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// Defaults to zero, so a title built without a position serializes as "00:00:00" under
        /// Newtonsoft's TimeSpan format.
        /// </summary>
        [JsonProperty(PropertyName = "CurrentPosition")]
        public TimeSpan CurrentPosition { get; set; } = TimeSpan.Zero;
        [JsonProperty(PropertyName = "PlayedThroughEnd")]
        public bool PlayedThroughEnd { get; set; }
    }

    public class EvtalorReadyDeviceStorageInfoBase
    {
        [JsonProperty(PropertyName = "TotalSpace")]
        public long TotalSpace { get; set; }
        [JsonProperty(PropertyName = "FreeSpace")]
        public long FreeSpace { get; set; }
        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "Path")]
        public string Path { get; set; }
    }

    public class EvtalorReadyDeviceStorageInfo : EvtalorReadyDeviceStorageInfoBase
    {
        [JsonProperty(PropertyName = "TitlesList")]
        public List<EvtalorReadyDeviceTitle> TitlesList { get; set; }
    }

    public class EvtalorReadyDeviceInfo
    {
        [JsonProperty(PropertyName = "StorageList")]
        public List<EvtalorReadyDeviceStorageInfo> StorageList { get; set; }
        /// <summary>
        /// Left out of the JSON when null, as DeviceId is; a byte array is written as a base64
        /// string.
        /// </summary>
        [JsonProperty(PropertyName = "ActivationData", NullValueHandling = NullValueHandling.Ignore)]
        public Byte[] ActivationData { get; set; }
        [JsonProperty(PropertyName = "DeviceId", NullValueHandling = NullValueHandling.Ignore)]
        public string DeviceId { get; set; }
    }
}
