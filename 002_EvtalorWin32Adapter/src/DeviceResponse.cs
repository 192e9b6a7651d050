/*
 * Gathers a device's details from two lookup responses and a storage folder into one object whose
 * values are set only in the constructor. The storage list and activation data come from the
 * device info response, the product and vendor ids come from the id response, and the name and
 * root path come from the folder.
 */
using ValsaRex.EvtalorReadyDevices;
using System.Collections.Generic;
using Windows.Storage;
using ValsaRex.EvtalorReadyDevices.GetEvtalorReadyDeviceInfo;
using ValsaRex.EvtalorReadyDevices.GetDeviceVidAndPid;

namespace EvtalorWin32Adapter
{
    public class DeviceResponse
    {
        public DeviceResponse(string deviceId, string activationId, GetEvtalorReadyDeviceInfoResponse evtalorReadyDeviceResponse, GetDeviceVidAndPidResponse deviceVidAndPidResponse, StorageFolder storageFolder)
        {
            DeviceId = deviceId;
            ActivationId = activationId;
            // The constructor reads nested members of both responses and the folder, so a null
            // argument or a null DeviceInfo throws here.
            StorageList = evtalorReadyDeviceResponse.DeviceInfo.StorageList;
            ProductId = deviceVidAndPidResponse.Pid;
            VendorId = deviceVidAndPidResponse.Vid;
            Name = storageFolder.DisplayName;
            StorageRootPath = storageFolder.Path;
            ActivationData = evtalorReadyDeviceResponse.DeviceInfo.ActivationData;
        }

        public List<EvtalorReadyDeviceStorageInfo> StorageList { get; private set; }

        public int ProductId { get; private set; }

        public int VendorId { get; private set; }

        public string Name { get; private set; }

        public byte[] ActivationData { get; private set; }

        public string DeviceId { get; private set; }

        public string ActivationId { get; private set; }

        public string StorageRootPath { get; private set; }

    }
}
