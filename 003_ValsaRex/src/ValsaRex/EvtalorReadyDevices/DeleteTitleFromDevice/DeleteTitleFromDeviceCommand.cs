using System;
using System.IO;
using Evtalor.Logging;
using Newtonsoft.Json;
using ValsaRex.EvtalorReadyDevices.GetEvtalorReadyDeviceInfo;
using ValsaRex.EvtalorReadyDevices.Mtp;

namespace ValsaRex.EvtalorReadyDevices.DeleteTitleFromDevice
{
    public class DeleteTitleFromDeviceCommand : ICommandInterface
    {
        public bool Supports(string commandName)
        {
            return commandName == DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceCommandName;
        }

        private static string ProcessMtpResponse(DeleteTitleFromDeviceRequest request)
        {
            Log.WriteInfo("DeleteTitleFromDeviceCommand.ProcessMtpResponse start. id - " + request.Id + ", path - " + request.TargetFilePath);
            var response = new DeleteTitleFromDeviceResponse { Error = string.Empty };
            PortableDevice device;

            try
            {
                device = PortableDevice.FromId(request.Id);
            }
            catch (Exception e)
            {
                Log.WriteError("DeleteTitleFromDeviceCommand.ProcessMtpResponse id - " + request.Id + ". Exception in PortableDevice.FromId", e);
                response.Error = string.Format("Exception {0}", e);
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            if (device == null)
            {
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.DeviceNotFound;
                return JsonConvert.SerializeObject(response);
            }

            bool connected = false;
            try
            {
                device.Connect();
                connected = true;

                device.DeleteFile(request.TargetFilePath);
                response.Storage = device.GetStorageInfo(request.TargetFilePath);
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Success;
                return JsonConvert.SerializeObject(response);
            }
            catch (Exception e)
            {
                Log.WriteError("DeleteTitleFromDeviceCommand.ProcessMtpResponse id - " + request.Id, e);
                response.Error = string.Format("Exception {0}", e);
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Failed;
                return JsonConvert.SerializeObject(response);
            }
            finally
            {
                if (connected)
                {
                    try
                    {
                        device.Disconnect();
                    }
                    catch (Exception e)
                    {
                        Log.WriteError("DeleteTitleFromDeviceCommand.ProcessMtpResponse id - " + request.Id + ". Exception in Device.Disconnect", e);
                    }
                }
            }
        }

        public string Process(string json)
        {
            Log.WriteInfo("DeleteTitleFromDeviceCommand.Process start");
            var response = new DeleteTitleFromDeviceResponse { Error = string.Empty };

            if (string.IsNullOrEmpty(json))
            {
                response.Error = "Process: input json is null or empty";
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.NoInputFiles;
                return JsonConvert.SerializeObject(response);
            }

            DeleteTitleFromDeviceRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<DeleteTitleFromDeviceRequest>(json);
            }
            catch (Exception e)
            {
                Program.LogException("Exception", e);
                response.Error = string.Format("Process json deserialize exception: {0}. json - {1}", e, json);
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            if (string.IsNullOrEmpty(request?.TargetFilePath))
            {
                response.Error = "Process: target file path is null or empty";
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.NoInputFiles;
                return JsonConvert.SerializeObject(response);
            }

            if (!string.IsNullOrEmpty(request.Id))
            {
                return ProcessMtpResponse(request);
            }

            if (!File.Exists(request.TargetFilePath))
            {
                response.Error = "Process: target file does not exist";
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.TargetPathNotFound;
                return JsonConvert.SerializeObject(response);
            }

            try
            {
                File.Delete(request.TargetFilePath);

                response.Storage = new EvtalorReadyDeviceStorageInfoBase
                {
                    Path = Path.GetPathRoot(request.TargetFilePath),
                };
                GetEvtalorReadyDeviceInfoCommand.GetPathFreeAndTotalSpace(response.Storage);
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Success;
            }
            catch (Exception e)
            {
                Log.WriteError("DeleteTitleFromDeviceCommand.Process", e);
                response.Error = string.Format("Exception {0}", e);
                response.Result = DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Failed;
            }

            return JsonConvert.SerializeObject(response);
        }
    }
}
