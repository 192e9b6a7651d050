/*
 * Wraps a Windows Portable Devices connection to one device: it finds the device by id among those
 * the device manager reports, opens and closes it, and reads or changes its content. GetDeviceInfo
 * walks every storage and its folders recursively, keeping audio or unspecified-type files, and
 * turns them into storage and title records whose paths join storage, parent and object ids with
 * the directory separator. TransferContentToDevice resolves or creates the target folder chain,
 * streams a local file into a new object in chunks while checking for cancellation and writing a
 * progress file, then finds the new object by name and sets extra properties on it. Activation
 * data is read and written through a native library keyed by the device-manager id. Content calls
 * all go through the single device object that Connect opens.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using PortableDeviceApiLib;
using Evtalor.Logging;
using ValsaRex.EvtalorReadyDevices.TransferFileToDevice;
using ValsaRex.EvtalorReadyDevices.CancelTransfer;

namespace ValsaRex.EvtalorReadyDevices.Mtp
{
    /// <summary>
    /// Instances come only from FromId, since the constructor is private; each holds its own device
    /// object, which Connect and Disconnect open and close.
    /// </summary>
    public class PortableDevice
    {
        /// <summary>
        /// Makes repeated Connect or Disconnect calls do nothing; it is set only after Open returns
        /// without throwing.
        /// </summary>
        private bool _isConnected;
        private readonly PortableDeviceClass _device;
        /// <summary>
        /// Serial number read on the first GetDeviceInfo call and cached; it differs from _id,
        /// which is the device-manager id used for Open and the activation calls.
        /// </summary>
        private string _deviceId;
        private readonly string _id;

        public string Id => _id;

        /// <summary>
        /// Creates the device object without opening it; Connect opens it later with _id.
        /// </summary>
        private PortableDevice(string id)
        {
            _device = new PortableDeviceClass();
            _id = id;
        }

        /// <summary>
        /// Queries the manager twice: first to learn how many devices exist, then to fill an array
        /// of that size, passing its first element by reference so the interop layer writes all ids
        /// into the array. Matching ignores case; it returns null when no devices are present or
        /// none matches.
        /// </summary>
        private static PortableDevice FromIdWithOptionalLogging(string id, bool enableLogging)
        {
            var deviceManager = new PortableDeviceManager();
            deviceManager.RefreshDeviceList();
            // After the first GetDevices call deviceCount holds the number of devices, which sizes
            // the array below.
            uint deviceCount = 1;
            string firstDeviceId = null;
            deviceManager.GetDevices(ref firstDeviceId, ref deviceCount);
            if (deviceCount == 0)
            {
                if (enableLogging)
                    Log.WriteWarning("FromIdWithOptionalLogging: deviceManager.GetDevices returned 0 devices");
                return null;
            }
            var deviceIds = new string[deviceCount];
            deviceManager.GetDevices(ref deviceIds[0], ref deviceCount);
            // With logging on, each id checked before a match is written as a warning, so a failed
            // lookup leaves a list of the devices that were seen.
            foreach (var deviceId in deviceIds)
            {
                if (deviceId.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                    return new PortableDevice(deviceId);
                if(enableLogging)
                    Log.WriteWarning($"FromIdWithOptionalLogging: deviceId - {deviceId}");
            }
            return null;
        }

        /// <summary>
        /// A failed first lookup is retried with logging on, so warnings appear only when the
        /// device is still missing; the retry refreshes the device list again. A null or empty id
        /// returns null at once without touching the manager.
        /// </summary>
        public static PortableDevice FromId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                Log.WriteError("FromId: id is null or empty");
                return null;
            }
            var portableDevice = FromIdWithOptionalLogging(id, false);
            if (portableDevice != null)
                return portableDevice;
            // if not found the first time, try again with logging enabled
            return FromIdWithOptionalLogging(id, true);
        }

        /// <summary>
        /// Opens the device with an empty client-information set; a call while connected does
        /// nothing. If Open throws, the flag stays false, so a later call tries again.
        /// </summary>
        public void Connect()
        {
            if (_isConnected)
                return;
            var clientInfo = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();
            _device.Open(_id, clientInfo);
            _isConnected = true;
        }

        /// <summary>
        /// Closes only after a successful Connect; calling it while disconnected does nothing.
        /// </summary>
        public void Disconnect()
        {
            if (!_isConnected)
                return;
            _device.Close();
            _isConnected = false;
        }

        /// <summary>
        /// Produces a PROPVARIANT holding the string by storing it under a fixed property key in a
        /// temporary values set and reading it back; DeleteFile adds the result to its object-id
        /// collection.
        /// </summary>
        private static void StringToPropVariant(string value, out tag_inner_PROPVARIANT propvarValue)
        {
            var propVariants = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();
            var pKey = new _tagpropertykey();
            pKey.fmtid = new Guid(0xEF6B490D, 0x5CD8, 0x437A, 0xAF, 0xFC, 0xDA, 0x8B, 0x60, 0xEE, 0x4A, 0x3C);
            pKey.pid = 2;
            propVariants.SetStringValue(ref pKey, value);
            propVariants.GetValue(ref pKey, out propvarValue);
        }

        /// <summary>
        /// For example, a path with elements S, P and O joined by the directory separator yields O;
        /// a path with no separator returns the whole string.
        /// </summary>
        private static string GetObjectIdFromPath(string path)
        {
            // Expects the storage\parent\object form built in GetDeviceInfo and returns the last
            // element, the object's id.
            string[] pathElements = path.Split(System.IO.Path.DirectorySeparatorChar);
            return pathElements[pathElements.Length - 1];
        }

        /// <summary>
        /// Deletes exactly one object, found from the last element of the path; the per-object
        /// results collection is not read afterwards.
        /// </summary>
        public void DeleteFile(string path)
        {
            // The last element of the path is passed as the object to delete.
            var objectId = GetObjectIdFromPath(path);

            _device.Content(out IPortableDeviceContent pContent);

            // Properties
            tag_inner_PROPVARIANT oProperty = new tag_inner_PROPVARIANT();

            StringToPropVariant(objectId, out oProperty);

            // Object IDs
            var oObjectIDs = (new PortableDeviceTypesLib.PortableDevicePropVariantCollectionClass()) as IPortableDevicePropVariantCollection;

            oObjectIDs.Add(ref oProperty);

            // Delete files
            IPortableDevicePropVariantCollection results = null;
            // The first argument is the delete options value, passed as zero.
            pContent.Delete(0, oObjectIDs, ref results);
        }

        /// <summary>
        /// Returns 0 and logs a warning when the property is missing or unreadable, so callers
        /// treat 0 as "not available"; CreateRootFolder relies on this to skip children that report
        /// no capacity.
        /// </summary>
        private static ulong GetUnsignedLargeIntegerValueNoThrow(IPortableDeviceValues values, _tagpropertykey key, string keyName)
        {
            try
            {
                values.GetUnsignedLargeIntegerValue(ref key, out ulong value);
                return value;
            }
            catch(Exception ex)
            {
                Log.WriteWarning($"PortableDevice.GetUnsignedLargeIntegerValueNoThrow: key - {keyName}",ex);
                return 0;
            }
        }

        private static ulong GetStorageCapacity(IPortableDeviceValues values)
        {
            return GetUnsignedLargeIntegerValueNoThrow(values, MtpConstants.StorageCapacityProperty, "StorageCapacity");
        }

        private static ulong GetStorageFreeSpace(IPortableDeviceValues values)
        {
            return GetUnsignedLargeIntegerValueNoThrow(values, MtpConstants.StorageFreeSpaceProperty, "StorageFreeSpace");
        }

        /// <summary>
        /// Returns Guid.Empty and logs a warning when the read fails, so callers comparing against
        /// content types simply find no match.
        /// </summary>
        private static Guid GetGuidValueNoThrow(IPortableDeviceValues values, _tagpropertykey key, string keyName)
        {
            Guid value = Guid.Empty;
            try
            {
                values.GetGuidValue(ref key, out value);
            }
            catch (Exception ex)
            {
                Log.WriteWarning($"PortableDevice.GetGuidValueNoThrow: key - {keyName}", ex);
            }
            return value;
        }

        private static Guid GetContentType(IPortableDeviceValues values)
        {
            return GetGuidValueNoThrow(values, MtpConstants.ContentTypeProperty, "ContentType");
        }

        /// <summary>
        /// Unlike the numeric and Guid readers, a failure here is logged as an error; the result is
        /// then null.
        /// </summary>
        private static string GetStringValueNoThrow(IPortableDeviceValues values, _tagpropertykey key, string keyName)
        {
            string value = null;
            try
            {
                values.GetStringValue(ref key, out value);
            }
            catch (Exception ex)
            {
                Log.WriteError($"PortableDevice.GetStringValueNoThrow: keyName - {keyName}", ex);
            }
            return value;
        }

        /// <summary>
        /// Shared property-set id for the extension keys below, each pairing it with a different
        /// property number. It must stay declared above the static keys that use it, because static
        /// field initializers run in textual order and a later declaration would leave those keys
        /// with an empty Guid.
        /// </summary>
        private static Guid MtpExtensionGuid = new Guid(0x4D545058, 0x1A2E, 0x4106, 0xA3, 0x57, 0x77, 0x1E, 0x08, 0x19, 0xFC, 0x56);

        public static readonly _tagpropertykey WPD_PROPERTY_MTP_EXT_RESPONSE_PARAMS = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1004u };

        public static readonly _tagpropertykey WPD_PROPERTY_MTP_EXT_VENDOR_OPERATION_CODES = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1005u };
        /// <summary>
        /// Keys declared without static are copied into every instance, and those without readonly
        /// can be reassigned per instance.
        /// </summary>
        public _tagpropertykey WPD_PROPERTY_MTP_EXT_OPERATION_CODE = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1001u };
        public _tagpropertykey WPD_PROPERTY_MTP_EXT_OPERATION_PARAMS = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1002u };
        public _tagpropertykey WPD_PROPERTY_MTP_EXT_RESPONSE_CODE = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1003u };
        public _tagpropertykey WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1006u };
        public _tagpropertykey WPD_PROPERTY_MTP_EXT_TRANSFER_TOTAL_DATA_SIZE = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1007u };

        public static readonly _tagpropertykey WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_TO_READ = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1008u };
        public static readonly _tagpropertykey WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_READ = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1009u };
        public static readonly _tagpropertykey WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_TO_WRITE = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1010u };
        public static readonly _tagpropertykey WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_WRITTEN = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1011u };
        public _tagpropertykey WPD_PROPERTY_MTP_EXT_TRANSFER_DATA = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1012u };
        public _tagpropertykey WPD_PROPERTY_MTP_EXT_OPTIMAL_TRANSFER_BUFFER_SIZE = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1013u };
        public _tagpropertykey WPD_PROPERTY_MTP_EXT_VENDOR_EXTENSION_DESCRIPTION = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 1014u };

        public readonly _tagpropertykey WPD_COMMAND_MTP_EXT_EXECUTE_COMMAND_WITHOUT_DATA_PHASE = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 12u };
        public readonly _tagpropertykey WPD_COMMAND_MTP_EXT_EXECUTE_COMMAND_WITH_DATA_TO_READ = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 13u };
        public readonly _tagpropertykey WPD_COMMAND_MTP_EXT_EXECUTE_COMMAND_WITH_DATA_TO_WRITE = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 14u };
        public readonly _tagpropertykey WPD_COMMAND_MTP_EXT_READ_DATA = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 15u };
        public _tagpropertykey WPD_COMMAND_MTP_EXT_WRITE_DATA = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 16u };
        public _tagpropertykey WPD_COMMAND_MTP_EXT_END_DATA_TRANSFER = new _tagpropertykey { fmtid = MtpExtensionGuid, pid = 17u };

        /// <summary>
        /// The three common command keys repeat the same property-set id in full, so changing it
        /// means editing each line.
        /// </summary>
        public _tagpropertykey WPD_PROPERTY_COMMON_COMMAND_CATEGORY = new _tagpropertykey { fmtid = new Guid(0xF0422A9C, 0x5DC8, 0x4440, 0xB5, 0xBD, 0x5D, 0xF2, 0x88, 0x35, 0x65, 0x8A), pid = 1001u };
        public _tagpropertykey WPD_PROPERTY_COMMON_COMMAND_ID = new _tagpropertykey { fmtid = new Guid(0xF0422A9C, 0x5DC8, 0x4440, 0xB5, 0xBD, 0x5D, 0xF2, 0x88, 0x35, 0x65, 0x8A), pid = 1002u };
        public static _tagpropertykey WPD_PROPERTY_COMMON_HRESULT = new _tagpropertykey { fmtid = new Guid(0xF0422A9C, 0x5DC8, 0x4440, 0xB5, 0xBD, 0x5D, 0xF2, 0x88, 0x35, 0x65, 0x8A), pid = 1003u };

        public static _tagpropertykey WPD_PROPERTY_SERVICE_METHOD_HRESULT = new _tagpropertykey { fmtid = new Guid(0x2D521CA8, 0xC1B0, 0x4268, 0xA3, 0x42, 0xCF, 0x19, 0x32, 0x15, 0x69, 0xBC), pid = 1005u };

        private static string GetObjectName(IPortableDeviceValues values)
        {
            return GetStringValueNoThrow(values, MtpConstants.PropertyName, "ObjectName");
        }

        private static string GetObjectFileName(IPortableDeviceValues values)
        {
            return GetStringValueNoThrow(values, MtpConstants.PropertyOriginalFileName, "OriginalFileName");
        }

        private static string GetSerialNumber(IPortableDeviceValues values)
        {
            return GetStringValueNoThrow(values, MtpConstants.SerialNumberProperty, "SerialNumber");
        }

        /// <summary>
        /// Reads all supported properties of a storage object; a capacity of zero, including a
        /// failed read, gives null so the caller skips the object. The folder name comes from the
        /// OriginalFileName property and may be null.
        /// </summary>
        private static PortableDeviceRootFolder CreateRootFolder(IPortableDeviceProperties properties, string objectId)
        {
            properties.GetSupportedProperties(objectId, out IPortableDeviceKeyCollection keys);
            properties.GetValues(objectId, keys, out IPortableDeviceValues values);
            var storageCapacity = GetStorageCapacity(values);
            if(storageCapacity == 0)
            {
                Log.WriteWarning($"PortableDevice.CreateRootFolder: cannot get storage capacity, objectId - {objectId}");
                return null;
            }
            var storageFreeSpace = GetStorageFreeSpace(values);
            var objectFileName = GetObjectFileName(values);
            return new PortableDeviceRootFolder(objectId, objectFileName) { Capacity = storageCapacity, FreeSpace = storageFreeSpace };
        }

        /// <summary>
        /// Folders become PortableDeviceFolder and audio or unspecified content becomes a file
        /// built by EvtalorPortableDeviceFile.Create; an object with no name or any other content
        /// type gives null, which callers skip.
        /// </summary>
        private static PortableDeviceObject CreatePortableDeviceObject(IPortableDeviceProperties properties, string objectId, string parentId)
        {
            properties.GetSupportedProperties(objectId, out IPortableDeviceKeyCollection keys);
            properties.GetValues(objectId, keys, out IPortableDeviceValues values);
            var objectName = GetObjectName(values);
            if (string.IsNullOrEmpty(objectName))
            {
                Log.WriteWarning($"PortableDevce.CreatePortableDeviceObject :GetObjectName returned null or empty. objectId - {objectId}, parentId - {parentId}");
                return null;
            }
            var contentType = GetContentType(values);
            if (contentType == MtpConstants.ContentTypeFolder)
                return new PortableDeviceFolder(objectId, objectName);
            if (contentType == MtpConstants.ContentTypeAudio || contentType == MtpConstants.ContentTypeUnspecified)
            {
                var newFile = EvtalorPortableDeviceFile.Create(values, properties, keys, objectId, objectName, parentId);
                return newFile;
            }
            return null;
        }

        /// <summary>
        /// Walks a folder's children one id at a time, recursing into subfolders and appending
        /// files to the same list, so a storage's Files list holds its whole subtree flat, without
        /// folder entries.
        /// </summary>
        private static void EnumContent(IPortableDeviceContent content, IPortableDeviceProperties properties, PortableDeviceFolder parent, IList<PortableDeviceObject> files)
        {
            content.EnumObjects(0, parent.Id, null, out IEnumPortableDeviceObjectIDs objectIds);
            uint fetched = 0;
            do
            {
                objectIds.Next(1, out string objectId, ref fetched);
                // Next sets fetched to 0 after the last id; continue then jumps to the loop test,
                // which ends the loop.
                if (fetched == 0)
                    continue;
                var portableDeviceObject = CreatePortableDeviceObject(properties, objectId, parent.Id);
                if (portableDeviceObject == null)
                    continue;
                if(portableDeviceObject is PortableDeviceFolder)
                    EnumContent(content, properties, (PortableDeviceFolder)portableDeviceObject, files);
                else if (portableDeviceObject is EvtalorPortableDeviceFile)
                    files.Add(portableDeviceObject);
            } while (fetched != 0);
        }

        /// <summary>
        /// Builds a synthetic root for the device object whose children are the storages; each
        /// storage reporting a capacity is added and its subtree enumerated into its own Files
        /// list.
        /// </summary>
        private static PortableDeviceRootFolder EnumRootFolders(IPortableDeviceContent content, IPortableDeviceProperties properties)
        {
            var root = new PortableDeviceRootFolder(MtpConstants.DeviceObjectId, "DEVICE");
            content.EnumObjects(0, root.Id, null, out IEnumPortableDeviceObjectIDs objectIds);
            uint fetched = 0;
            do
            {
                objectIds.Next(1, out string objectId, ref fetched);
                if (fetched == 0)
                    continue;
                var rootChild = CreateRootFolder(properties, objectId);
                if (rootChild == null)
                    continue;
                root.Folders.Add(rootChild);
                EnumContent(content, properties, rootChild, rootChild.Files);
            } while (fetched != 0);
            return root;
        }

        /// <summary>
        /// Returns true on every path that completes; failures in the device calls surface as
        /// exceptions. Activation data is fetched on every call, before the serial number, and its
        /// result code is not used here.
        /// </summary>
        public bool GetDeviceInfo(EvtalorReadyDeviceInfo deviceInfo)
        {
            _device.Content(out IPortableDeviceContent content);
            content.Properties(out IPortableDeviceProperties properties);
            properties.GetSupportedProperties(MtpConstants.DeviceObjectId, out IPortableDeviceKeyCollection deviceKeys);
            properties.GetValues(MtpConstants.DeviceObjectId, deviceKeys, out IPortableDeviceValues deviceValues);
            deviceInfo.ActivationData = GetActivationData(out int result);

            // The serial number is read once and cached, so later calls reuse it without querying
            // the device again.
            if (string.IsNullOrEmpty(_deviceId))
            {
                // DeviceSerialNumber
                _deviceId = GetSerialNumber(deviceValues);
                if(string.IsNullOrEmpty(_deviceId))
                    Log.WriteWarning($"GetDeviceInfo: GetSerialNumber returned null or empty device id for MTP device {_id}");
            }
            deviceInfo.DeviceId = _deviceId;
            var root = EnumRootFolders(content, properties);
    
            // Only root folders with non-zero capacity produce storage records; when there are
            // none, StorageList stays null.
            foreach (var f in root.Folders)
            {
                var folder = f as PortableDeviceRootFolder;
                if (folder == null || folder.Capacity == 0)
                    continue;
                var storageInfo = new EvtalorReadyDeviceStorageInfo
                {
                    Name = f.Name,
                    TotalSpace = (long)folder.Capacity,
                    FreeSpace = (long)folder.FreeSpace,
                    Path = folder.Id
                };
                if (f.Files != null)
                {
                    storageInfo.TitlesList = new List<EvtalorReadyDeviceTitle>();
                    foreach (var fileObject in f.Files)
                    {
                        // The cast holds because EnumContent adds only EvtalorPortableDeviceFile
                        // objects to Files.
                        var file = (EvtalorPortableDeviceFile)fileObject;
                        // The path joins storage id, file.Path and file id with the directory
                        // separator, so GetObjectIdFromPath recovers the file id as the last
                        // element; storage S, path P and id O give S\P\O on Windows.
                        var title = new EvtalorReadyDeviceTitle
                        {
                            Title = file.Name,
                            ProductId = file.ProductId,
                            Size = (long)file.Size,
                            CurrentPosition = file.PlaybackPos,
                            Path = $"{folder.Id}{System.IO.Path.DirectorySeparatorChar}{file.Path}{System.IO.Path.DirectorySeparatorChar}{file.Id}",
                            Duration = file.Duration
                        };
                        storageInfo.TitlesList.Add(title);
                    }
                }
                if (deviceInfo.StorageList == null)
                    deviceInfo.StorageList = new List<EvtalorReadyDeviceStorageInfo>();
                deviceInfo.StorageList.Add(storageInfo);
            }
            return true;
        }

        private const int ErrorBufSize = 2048;

        /// <summary>
        /// Native entry points keyed by the device-manager id; a message is written into the error
        /// builder, whose capacity is passed as errorBufSize.
        /// </summary>
        [DllImport("EvtalorDeviceActivation.dll", EntryPoint = "GetEvtalorActivationData")]
        public static extern int GetEvtalorActivationData(string deviceId,
            [Out] byte[] activationData,
            StringBuilder error, int errorBufSize);

        [DllImport("EvtalorDeviceActivation.dll", EntryPoint = "SetEvtalorActivationData")]
        public static extern int SetEvtalorActivationData(string deviceId,
            [In] byte[] activationData,
            StringBuilder error, int errorBufSize);

        /// <summary>
        /// Returns the filled buffer only when the native call returns 0; otherwise null, with
        /// result holding the native code, or the exception's HResult when the call itself throws,
        /// for example when the library cannot be loaded.
        /// </summary>
        private byte[] GetActivationData(out int result)
        {
            try
            {
                var error = new StringBuilder(ErrorBufSize);
                var activationData = new byte[560];
                result = GetEvtalorActivationData(Id, activationData, error, ErrorBufSize);
                if (result == 0)
                    return activationData;
                Log.WriteError($"PortableDevice.GetActivationData: error - {error}");
                return null;
            }
            catch(Exception ex)
            {
                result = ex.HResult;
                Log.WriteError($"PortableDevice.GetActivationData:", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns 0 on success, otherwise the native result or the exception's HResult, so callers
        /// receive one error code in either case.
        /// </summary>
        public int SetActivationData(byte[] activationData)
        {
            try
            {
                var error = new StringBuilder(ErrorBufSize);
                int activationResult = SetEvtalorActivationData(Id, activationData, error, ErrorBufSize);
                if (activationResult != 0)
                    Log.WriteError($"PortableDevice.SetActivationData: error - {error}");
                return activationResult;
            }
            catch(Exception ex)
            {
                Log.WriteError($"PortableDevice.SetActivationData:", ex);
                return ex.HResult;
            }
        }

        /// <summary>
        /// Resolves a relative folder path below parentId one element at a time: it scans the
        /// children for a folder whose OriginalFileName matches the first element ignoring case,
        /// then recurses with the rest. When no child matches, create decides between making the
        /// folder and continuing below it, or returning null. An empty path, or one made only of
        /// separators, returns parentId itself.
        /// </summary>
        private static string GetChildFolder(IPortableDeviceContent content, string parentId, IPortableDeviceProperties properties, string childPath, bool create)
        {
            if (string.IsNullOrEmpty(childPath))
                return parentId;
            string[] parts = childPath.Split(new[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return parentId;
    
            // get the folder object ids
            content.EnumObjects(0, parentId, null, out IEnumPortableDeviceObjectIDs objectIds);
            uint fetched = 0;
            do
            {
                objectIds.Next(1, out string objectId, ref fetched);
                if (fetched == 0)
                    continue;
                properties.GetSupportedProperties(objectId, out IPortableDeviceKeyCollection keys);
                properties.GetValues(objectId, keys, out IPortableDeviceValues values);
                var objectFileName = GetObjectFileName(values);
                // Both the name and the folder content type must match; a file with the same name
                // as the wanted folder is passed over.
                if (!parts[0].Equals(objectFileName, StringComparison.InvariantCultureIgnoreCase))
                    continue;
                var contentType = GetContentType(values);
                if (contentType != MtpConstants.ContentTypeFolder)
                    continue;
                // Drops the first element and its following separator; A\B\C with first element A
                // leaves B\C, while a single element leaves null, which ends the recursion.
                childPath = parts.Length == 1 ? null : childPath.Substring(parts[0].Length + 1);
                return GetChildFolder(content, objectId, properties, childPath, create);
            } while (fetched != 0);
            if (!create)
                return null;
            // Reached only when no child folder matched the first element.
            var requiredValues = PortableDeviceFolder.GetRequiredPropertiesForContentType(parentId, parts[0]);
            string objectID = null;
            content.CreateObjectWithPropertiesOnly(requiredValues, ref objectID);
            if (parts.Length == 1)
                return objectID;
            // Cuts after the first occurrence of the element's text plus one separator to get the
            // remaining path below the new folder.
            childPath = childPath.Substring(childPath.IndexOf(parts[0], StringComparison.Ordinal) + parts[0].Length + 1);
            return GetChildFolder(content, objectID, properties, childPath, create);
        }

        /// <summary>
        /// Rebuilds the full device info, including a complete content walk, then returns the first
        /// storage whose id prefixes the path, or null.
        /// </summary>
        public EvtalorReadyDeviceStorageInfo GetStorageInfo(string path)
        {
            var deviceInfo = new EvtalorReadyDeviceInfo();
            GetDeviceInfo(deviceInfo);
            if (deviceInfo.StorageList != null)
            {
                foreach (EvtalorReadyDeviceStorageInfo storageInfo in deviceInfo.StorageList)
                {
                    if (path.StartsWith(storageInfo.Path))
                        return storageInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// The target path holds a storage id, an optional folder chain, then the object's file
        /// name. Returns the joined storage, parent and object id string, or null when the transfer
        /// is cancelled or the new object cannot be found by name afterwards.
        /// </summary>
        public string TransferContentToDevice(TransferFileToDeviceResponse response, string targetFolderPath, string filePath, string asin, string title, string author, string productId, TimeSpan duration, TimeSpan position)
        {
            string objectId = null;
            _device.Content(out IPortableDeviceContent pContent);
            IPortableDeviceProperties properties = null;
            string[] parts = targetFolderPath.Split(new[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // This last element is both the name the object is created under and the name
            // FindObject searches for after the commit.
            string objectFileName = parts[parts.Length - 1];
            // Folder Object Identifier
            string parentId;
            // S\name puts the object directly in storage S, while S\A\B\name resolves A\B below S,
            // creating missing folders.
            if (parts.Length <= 2)
                parentId = parts[0];
            else
            {
                pContent.Properties(out properties);
                string childPath = null;
                // Joins elements 1 to length-2 with separators; for S, A, B and name this builds
                // A\B.
                for (int i = 1; i < parts.Length - 1; ++i)
                {
                    if(childPath != null)
                        childPath += $"{System.IO.Path.DirectorySeparatorChar}";
                    childPath += parts[i];
                }
                parentId = GetChildFolder(pContent, parts[0], properties, childPath, true);
            }
            // An empty parent id is recorded in the response as FailedToCreateFolder.
            if (string.IsNullOrEmpty(parentId))
                response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.FailedToCreateFolder;
            // The size given to the device is the local file's length at this moment.
            var requiredValues = EvtalorPortableDeviceFile.GetRequiredPropertiesForContentType(parentId, objectFileName, title, author, productId, duration, position, (ulong)new System.IO.FileInfo(filePath).Length);
            uint pdwOptimalWriteBufferSize = 0;
            string cookie = null;
            // The device returns the optimal write size, used as the chunk size below, and a
            // stream whose data becomes the object when committed.
            pContent.CreateObjectWithPropertiesAndData(requiredValues, out PortableDeviceApiLib.IStream stream, ref pdwOptimalWriteBufferSize, ref cookie);
            var targetStream = (System.Runtime.InteropServices.ComTypes.IStream)stream;
            try
            {
                using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    long fileSize = fileStream.Length;
                    long totalReadCount = 0;
                    long lastPercent = 0;
                    // Progress is written to a file named after asin in the app's local data
                    // folder; with no asin no progress file is written.
                    string transferStatusFilePath = string.IsNullOrEmpty(asin) ? null : System.IO.Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, asin + ".transfer");
                    byte[] buffer = new byte[pdwOptimalWriteBufferSize];
                    int bytesRead;
                    do
                    {
                        // Cancellation is checked before each chunk; the stream is then reverted
                        // to discard the partly written object, and null is returned without
                        // Commit.
                        if(CancelTransferCommand.IsAsinInCancelTransferList(asin))
                        {
                            Log.WriteInfo($"TransferContentToDevice: cancelling transfer of {asin}");
                            try
                            {
                                targetStream.Revert();
                            }
                            catch(Exception ex)
                            {
                                Log.WriteError($"TransferContentToDevice: targetStream.Revert() for {asin}", ex);
                            }
                            return null;
                        }
                        bytesRead = fileStream.Read(buffer, 0, (int)pdwOptimalWriteBufferSize);
                        if (bytesRead <= 0)
                            break;
                        // Write needs a pointer to receive the written count; one native int is
                        // allocated per chunk and freed straight after, and the count is not read.
                        IntPtr pcbWritten = Marshal.AllocHGlobal(sizeof(int));
                        try
                        {
                            targetStream.Write(buffer, bytesRead, pcbWritten);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(pcbWritten);
                        }
                        // A zero-length file skips progress tracking, which avoids dividing by
                        // zero.
                        if (fileSize > 0)
                        {
                            totalReadCount += bytesRead;
                            // Integer percent written only when it changes; 3,500 of 10,000 bytes
                            // gives 35, so a transfer writes the file at most 100 times.
                            long percent = totalReadCount * 100 / fileSize;
                            if (lastPercent != percent)
                            {
                                lastPercent = percent;
                                if (!string.IsNullOrEmpty(transferStatusFilePath))
                                {
                                    try
                                    {
                                        System.IO.File.WriteAllText(transferStatusFilePath, $"{lastPercent}");
                                    }
                                    catch(Exception ex)
                                    {
                                        Log.WriteError($"TransferContentToDevice: Exception in File.WriteAllText: transferStatusFilePath - {transferStatusFilePath}", ex);
                                    }
                                }
                            }
                        }
                    } while (bytesRead > 0);
                }
                // Commit runs after the local file stream is closed and makes the written data the
                // device object.
                targetStream.Commit(0);
                // properties was fetched earlier only for paths with more than two elements.
                if (properties == null)
                    pContent.Properties(out properties);
                string copiedObjectId = FindObject(pContent, properties, parentId, objectFileName);
                if (!string.IsNullOrEmpty(copiedObjectId))
                {
                    // The returned id has the same storage, parent and object form that
                    // GetObjectIdFromPath splits, so its last element is the object's id.
                    objectId = $"{parts[0]}{System.IO.Path.DirectorySeparatorChar}{parentId}{System.IO.Path.DirectorySeparatorChar}{copiedObjectId}";
                    // Extra properties are set after the transfer; each step swallows its own
                    // failure, so the object id is still returned.
                    properties.GetSupportedProperties(copiedObjectId, out IPortableDeviceKeyCollection keys);
                    properties.GetValues(copiedObjectId, keys, out IPortableDeviceValues values);
                    _tagpropertykey key;
                    try
                    {
                        key = MtpConstants.PropertyProductId;
                        // The product id is stored here with an _aax suffix, unlike the plain
                        // productId passed in the creation properties.
                        values.SetStringValue(ref key, productId + "_aax");
                    }
                    catch(Exception)
                    {
                        // ignored
                    }
                    try
                    {
                        key = MtpConstants.PropertyPlaybackPosition;
                        // The position goes in as whole milliseconds; 90.5 seconds gives 90500.
                        values.SetSignedIntegerValue(ref key, (int)position.TotalMilliseconds);
                    }
                    catch(Exception)
                    {
                        // ignored
                    }
                    try
                    {
                        properties.SetValues(copiedObjectId, values, out IPortableDeviceValues results);
                    }
                    catch(Exception)
                    {
                        // ignored
                    }
                }
            }
            finally
            {
                // Releases the COM stream on every exit, including cancellation and exceptions.
                Marshal.ReleaseComObject(targetStream);
            }
            return objectId;
        }

        /// <summary>
        /// Returns the first child of parentId whose OriginalFileName equals the name ignoring
        /// case, or null; with duplicate names the first one enumerated wins.
        /// </summary>
        private static string FindObject(IPortableDeviceContent content, IPortableDeviceProperties properties, string parentId, string objectFileName)
        {
            content.EnumObjects(0, parentId, null, out IEnumPortableDeviceObjectIDs objectIds);
            uint fetched = 0;
            do
            {
                objectIds.Next(1, out string objectId, ref fetched);
                if (fetched == 0)
                    continue;
                properties.GetSupportedProperties(objectId, out IPortableDeviceKeyCollection keys);
                properties.GetValues(objectId, keys, out IPortableDeviceValues values);
                var fileName = GetObjectFileName(values);
                if (objectFileName.Equals(fileName, StringComparison.InvariantCultureIgnoreCase))
                    return objectId;
            } while (fetched != 0);
            return null;
        }

        /// <summary>
        /// Explicit 16-byte layout with the type tag at offset 0 and the value fields overlapping
        /// at offset 8, so writing one value field overwrites the others.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)]
        public struct PropVariant
        {
            [FieldOffset(0)] public short VariantType;

            [FieldOffset(8)] public IntPtr PointerValue; // Used for BSTRs, Interface Pointers, VariantArrays and VariantVectors
            [FieldOffset(8)] public Byte ByteValue;
            [FieldOffset(8)] public Int64 LongValue;
        }
    }
}
