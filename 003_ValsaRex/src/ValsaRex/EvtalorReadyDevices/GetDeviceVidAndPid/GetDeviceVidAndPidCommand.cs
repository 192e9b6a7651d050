using System;
using System.Globalization;
using Evtalor.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices.GetDeviceVidAndPid
{
    /// <summary>
    /// Finds a USB device's vendor and product ids from the device instances that Windows records
    /// under HKLM\SYSTEM\CurrentControlSet\Enum\USB\VID_xxxx&amp;PID_yyyy\&lt;instance id&gt;.
    /// </summary>
    public class GetDeviceVidAndPidCommand : ICommandInterface
    {
        private const string UsbDevicesKey = "SYSTEM\\CurrentControlSet\\Enum\\USB";

        public bool Supports(string commandName)
        {
            return commandName == GetDeviceVidAndPidResponse.GetDeviceVidAndPidCommandName;
        }

        public string Process(string json)
        {
            Log.WriteInfo("GetDeviceVidAndPidCommand.Process start");
            var response = new GetDeviceVidAndPidResponse { Error = string.Empty };

            if (string.IsNullOrEmpty(json))
            {
                response.Error = "Process: input json is null or empty";
                response.Result = GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.NoInput;
                return JsonConvert.SerializeObject(response);
            }

            GetDeviceVidAndPidRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<GetDeviceVidAndPidRequest>(json);
            }
            catch (Exception e)
            {
                Program.LogException("Exception", e);
                response.Error = string.Format("Process json deserialize exception: {0}. json - {1}", e, json);
                response.Result = GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            if (string.IsNullOrEmpty(request?.DeviceId))
            {
                response.Error = "Process: device id is null or empty";
                response.Result = GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.NoInput;
                return JsonConvert.SerializeObject(response);
            }

            try
            {
                using (var usbDevices = Registry.LocalMachine.OpenSubKey(UsbDevicesKey, false))
                {
                    foreach (var vidAndPid in usbDevices?.GetSubKeyNames() ?? new string[0])
                    {
                        // VID_xxxx&PID_yyyy, the ids in hex
                        var parts = vidAndPid.Split('&');
                        if (parts.Length < 2 || !parts[0].StartsWith("VID_", StringComparison.OrdinalIgnoreCase) || !parts[1].StartsWith("PID_", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (!int.TryParse(parts[0].Substring(4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int vid) ||
                            !int.TryParse(parts[1].Substring(4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int pid))
                            continue;

                        using (var instances = usbDevices.OpenSubKey(vidAndPid, false))
                        {
                            foreach (var instance in instances?.GetSubKeyNames() ?? new string[0])
                            {
                                if (!instance.Equals(request.DeviceId, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                response.Vid = vid;
                                response.Pid = pid;
                                response.Result = GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.Success;
                                return JsonConvert.SerializeObject(response);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteError("GetDeviceVidAndPidCommand.Process", e);
                response.Error = string.Format("Failed to read the USB devices. exception: {0}.", e);
                response.Result = GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            response.Error = "Process: no USB device with id " + request.DeviceId;
            response.Result = GetDeviceVidAndPidResponse.GetDeviceVidAndPidResponseResult.DeviceNotFound;
            return JsonConvert.SerializeObject(response);
        }
    }
}
