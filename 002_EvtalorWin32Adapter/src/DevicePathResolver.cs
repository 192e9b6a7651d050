using Windows.Devices.Enumeration;
using Windows.Storage;

namespace EvtalorWin32Adapter
{
    public class DevicePathResolver
    {
        /// <summary>
        /// The storage device's mounted root: the path of the folder that StorageDevice.FromId
        /// gives for it.
        /// </summary>
        public string GetDevicePath(DeviceInformation device, StorageFolder folder)
        {
            return folder?.Path;
        }
    }
}
