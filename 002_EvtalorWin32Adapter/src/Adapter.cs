using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ValsaRex.EvtalorReadyDevices.DeleteTitleFromDevice;
using ValsaRex.EvtalorReadyDevices.GetEvtalorReadyDeviceInfo;
using ValsaRex.EvtalorReadyDevices.GetDeviceVidAndPid;
using ValsaRex.EvtalorReadyDevices.SetActivationData;
using ValsaRex.EvtalorReadyDevices.TransferFileToDevice;
using Evtalor.Activation;
using Evtalor.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Devices.Enumeration;
using Windows.Devices.Portable;
using Windows.Storage;
using Windows.Web.Http;


namespace EvtalorWin32Adapter
{
    /// <summary>
    /// Interface in between Tauri and Native Code
    /// </summary>
    public class Adapter
    {
        /// <summary>
        /// Retry counter for GetDeviceInformation. It is shared by every call on this instance and
        /// reset when a device is found.
        /// </summary>
        public int requestAttempts;
        /// <summary>
        /// Will return the storage path of the third portable storage device found
        /// </summary>
        /// <returns>
        /// The path of the device storage
        /// </returns>
        public async Task<Object> GetDevicePathInformation(object task)
        {
            try
            {
                // Get all storage devices
                var deviceInformation = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.PortableStorageDevice);
                
                // Check if we have any devices
                if (deviceInformation == null || deviceInformation.Count < 3)
                {
                    throw new Exception("Insufficient devices found");
                }

                // Get the device path
                var folder = StorageDevice.FromId(deviceInformation[2].Id);
                if (folder == null)
                {
                    throw new Exception("Unable to get storage for device");
                }

                // Return the device path
                return folder.Path;
            }
            catch (Exception ex)
            {
                // Rethrow with more context
                throw new Exception($"Failed to get device path information: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Transfer content from a file SourceFilePath to a file TargetFilePath on the device
        /// </summary>
        /// <param name="task">Serialized <see cref="TransferFileToDeviceRequest"/></param>
        /// <returns>
        /// The <see cref="TransferFileToDeviceResponse"/> of the transfer
        /// </returns>
        public async Task<Object> TransferContent(object task)
        {
            var transferFileToDeviceCommand = new TransferFileToDeviceCommand();
            var req = JsonConvert.DeserializeObject<TransferFileToDeviceRequest>((string)task,
                new JsonSerializerSettings()
                {
                    Converters = { new DurationConverter() },
                });
            try
            {
                // MTP devices need the Windows device id and the MTP id derived from it, so the
                // request is rebuilt. MSC requests already carry usable file paths and are passed
                // through unchanged.
                if (req.Protocol.Equals("MTP"))
                {
                    var deviceId = (string) await GetMTPDeviceId(req.IdVendor, req.IdProduct);

                    // ProductId here is the dashed MTP id taken from the device id, not the
                    // numeric USB product id.
                    var productId = GetMTPId(deviceId);

                    // Create a request addressed to the MTP device
                    var restructuredReq = new TransferFileToDeviceRequest
                    {
                        TargetFilePath = req.TargetFilePath,
                        SourceFilePath = req.SourceFilePath,
                        Id = deviceId,
                        ProductId = productId,
                        Position = req.Position,
                        Duration = req.Duration,
                        Title = req.Title,
                        Author = req.Author,
                        Asin = req.Asin
                    };
                    var transferFileResponse =
                        await Task.Run(() => transferFileToDeviceCommand.ProcessMtpResponse(restructuredReq));
                        
                    var transferTitleResponse =
                        JsonConvert.DeserializeObject<TransferFileToDeviceResponse>(transferFileResponse);
                    // A response counts as a failure if it has any error text or any result other
                    // than Success. The error text is preferred in the message.
                    if (!string.IsNullOrEmpty(transferTitleResponse.Error) || !transferTitleResponse.Result.Equals(TransferFileToDeviceResponse.TransferFileToDeviceResult.Success))
                        throw new Exception("Transfer content failed: " + (transferTitleResponse.Error ?? transferTitleResponse.Result.ToString()));
                        
                    return transferTitleResponse;
                }
                else
                {
                    // MSC request - pass the original request through
                    var transferFileResponse =
                        await Task.Run(() => transferFileToDeviceCommand.Process((string)task));
                    var transferTitleResponse =
                        JsonConvert.DeserializeObject<TransferFileToDeviceResponse>(transferFileResponse);
                    if (!string.IsNullOrEmpty(transferTitleResponse.Error) || !transferTitleResponse.Result.Equals(TransferFileToDeviceResponse.TransferFileToDeviceResult.Success))
                        throw new Exception("Transfer content failed: " + (transferTitleResponse.Error ?? transferTitleResponse.Result.ToString()));
                    
                
                    return transferTitleResponse;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Delete a title from the device
        /// </summary>
        /// <param name="task">Serialized <see cref="DeleteTitleFromDeviceRequest"/></param>
        /// <returns>
        /// The <see cref="DeleteTitleFromDeviceResponse"/> of the deletion
        /// </returns>
        public async Task<Object> DeleteContent(object task)
        {
            try
            {
                var command = new DeleteTitleFromDeviceCommand();
                var req = JsonConvert.DeserializeObject<DeleteTitleFromDeviceRequest>((string)task);
                

                if (req.Protocol.Equals("MTP"))
                {
                    var deviceId = (string) await GetMTPDeviceId(req.VendorId, req.ProductId);
                    // Id is filled in with the resolved device id, and the request is
                    // re-serialized so that the command receives it.
                    req.Id = deviceId;

                    var deleteTitleResponse =
                        await Task.Run(() => command.Process(JsonConvert.SerializeObject(req)));
                    var deleteResponse = JsonConvert.DeserializeObject<DeleteTitleFromDeviceResponse>(deleteTitleResponse);
                    if (!string.IsNullOrEmpty(deleteResponse.Error) || !deleteResponse.Result.Equals(DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Success))
                        throw new Exception("Delete content failed: " + (deleteResponse.Error ?? deleteResponse.Result.ToString()));
                        
                    return deleteResponse;

                }
                else //MSC request - pass the original request through
                {
                    var deleteTitleResponse = await Task.Run(() => command.Process((string)task));
                    var deleteResponse = JsonConvert.DeserializeObject<DeleteTitleFromDeviceResponse>(deleteTitleResponse);
                    if (!string.IsNullOrEmpty(deleteResponse.Error) || !deleteResponse.Result.Equals(DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Success))
                        throw new Exception("Delete content failed: " +
                                            (deleteResponse.Error ?? deleteResponse.Result.ToString()));
                    return deleteResponse;
                }
            }
            catch (Exception e)
            {   
                // The inner exception is embedded as text rather than passed as InnerException.
                throw new Exception($"Unable to delete the content from the device ${e}.");

            }
        }

        /// <summary>
        /// Will fetch the activation data for the player and write it to the device
        /// </summary>
        /// <param name="task">
        /// Serialized <see cref="ActivationRequest"/>
        /// </param>
        /// <returns>The response of the activation command</returns>
        public async Task<Object> SetActivation(object task)
        {
            try
            {
                var activationRequest = JsonConvert.DeserializeObject<ActivationRequest>((string)task);
                // The license is fetched by customer token, which here is the request's playerId.
                var activationData =
                    await ActivateDeviceWithUrl("https://www.evtalor.com/license/licenseForCustomerToken?customer_token=" + activationRequest.playerId);
                    
                // A missing response stops activation before anything is written to the device.
                if (activationData == null)
                {
                    throw new Exception("Failed to retrieve activation data from server");
                }
                
                // The parsed activation bytes are what is written to the device, both through the
                // temp file for MTP and directly for MSC.
                var activation = new CActivationResponseDataParser(activationData).process();

                if (activation == null)
                {
                    throw new Exception("Unable to activate the device. Activation Data is null.");
                }

                var activationBase64 = Convert.ToBase64String(activation);

                if (activationRequest.protocol.Equals("MTP"))
                {
                    var deviceId = (string) await GetMTPDeviceId(activationRequest.vendorId,
                        activationRequest.productId);
                    try
                    {
                        var transferFileToDeviceCommand = new TransferFileToDeviceCommand();
                        
                        // Create a temporary file for the activation data
                        string tempPath = Path.GetTempPath();
                        // The temp file has a fixed name, so concurrent MTP activations would
                        // share it. It is deleted only after the transfer call returns.
                        string activationFilePath = Path.Combine(tempPath, "EvtalorActivation.sys");
                        
                        // Actually create and write the file
                        System.IO.File.Create(activationFilePath).Close();
                        if (System.IO.File.Exists(activationFilePath)) {
                            // Clears attributes such as read-only left on an earlier copy before
                            // the file is overwritten.
                            System.IO.File.SetAttributes(activationFilePath, System.IO.FileAttributes.Normal);
                            System.IO.File.WriteAllBytes(activationFilePath, activation);
                        }
                        
                        var deviceRequest = new TransferFileToDeviceRequest()
                        {
                            TargetFilePath = activationRequest.targetFilePath,
                            SourceFilePath = activationFilePath,
                            Id = deviceId
                        };

                        var activationResponse = JsonConvert.DeserializeObject<TransferFileToDeviceResponse>(
                            await Task.Run(() => transferFileToDeviceCommand.ProcessMTPActivation(deviceRequest)));
                            
                        // Clean up temp file
                        if (System.IO.File.Exists(activationFilePath))
                        {
                            System.IO.File.Delete(activationFilePath);
                        }
                        
                        if (!string.IsNullOrEmpty(activationResponse.Error) || !activationResponse.Result.Equals(TransferFileToDeviceResponse.TransferFileToDeviceResult.Success))
                            throw new Exception("MTP Activation failed: " +
                                                (activationResponse.Error ?? activationResponse.Result.ToString()));

                        return activationResponse;
                    }
                    catch (Exception e)
                    {
                        throw new Exception($"Error while creating activation file ${e}");
                    }
                }
                else //MSC request - just use the container path
                {
                    var setActivationData = new SetActivationDataRequest();
                    setActivationData.ActivationData = activation;
                    // Builds the target path by joining storageRoot, activationFolder and
                    // activationFile with Windows backslashes.
                    setActivationData.ActivationDataFilePath = activationRequest.storageRoot + "\\" + activationRequest.activationFolder + "\\" + activationRequest.activationFile;
                    var request = setActivationData;
                    
                    var setActivationDataCommand = new SetActivationDataCommand();
                    var activiationResponse = JsonConvert.DeserializeObject<SetActivationDataResponse>(
                        await Task.Run(() =>
                            setActivationDataCommand.Process(JsonConvert.SerializeObject(request))));
                    if (!string.IsNullOrEmpty(activiationResponse.Error) || !activiationResponse.Result.Equals(SetActivationDataResponse.SetActivationDataResult.Success))
                        throw new Exception("MSC Activation failed: " + activiationResponse.Error);
                    return activiationResponse;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Unable to activate the device ${ex}.");
            }
        }


        /// <summary>
        /// Will return the vendor Id and product Id of the device with the given device Id
        /// </summary>
        /// <param name="task">
        /// Serialized <see cref="ValsaRex.EvtalorReadyDevices.GetDeviceVidAndPid.GetDeviceVidAndPidRequest"/>
        /// </param>
        /// <returns>
        /// The <see cref="ValsaRex.EvtalorReadyDevices.GetDeviceVidAndPid.GetDeviceVidAndPidResponse"/>
        /// </returns>
        public async Task<Object> GetDeviceVidAndPid(object task)
        {
            try
            {
                var command = new GetDeviceVidAndPidCommand();
                // The task string is passed to the command unchanged. A non-Success result throws
                // even when no error text is present.
                var getDeviceVidAndPidResponse =
                    JsonConvert.DeserializeObject<GetDeviceVidAndPidResponse>(await Task.Run(() =>
                        command.Process((string) task)));
                if (!string.IsNullOrEmpty(getDeviceVidAndPidResponse.Error) || !getDeviceVidAndPidResponse.Result.Equals(GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.Success))
                    throw new Exception("Get device VID/PID failed: " + (getDeviceVidAndPidResponse.Error));
                return getDeviceVidAndPidResponse;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get device VID/PID: " + ex.Message, ex);
            }
        }

        public async Task<Object> GetEvtalorReadyDeviceInformation(object task)
        {
            try
            {
                // The task string is passed through unchanged. Any error text or non-Success
                // result becomes an exception.
                var command = new GetEvtalorReadyDeviceInfoCommand();
                var result = await Task.Run(() =>  command.Process((string)task));
                var response = JsonConvert.DeserializeObject<GetEvtalorReadyDeviceInfoResponse>(result);
                
                if (!string.IsNullOrEmpty(response.Error) || 
                    !response.Result.Equals(GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.Success))
                    throw new Exception("Failed to get Evtalor Ready device information: " + response.Error);
                
                return response;
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving Evtalor Ready device information: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the first '#'-containing portable storage id whose VID/PID match and are in the
        /// supported MTP list. Otherwise it throws and lists every id it saw.
        /// </summary>
        public async Task<Object> GetMTPDeviceId(int vendorId, int productId)
        {
            try
            {
                var deviceInformation = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.PortableStorageDevice);
                
                var deviceIds = new ArrayList();
                foreach (var device in deviceInformation)
                {
                    deviceIds.Add(device.Id);
                    // Ids without '#' carry no VID/PID segments, so they are skipped.
                    if (device.Id.Contains("#"))
                    {
                        if (isSupportedMTPDevice(vendorId, productId) && isSameProductIdAndVendorId(vendorId, productId, device.Id))
                        {
                            return device.Id;
                        }
                    }
                }

                var deviceIdsString = string.Join(" || ", deviceIds.ToArray());
                throw new Exception($"Unable to find a valid MTP Device Id with (#) in it DeviceIds: ${deviceIdsString}");
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get MTP device ID: " + ex.Message, ex);
            }
        }

        public async Task<Object> GetDeviceInformation(object task)
        {
            try
            {
                var deviceRequest = JsonConvert.DeserializeObject<DeviceRequest>((string)task);

                var deviceInformation = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.PortableStorageDevice);
            
                var deviceIds = new ArrayList();
                var deviceId = "";
                var vendorId = deviceRequest.vendorId;
                try
                {
                    foreach (var device in deviceInformation)
                    {
                        deviceId = device.Id;
                        deviceIds.Add(device.Id);
                        // Only ids containing '#' are considered. A supported MTP vendor/product
                        // pair takes the MTP path; every other pair takes the storage (MSC) path,
                        // on the devices whose id has the "Ven_" segment that GetDeviceId reads.
                        if (device.Id.Contains("#"))
                        {                        
                            if (isSupportedMTPDevice(vendorId, deviceRequest.productId))
                            {
                                if (isSameProductIdAndVendorId(vendorId, deviceRequest.productId, device.Id)) {
                                    var mtpResult = await GetDeviceInformationMTP(device, vendorId);
                                    if (mtpResult != null)
                                        return mtpResult;
                                }
                            }
                            else if (device.Id.Contains("Ven_"))
                            {
                                var mscResult = await GetDeviceInformationMSC(device, deviceRequest);
                                if (mscResult != null)
                                    return mscResult;
                            }
                        }
                    }

                    // Each pass re-enumerates the devices and calls this method again, so devices
                    // that appear late are picked up. requestAttempts is an instance field: it
                    // counts the passes of one lookup and is reset to 0 when a device is returned
                    // or the lookup fails. The exception here passes through the inner and outer
                    // catch, so it is wrapped twice.
                    if (requestAttempts >= 10)
                    {
                        var dIds = string.Join(" || ", deviceIds.ToArray());
                        throw new Exception($"Unable to find device information after ${requestAttempts} attempts. Last Device collection count ${deviceInformation.Count}. DeviceIds: ${dIds}. Current DeviceId: ${deviceId}");
                    }
                    requestAttempts += 1;
                    return await GetDeviceInformation(task);
                }catch(Exception e)
                {
                    requestAttempts = 0;
                    var dIds = string.Join(" || ", deviceIds.ToArray());
                    throw new Exception($"Unable to find device information error ${e}. DeviceIds: ${dIds}. Current Device Id: ${deviceId}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get device information: " + ex.Message, ex);
            }
        }

        private async Task<Object> GetDeviceInformationMSC(DeviceInformation device, DeviceRequest deviceRequest)
        {
            try 
            {
                var deviceId = GetDeviceId(device);
                var folder = StorageDevice.FromId(device.Id);
                
                var devicePathResolver = new DevicePathResolver();
                string devicePath = devicePathResolver.GetDevicePath(device, folder);
                
                // Validate device path exists before proceeding
                if (!Directory.Exists(devicePath))
                {
                    throw new DirectoryNotFoundException($"Device path not found: {devicePath}");
                }
                
                var getDeviceVidPid = new GetDeviceVidAndPidCommand();
                var vidPidResultSerialized = getDeviceVidPid.Process(JsonConvert.SerializeObject(new GetDeviceVidAndPidRequest() { DeviceId = deviceId }));
                var vidPidResult = JsonConvert.DeserializeObject<GetDeviceVidAndPidResponse>(vidPidResultSerialized);
                
                // Restructure the request with validated paths
                var deviceInfoRequest = JsonConvert.SerializeObject(new GetEvtalorReadyDeviceInfoRequest()
                {
                    ActivationDataFilePath = "",
                    EvtalorFolderPath = Path.Combine(devicePath, deviceRequest.evtalorHomeFolder),
                    DeviceStoragePathList = new List<string> { devicePath },
                    Id = "",
                    PlaybackPositionFilesFolder = Path.Combine(devicePath, deviceRequest.evtalorHomeFolder),
                    PlaybackPositionInBytes = false
                });

                var deviceInfoCommand = new GetEvtalorReadyDeviceInfoCommand();
                var deviceInfoResult = deviceInfoCommand.Process(deviceInfoRequest);
                
                if (string.IsNullOrEmpty(deviceInfoResult))
                {
                    throw new Exception("Device info command returned null response");
                }

                var deviceInfoResponse = JsonConvert.DeserializeObject<GetEvtalorReadyDeviceInfoResponse>(deviceInfoResult);
                if (deviceInfoResponse == null)
                {
                    throw new Exception("Failed to deserialize device info response");
                }
                
                // When the device's VID/PID do not match the request, this returns null so that
                // enumeration continues with the next device.
                if(deviceRequest.productId == vidPidResult.Pid && deviceRequest.vendorId == vidPidResult.Vid)
                {
                    // Vendors in this list get the ASCII conversion; any other vendor's id is read
                    // as hex digits.
                    int[] vids = { 3832, 49610  };
                    var activationId = GetActivationId(deviceId, !Array.Exists(vids, vid => vid == deviceRequest.vendorId) ? true : false);
                    // The 16-byte activation id is placed in a 20-byte buffer. The copy length is
                    // the id's character count, at most the id's 16 bytes, so a 12-character id
                    // copies 12 bytes and leaves the rest zero.
                    var activationBytes = new byte[20];
                    Array.Copy(activationId, activationBytes, Math.Min(deviceId.ToCharArray().Length, activationId.Length));
                    var encodedActivationId = Convert.ToBase64String(activationBytes);

                    // Base64 can contain '+', '/' and '='. Escaping keeps the value intact when it
                    // is placed in a URL. Twenty bytes encode to 28 characters before escaping.
                    var activationIdBase64EscapeOut = Uri.EscapeDataString(encodedActivationId);
                    requestAttempts = 0;
                    return new DeviceResponse(deviceId, activationIdBase64EscapeOut, deviceInfoResponse, vidPidResult, await StorageFolder.GetFolderFromPathAsync(devicePath));
                }
            }
            catch (Exception ex) 
            {
                throw ex;
            }
            return null;
        }

        private Task<Object> GetDeviceInformationMTP(DeviceInformation device, int vendorId)
        {
            var getDeviceVidPid = new GetDeviceVidAndPidCommand();
            var deviceInfoCommand = new GetEvtalorReadyDeviceInfoCommand();
            var deviceId = GetMTPId(device.Id);
            var folder = StorageDevice.FromId(device.Id);
            
            var vidPidResultSerialized = getDeviceVidPid.Process(JsonConvert.SerializeObject(new GetDeviceVidAndPidRequest() { DeviceId = deviceId }));
            var vidPidResult = JsonConvert.DeserializeObject<GetDeviceVidAndPidResponse>(vidPidResultSerialized);
            
            // For MTP the storage is addressed through the device id and the StorageDevice path,
            // so the folder and activation paths are left empty.
            var deviceInfoRequest = JsonConvert.SerializeObject(new GetEvtalorReadyDeviceInfoRequest(){
                ActivationDataFilePath = "",
                EvtalorFolderPath = "",
                DeviceStoragePathList = new List<string>() { folder.Path },
                Id = device.Id,
                PlaybackPositionFilesFolder = "",
                PlaybackPositionInBytes = false
            });
            var deviceInfoResult = deviceInfoCommand.Process(deviceInfoRequest);
            var deviceInfoResponse = JsonConvert.DeserializeObject<GetEvtalorReadyDeviceInfoResponse>(deviceInfoResult);

            // Same vendor rule as the storage path: vendors in this list get ASCII bytes, others
            // are read as hex. The id used is the MTP id with its dashes removed.
            int[] vids = { 3832, 49610  };
            var deviceIdNoDash = GetMTPIdWithoutDash(device.Id);
            var activationId = GetActivationId(deviceIdNoDash, !Array.Exists(vids, vid => vid == vendorId) ? true : false);
            var activationBytes = new byte[20];
            var deviceIdIdBytes = new byte[20];
            // Two 20-byte buffers come from the same activation id. They differ only in how many
            // bytes are copied: the dashless id's length for one, the dashed id's length for the
            // other, each at most the id's 16 bytes.
            Array.Copy(activationId, activationBytes, Math.Min(deviceIdNoDash.ToCharArray().Length, activationId.Length));
            Array.Copy(activationId, deviceIdIdBytes, Math.Min(deviceId.ToCharArray().Length, activationId.Length));
            var encodedActivationId = Convert.ToBase64String(activationBytes);
            var encodedDeviceIdBytes = Convert.ToBase64String(deviceIdIdBytes);

            var activationIdBase64EscapeOut = Uri.EscapeDataString(encodedActivationId);
            var deviceIdBase64EscapeOut = Uri.EscapeDataString(encodedDeviceIdBytes);
            
            requestAttempts = 0;
            return Task.FromResult((object)new DeviceResponse(deviceId, activationIdBase64EscapeOut, deviceInfoResponse, vidPidResult, folder));
        }

        /// <summary>
        /// Will return the storage folder of the portable storage device at the given index
        /// </summary>
        /// <param name="task">The index of the device as a string</param>
        /// <returns>
        /// The <see cref="StorageFolder"/> of the device
        /// </returns>
        public async Task<Object> GetDeviceStorageInformation(object task)
        {
            try
            {
                var deviceInformation = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.PortableStorageDevice);

                // The task must be a decimal integer string. Parse errors are wrapped by the catch
                // below.
                var deviceNumber = int.Parse((string)task);
        
                // Indexes at or above the device count are rejected before the lookup.
                if(deviceNumber >= deviceInformation.Count)
                {
                    throw new Exception($"Invalid device index: {deviceNumber}. Total devices: {deviceInformation.Count}");
                }
                var folder = StorageDevice.FromId(deviceInformation[deviceNumber].Id);

                if(folder == null)
                {
                    throw new Exception($"Unable to get storage for device at index {deviceNumber}");
                }

                return folder;
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to get device storage information: " + ex.Message, ex);
            }
        }

        public string GetDeviceId(DeviceInformation deviceInformation)
        {
            try
            {
                // The device id is the segment that follows the one carrying "Ven_", cut at its
                // first '&'. The "Ven_" segment must not be the last one, otherwise no id is
                // found.
                string[] idStrings = deviceInformation.Id.Split('#');
                for(int i = 0; i < idStrings.Length; i++)
                {
                    if(idStrings[i].Contains("Ven_") && (i < idStrings.Length - 1))
                    {
                        var vendorId = GetIdSubstring(idStrings[i], "Ven_");
                        var productId = GetIdSubstring(idStrings[i], "Prod_");
                        var version = GetIdSubstring(idStrings[i], "Rev_");

                        var deviceId = idStrings[i + 1].Split('&')[0];
                        
                        return deviceId;
                    }
                }
            }catch(Exception e){
                throw new Exception($"Cannot get deviceId, Id: ${deviceInformation.Id} error: ${e}");
            }
            throw new Exception("Cannot get deviceId external, Id: $" + deviceInformation.Id);
        }

        /// <summary>
        /// Each pair is (product id, vendor id) as "0x" plus hex. Convert.ToString produces
        /// lowercase digits without padding, so entries must be written the same way to match.
        /// </summary>
        private bool isSupportedMTPDevice(int vendorId, int productId)
        {
            List<KeyValuePair<string,string>> supportedDevices = new List<KeyValuePair<string, string>> 
            {
                new KeyValuePair<string, string>("0xc150", "0x1c71")
            };
            
            foreach(var supportedDevice in supportedDevices) 
            {
                // A product id of 0x1C71 becomes "0x1c71". A zero-padded or uppercase entry would
                // never be equal to it.
                var productIdHex = "0x" + Convert.ToString(productId, 16);
                var vendorIdHex = "0x" + Convert.ToString(vendorId, 16);
                if(supportedDevice.Key.Equals(productIdHex) && supportedDevice.Value.Equals(vendorIdHex)) 
                {
                    return true;
                }
            }
            return false;
        }

        private bool isSameProductIdAndVendorId(int vendorId, int productId, string deviceId)
        {
            // Checks the first '#' segment that holds both VID and PID, shaped like
            // "VID_xxxx&PID_yyyy". The values after the underscores are compared
            // case-insensitively against unpadded hex. Only that first segment is checked, so a
            // mismatch there returns false without looking further.
            string[] idStrings = deviceId.Split('#');
            for(int i = 0; i < idStrings.Length; i++)
            {
                if(idStrings[i].Contains("VID") && idStrings[i].Contains("PID"))
                {
                    string vidString = idStrings[i].Split('&')[0];
                    string pidString = idStrings[i].Split('&')[1];
                            
                    string idVendor = vidString.Split('_')[1];
                    string idProduct = pidString.Split('_')[1];
                    return idProduct.Equals(Convert.ToString(productId, 16), StringComparison.CurrentCultureIgnoreCase) && idVendor.Equals(Convert.ToString(vendorId, 16), StringComparison.CurrentCultureIgnoreCase);
                }
            }
            return false;
        }

        private static async Task<byte[]> ActivateDeviceWithUrl(string url)
        {
            return await RequestHelper.ReadByteResponse(
                await RequestHelper.SendRequestWithRetry(new RequestHelper.HttpRequestParameters
                {
                    Url = url.Replace("itms://", "https://"),
                    Method = HttpMethod.Get,
                    Name = "licenseForCustomerToken",
                    Authenticated = false
                }));
        }

        /// <summary>
        /// Will get the corresponding MTP id(generarted by microsoft) from the microsoft <c>DeviceInformation.Id</c>
        /// microsoft device ids are shaped like \\\\?\\usb#vid_00ca#2&amp;pid_0000#008c-57a-33112u#{6ac27878-a6fa-4155-ba85-f98f491d4f33}
        /// the id will be the 008c-57a-33112u from the following source id
        /// </summary>
        private static string GetMTPId(string id)
        {
            try
            {
                // Rejects null or blank ids before they are split.
                if(string.IsNullOrWhiteSpace(id))
                {
                    throw new Exception("Given Id is either null or whitespace. Id: $" + id);
                }

                // The last '#' segment is skipped because it holds the interface GUID, which also
                // contains dashes. The first other dashed segment without VID or PID is taken as
                // the MTP id.
                string[] idStrings = id.Split('#');
                for(int i = 0; i < idStrings.Length; i++)
                {
                    if(idStrings[i].Contains("-") && !idStrings[i].Contains("VID") && !idStrings[i].Contains("PID") && (i < idStrings.Length - 1))
                    {
                        return idStrings[i];
                    }
                }
                throw new Exception("Cannot parse the given MTP deviceId, Id: $" + id);

            }catch(Exception e){
                throw new Exception($"Cannot get MTP deviceId, Id: ${id} error: ${e}");
            }
        }
    
        private static string GetMTPIdWithoutDash(string id)
        {
            try
            {
                if(string.IsNullOrWhiteSpace(id))
                {
                    throw new Exception("Given Id to remove dash is either null or whitespace. Id: $" + id);
                }
                // Example: "008c-57a-33112u" becomes "008c57a33112u".
                return GetMTPId(id).Replace("-", "");
            }catch(Exception e)
            {
                throw new Exception($"Cannot get MTP deviceId without dash, Id: ${id} error: ${e}");
            }
        }

        private static string GetIdSubstring(string id, string name)
        {
            // Returns the text after name up to the next '#' or '&', or to the end of the string.
            // Returns null when name does not occur.
            int indexOfName = id.IndexOf(name);
            if(indexOfName == -1){ return null;}
            indexOfName += name.Length;

            int indexEnd = id.IndexOfAny(new char[] { '#', '&'}, indexOfName);
            if(indexEnd == -1) {return id.Substring(indexOfName);}
            return id.Substring(indexOfName, indexEnd - indexOfName);
        }

        /// <summary>
        /// Builds the 16-byte activation id from a device id. With useSerialNumberConversion false
        /// the id's ASCII bytes are copied as-is, the first 16 of a longer id. With it
        /// true, the id is read as pairs of hex digits, one byte per pair, and the unused bytes
        /// stay zero.
        /// </summary>
        private byte[] GetActivationId(string deviceId, bool useSerialNumberConversion)
        {
            // If serial number conversion is used, 16, Ascii conversions uses deviceId.toCharArray().length, at most 16
            var bytesToUse = useSerialNumberConversion ? 16 : Math.Min(16, deviceId.ToCharArray().Length);

            if(String.IsNullOrEmpty(deviceId))
            {
                throw new ArgumentNullException(deviceId);
            }
            try
            {
                var activationIdBytes = new byte[16];

                if(!useSerialNumberConversion)
                {
                    Array.Copy(Encoding.ASCII.GetBytes(deviceId), 0, activationIdBytes, 0, bytesToUse);
                }
                //Serial number convert to bytes
                else if(deviceId.ToCharArray().Length < 16)
                {
                    // Shorter than 16 characters: one byte per full pair, so an odd trailing digit
                    // is ignored. For example, "0A1B2C" gives 0x0A, 0x1B, 0x2C followed by 13 zero
                    // bytes.
                    for(int index = 0; index < (deviceId.ToCharArray().Length / 2); index++)
                    {
                        // Convert.ToByte with base 16 throws on any non-hex pair. The catch below
                        // wraps that error with the id.
                        activationIdBytes[index] = Convert.ToByte(deviceId.Substring(index * 2, 2), 16);
                    }
                }
                else
                {
                    // 16 or more characters: only the first 16 hex digits are read, giving 8
                    // bytes. The other 8 bytes stay zero.
                    for(int index = 0; index < (bytesToUse / 2); index++)
                    {
                        activationIdBytes[index] = Convert.ToByte(deviceId.Substring(index * 2, 2), 16);
                    }
                }

                return activationIdBytes;
            }catch(Exception e){
                throw new Exception($"Cannot get activation, Id: ${deviceId}. Exception : ${e}");
            }
        }
    }
}
