/*
 * Result shape for the delete-title command, holding a result code, device storage info and error
 * text.
 */
using Evtalor.Logging;

namespace ValsaRex.EvtalorReadyDevices.DeleteTitleFromDevice
{
    public class DeleteTitleFromDeviceResponse
    {
        public enum DeleteTitleFromDeviceResult
        {
            Success,
            Failed,
            NoInputFiles,
            TargetPathNotFound,
            DeviceNotFound
        }

        public const string DeleteTitleFromDeviceCommandName = nameof(DeleteTitleFromDevice);

        /// <summary>
        /// An unset Result reads as Success, because Success is the enum's zero value.
        /// </summary>
        public DeleteTitleFromDeviceResult Result { get; set; }

        public EvtalorReadyDeviceStorageInfoBase Storage { get; set; }

        public string Error { get; set; }
    }
}
