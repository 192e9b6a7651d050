/*
 * Input of the transfer command as read by Newtonsoft.Json: SourceFilePath and TargetFilePath
 * drive the copy, Id selects an MTP device, and Asin keys the cancel list and the progress file.
 * Title, Author, ProductId, Duration and Position go only to the device transfer.
 */
using Newtonsoft.Json;
using System;
namespace ValsaRex.EvtalorReadyDevices.TransferFileToDevice
{
    public class TransferFileToDeviceRequest
    {
        [JsonProperty(PropertyName = "SourceFilePath")]
        public string SourceFilePath { get; set; }
        [JsonProperty(PropertyName = "TargetFilePath")]
        public string TargetFilePath { get; set; }
        [JsonProperty(PropertyName = "Asin")]
        public string Asin { get; set; }
        /// <summary>
        /// Missing from the JSON, TimeSpan values deserialize to zero.
        /// </summary>
        [JsonProperty(PropertyName = "Position")]
        public TimeSpan Position { get; set; }
        [JsonProperty(PropertyName = "Id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "ProductId")]
        public string ProductId { get; set; }
        [JsonProperty(PropertyName = "Title")]
        public string Title { get; set; }
        [JsonProperty(PropertyName = "Duration")]
        public TimeSpan Duration { get; set; }
        [JsonProperty(PropertyName = "Author")]
        public string Author { get; set; }
        /// <summary>"MTP" for an MTP device; else a storage device.</summary>
        [JsonProperty(PropertyName = "Protocol")]
        public string Protocol { get; set; }
        [JsonProperty(PropertyName = "IdVendor")]
        public int IdVendor { get; set; }
        [JsonProperty(PropertyName = "IdProduct")]
        public int IdProduct { get; set; }
    }
}
