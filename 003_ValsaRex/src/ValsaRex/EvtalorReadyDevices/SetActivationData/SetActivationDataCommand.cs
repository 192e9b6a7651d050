/*
 * Handles the SetActivationData command: a JSON request carrying activation bytes is checked, then
 * written either to an MTP device chosen by Id or to a file at ActivationDataFilePath. Process
 * validates and dispatches, and ProcessMtpResponse does the device work. Each path shown ends by
 * returning a serialized SetActivationDataResponse, with Error holding the exception text on
 * failure.
 */
using Evtalor.Logging;
using ValsaRex.EvtalorReadyDevices.Mtp;
using Newtonsoft.Json;
using System;
using System.IO;
using Path = System.IO.Path;

namespace ValsaRex.EvtalorReadyDevices.SetActivationData
{
    public class SetActivationDataCommand : ICommandInterface
    {
        public bool Supports(string commandName)
        {
            return commandName == SetActivationDataResponse.SetActivationDataCommandName;
        }

        /// <summary>
        /// Returns Failed if the device lookup throws, DeviceNotFound if it returns null, and
        /// otherwise Success only when connecting, writing the data and reading device info all
        /// complete without an exception.
        /// </summary>
        private static string ProcessMtpResponse(string id, byte[] activationData)
        {
            Log.WriteInfo("SetActivationDataCommand.ProcessMtpResponse start. id - " + id);
            var response = new SetActivationDataResponse { Error = string.Empty };
            PortableDevice device;

            try
            {
                device = PortableDevice.FromId(id);
            }
            catch (Exception e)
            {
                Log.WriteError("SetActivationDataCommand.ProcessMtpResponse id - " + id + ". Exception in PortableDevice.FromId", e);
                response.Error = string.Format("Exception {0}", e);
                response.Result = SetActivationDataResponse.SetActivationDataResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            if (device != null)
            {
                bool connected = false;

                try
                {
                    device.Connect();
                    // Set only after Connect returns, so the finally block disconnects only a
                    // device that was connected.
                    connected = true;

                    device.SetActivationData(activationData);

                    EvtalorReadyDeviceInfo evtalorReadyDeviceInfo = new EvtalorReadyDeviceInfo();
                    // Runs after the data has been written; an exception here still makes the
                    // result Failed.
                    device.GetDeviceInfo(evtalorReadyDeviceInfo);

                    response.Result = SetActivationDataResponse.SetActivationDataResult.Success;
                    var jsonString = JsonConvert.SerializeObject(response);

                    Log.WriteInfo("SetActivationDataCommand.ProcessMtpResponse id - " + id + ". Success");
                    return jsonString;
                }
                catch (Exception e)
                {
                    Log.WriteError("SetActivationDataCommand.ProcessMtpResponse id - " + id, e);
                    response.Error = string.Format("Exception {0}", e);
                    response.Result = SetActivationDataResponse.SetActivationDataResult.Failed;
                    return JsonConvert.SerializeObject(response);
                }
                finally
                {
                    if (connected)
                    {
                        try
                        {
                            // Disconnect failures are logged and swallowed so an exception in
                            // finally cannot replace the response being returned.
                            device.Disconnect();
                        }
                        catch (Exception e)
                        {
                            Log.WriteError("SetActivationDataCommand.ProcessMtpResponse id - " + id + ". Exception in Device.Disconnect", e);
                        }
                    }
                }
            }

            response.Result = SetActivationDataResponse.SetActivationDataResult.DeviceNotFound;
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Checks run in order: empty input, JSON that fails to parse, missing or wrong-length
        /// data; then a non-empty Id sends the data to the device, and ActivationDataFilePath is
        /// used only when there is no Id.
        /// </summary>
        public string Process(string json)
        {
            var response = new SetActivationDataResponse { Error = string.Empty };

            if (string.IsNullOrEmpty(json))
            {
                response.Error = "Process: input json is null or empty";
                response.Result = SetActivationDataResponse.SetActivationDataResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            SetActivationDataRequest setActivationDataRequest = null;
            try
            {
                setActivationDataRequest = JsonConvert.DeserializeObject<SetActivationDataRequest>(json);
            }
            catch (Exception e)
            {
                Program.LogException("Exception", e);
                response.Error = string.Format("Process json deserialize exception: {0}. json - {1}", e, json);
                response.Result = SetActivationDataResponse.SetActivationDataResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            // The data must be exactly 560 bytes; any other length gets the same "No activation
            // data" error as a missing array. JSON carries the array as a base64 string.
            if (setActivationDataRequest?.ActivationData == null || setActivationDataRequest.ActivationData.Length != 560)
            {
                response.Error = "No activation data";
                response.Result = SetActivationDataResponse.SetActivationDataResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            if (!string.IsNullOrEmpty(setActivationDataRequest.Id))
            {
                return ProcessMtpResponse(setActivationDataRequest.Id, setActivationDataRequest.ActivationData);
            }

            if (string.IsNullOrEmpty(setActivationDataRequest.ActivationDataFilePath))
            {
                response.Error = "No activation file path";
                response.Result = SetActivationDataResponse.SetActivationDataResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            try
            {
                if (File.Exists(setActivationDataRequest.ActivationDataFilePath))
                {
                    // clear the hidden attribute for delete attempts
                    File.SetAttributes(setActivationDataRequest.ActivationDataFilePath, FileAttributes.Normal);
                    // Deleting first lets WriteAllBytes create the file anew; opening an existing
                    // hidden file in create mode throws UnauthorizedAccessException.
                    File.Delete(setActivationDataRequest.ActivationDataFilePath);
                }
                else
                {
                    // A path with no directory part gives null or "" here, and creating that
                    // directory throws into the catch, which returns Failed.
                    string pathString = Path.GetDirectoryName(setActivationDataRequest.ActivationDataFilePath);
                    if (!Directory.Exists(pathString))
                    {
                        Directory.CreateDirectory(pathString);
                    }
                }

                File.WriteAllBytes(setActivationDataRequest.ActivationDataFilePath, setActivationDataRequest.ActivationData);

                // make file hidden
                File.SetAttributes(setActivationDataRequest.ActivationDataFilePath, FileAttributes.Hidden | FileAttributes.System);

                response.Result = SetActivationDataResponse.SetActivationDataResult.Success;
                return JsonConvert.SerializeObject(response);
            }
            catch (Exception e)
            {
                Program.LogException("Exception", e);
                response.Error = string.Format("Failed to write activation data to file {0}: {1}.", setActivationDataRequest.ActivationDataFilePath, e);
                response.Result = SetActivationDataResponse.SetActivationDataResult.Failed;
                return JsonConvert.SerializeObject(response);
            }
        }
    }
}
