using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evtalor.Logging;
using Newtonsoft.Json;
using ValsaRex.EvtalorReadyDevices.Mtp;
using Path = System.IO.Path;

namespace ValsaRex.EvtalorReadyDevices.GetEvtalorReadyDeviceInfo
{
    /// <summary>
    /// Reports a device's storages, their space and the titles on them with their playback
    /// positions, and the device's activation data: from storage folders, or from an MTP device
    /// when the request names one.
    /// </summary>
    public class GetEvtalorReadyDeviceInfoCommand : ICommandInterface
    {
        public bool Supports(string commandName)
        {
            return commandName == GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoCommandName;
        }

        /// <summary>
        /// Fills TotalSpace and FreeSpace of the drive that holds storageInfo.Path; false when
        /// no ready drive holds it.
        /// </summary>
        public static bool GetPathFreeAndTotalSpace(EvtalorReadyDeviceStorageInfoBase storageInfo)
        {
            try
            {
                var path = AsFolder(storageInfo.Path);
                var drive = DriveInfo.GetDrives()
                    .Where(d => path.StartsWith(AsFolder(d.RootDirectory.FullName), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.RootDirectory.FullName.Length)
                    .FirstOrDefault();
                if (drive == null || !drive.IsReady)
                    return false;
                storageInfo.TotalSpace = drive.TotalSize;
                storageInfo.FreeSpace = drive.AvailableFreeSpace;
                return true;
            }
            catch (Exception e)
            {
                Log.WriteError("GetPathFreeAndTotalSpace: path - " + storageInfo.Path, e);
                return false;
            }
        }

        private static string ProcessMtpResponse(string id)
        {
            Log.WriteInfo("GetEvtalorReadyDeviceInfoCommand.ProcessMtpResponse start. id - " + id);
            var response = new GetEvtalorReadyDeviceInfoResponse { Error = string.Empty };
            PortableDevice device;

            try
            {
                device = PortableDevice.FromId(id);
            }
            catch (Exception e)
            {
                Log.WriteError("GetEvtalorReadyDeviceInfoCommand.ProcessMtpResponse id - " + id + ". Exception in PortableDevice.FromId", e);
                response.Error = string.Format("Exception {0}", e);
                response.Result = GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            if (device == null)
            {
                response.Result = GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.DeviceNotFound;
                return JsonConvert.SerializeObject(response);
            }

            bool connected = false;
            try
            {
                device.Connect();
                connected = true;

                var deviceInfo = new EvtalorReadyDeviceInfo();
                device.GetDeviceInfo(deviceInfo);
                response.DeviceInfo = deviceInfo;
                response.Result = GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.Success;
                return JsonConvert.SerializeObject(response);
            }
            catch (Exception e)
            {
                Log.WriteError("GetEvtalorReadyDeviceInfoCommand.ProcessMtpResponse id - " + id, e);
                response.Error = string.Format("Exception {0}", e);
                response.Result = GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.Failed;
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
                        Log.WriteError("GetEvtalorReadyDeviceInfoCommand.ProcessMtpResponse id - " + id + ". Exception in Device.Disconnect", e);
                    }
                }
            }
        }

        // The full path ending in one separator, so that a folder's prefix is matched whole.
        private static string AsFolder(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        private static bool LiesOn(string path, string storagePath)
        {
            return AsFolder(path).StartsWith(AsFolder(storagePath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads "&lt;title&gt;.pos", laid out as the player's position record: big-endian version,
        /// file position, play-through flag and checksum.
        /// </summary>
        private static void ReadPosition(EvtalorReadyDeviceTitle title, GetEvtalorReadyDeviceInfoRequest request)
        {
            if (string.IsNullOrEmpty(request.PlaybackPositionFilesFolder))
                return;
            var positionFile = Path.Combine(request.PlaybackPositionFilesFolder, Path.GetFileNameWithoutExtension(title.Path) + ".pos");
            if (!File.Exists(positionFile))
                return;
            using (var stream = File.OpenRead(positionFile))
            {
                Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
                uint filePosition = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
                title.PlayedThroughEnd = Evtalor.AAXSDKNet.Utilities.ReadULong(stream) != 0;
                if (!request.PlaybackPositionInBytes)
                    title.CurrentPosition = TimeSpan.FromMilliseconds(filePosition);
                else if (title.Size > 0)
                    title.CurrentPosition = TimeSpan.FromTicks((long)(title.Duration.Ticks * ((double)filePosition / title.Size)));
            }
        }

        private static List<EvtalorReadyDeviceTitle> ReadTitles(GetEvtalorReadyDeviceInfoRequest request)
        {
            var titles = new List<EvtalorReadyDeviceTitle>();
            foreach (var file in Directory.GetFiles(request.EvtalorFolderPath, "*.aa").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var aaFile = EvtalorAAFile.FromAAFile(file);
                    if (aaFile == null)
                    {
                        Log.WriteWarning("GetEvtalorReadyDeviceInfoCommand: not a title - " + file);
                        continue;
                    }
                    var title = new EvtalorReadyDeviceTitle
                    {
                        Path = file,
                        Size = aaFile.FileSize,
                        Title = aaFile.Title,
                        ProductId = aaFile.ProductId,
                        Author = aaFile.Author,
                        Narrator = aaFile.Narrator,
                        Duration = aaFile.Duration,
                    };
                    ReadPosition(title, request);
                    titles.Add(title);
                }
                catch (Exception e)
                {
                    Log.WriteError("GetEvtalorReadyDeviceInfoCommand: cannot read title " + file, e);
                }
            }
            return titles;
        }

        public string Process(string json)
        {
            Log.WriteInfo("GetEvtalorReadyDeviceInfoCommand.Process start");
            var response = new GetEvtalorReadyDeviceInfoResponse { Error = string.Empty };

            if (string.IsNullOrEmpty(json))
            {
                response.Error = "Process: input json is null or empty";
                response.Result = GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.NoInput;
                return JsonConvert.SerializeObject(response);
            }

            GetEvtalorReadyDeviceInfoRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<GetEvtalorReadyDeviceInfoRequest>(json);
            }
            catch (Exception e)
            {
                Program.LogException("Exception", e);
                response.Error = string.Format("Process json deserialize exception: {0}. json - {1}", e, json);
                response.Result = GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            if (!string.IsNullOrEmpty(request?.Id))
            {
                return ProcessMtpResponse(request.Id);
            }

            if (request?.DeviceStoragePathList == null || request.DeviceStoragePathList.Count == 0)
            {
                response.Error = "Process: no device storage path";
                response.Result = GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.NoInput;
                return JsonConvert.SerializeObject(response);
            }

            try
            {
                var deviceInfo = new EvtalorReadyDeviceInfo { StorageList = new List<EvtalorReadyDeviceStorageInfo>() };
                foreach (var storagePath in request.DeviceStoragePathList)
                {
                    var storageInfo = new EvtalorReadyDeviceStorageInfo
                    {
                        Path = storagePath,
                        Name = Path.GetFileName(storagePath.TrimEnd(Path.DirectorySeparatorChar)),
                        TitlesList = new List<EvtalorReadyDeviceTitle>(),
                    };
                    GetPathFreeAndTotalSpace(storageInfo);
                    if (!string.IsNullOrEmpty(request.EvtalorFolderPath) && Directory.Exists(request.EvtalorFolderPath) && LiesOn(request.EvtalorFolderPath, storagePath))
                        storageInfo.TitlesList = ReadTitles(request);
                    deviceInfo.StorageList.Add(storageInfo);
                }

                if (!string.IsNullOrEmpty(request.ActivationDataFilePath) && File.Exists(request.ActivationDataFilePath))
                    deviceInfo.ActivationData = File.ReadAllBytes(request.ActivationDataFilePath);

                response.DeviceInfo = deviceInfo;
                response.Result = GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.Success;
            }
            catch (Exception e)
            {
                Log.WriteError("GetEvtalorReadyDeviceInfoCommand.Process", e);
                response.Error = string.Format("Exception {0}", e);
                response.Result = GetEvtalorReadyDeviceInfoResponse.GetEvtalorReadyDeviceInfoResult.Failed;
            }

            return JsonConvert.SerializeObject(response);
        }
    }
}
