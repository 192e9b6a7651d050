/*
 * Result of the transfer command, serialized by Newtonsoft.Json, with Storage and Path left out
 * when null. FileSize, a non-nullable long, is always written, as 0 unless something sets it, as a
 * successful storage copy does. TransferFileToDeviceResponseCommandName is the name matched by
 * Supports.
 */
using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices.TransferFileToDevice
{
    public class TransferFileToDeviceResponse
    {
        public const string TransferFileToDeviceResponseCommandName = "TransferFileToDeviceResponse";

        [JsonProperty(PropertyName = "Result")]
        public TransferFileToDeviceResult Result { get; set; }
        [JsonProperty(PropertyName = "Storage", NullValueHandling = NullValueHandling.Ignore)]
        public EvtalorReadyDeviceStorageInfoBase Storage { get; set; }
        [JsonProperty(PropertyName = "Path", NullValueHandling = NullValueHandling.Ignore)]
        public string Path { get; set; }
        [JsonProperty(PropertyName = "FileSize", NullValueHandling = NullValueHandling.Ignore)]
        public long FileSize { get; set; }
        [JsonProperty(PropertyName = "Error")]
        public string Error { get; set; }

        /// <summary>
        /// Under Newtonsoft's default enum handling members are written as their position numbers,
        /// so inserting one shifts the values clients see.
        /// </summary>
        public enum TransferFileToDeviceResult
        {
            Success,
            Failed,
            Cancelled,
            NoInputFiles,
            SourceFileNotFound,
            TargetPathNotFound,
            NotEnoughSpace,
            AccessDenied,
            FileAlreadyExists,
            FailedToCreateFolder,
            DeviceNotFound
        }
    }
}
