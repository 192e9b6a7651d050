/*
 * Copies a file to a device, either to an MTP device found by Id or, without an Id, as a plain
 * file copy to TargetFilePath on a storage device. Process validates the JSON request, clears any
 * stale cancel entry for the Asin and dispatches; ProcessMtpResponse drives the device transfer
 * and CopyFile does the chunked copy. Both paths consult the cancel list kept by
 * CancelTransferCommand: a transfer that stops early is reported Cancelled when its Asin is
 * listed, and the entry is then removed. Outcomes come back as a serialized
 * TransferFileToDeviceResponse.
 */
using System;
using System.IO;
using Evtalor.Logging;
using ValsaRex.EvtalorReadyDevices.CancelTransfer;
using ValsaRex.EvtalorReadyDevices.GetEvtalorReadyDeviceInfo;
using ValsaRex.EvtalorReadyDevices.Mtp;
using Newtonsoft.Json;
using Path = System.IO.Path;

namespace ValsaRex.EvtalorReadyDevices.TransferFileToDevice
{
    public class TransferFileToDeviceCommand : ICommandInterface
    {
        /// <summary>
        /// Exact, case-sensitive match on TransferFileToDeviceResponseCommandName.
        /// </summary>
        public bool Supports(string commandName)
        {
            return commandName == TransferFileToDeviceResponse.TransferFileToDeviceResponseCommandName;
        }

        /// <summary>
        /// Returns Failed when the device lookup throws, DeviceNotFound when it returns null,
        /// AccessDenied for UnauthorizedAccessException during the transfer and Failed for other
        /// exceptions. TransferContentToDevice receives the response object and the title details;
        /// an empty returned path means the transfer did not complete.
        /// </summary>
        public string ProcessMtpResponse(TransferFileToDeviceRequest transferFileToDeviceRequest)
        {
            var inputString = "transferFileToDeviceRequest.Id - " + transferFileToDeviceRequest.Id +
                ", transferFileToDeviceRequest.TargetFilePath - " + transferFileToDeviceRequest.TargetFilePath +
                ", transferFileToDeviceRequest.SourceFilePath - " + transferFileToDeviceRequest.SourceFilePath;
            Log.WriteInfo("TransferFileToDeviceCommand.ProcessMtpResponse start: " + inputString);
            var response = new TransferFileToDeviceResponse { Error = string.Empty };
            PortableDevice device;

            try
            {
                device = PortableDevice.FromId(transferFileToDeviceRequest.Id);
                Log.WriteInfo("TransferFileToDeviceCommand.ProcessMtpResponse: " + inputString);
            }
            catch (Exception e)
            {
                Log.WriteError("TransferFileToDeviceCommand.ProcessMtpResponse: " + inputString, e);
                response.Error = string.Format("Exception {0}", e);
                response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            if (device != null)
            {
                bool connected = false;

                try
                {
                    device.Connect();
                    // Set only once Connect returns, so the finally block disconnects only a
                    // connected device.
                    connected = true;

                    var targetObjectPath = device.TransferContentToDevice(response, transferFileToDeviceRequest.TargetFilePath,
                        transferFileToDeviceRequest.SourceFilePath, transferFileToDeviceRequest.Asin, transferFileToDeviceRequest.Title,
                        transferFileToDeviceRequest.Author, transferFileToDeviceRequest.ProductId,
                        transferFileToDeviceRequest.Duration, transferFileToDeviceRequest.Position);
                    if (string.IsNullOrEmpty(targetObjectPath))
                    {
                        // Removing the Asin after reporting Cancelled keeps a later transfer of
                        // the same title from being stopped by this old entry.
                        if (CancelTransferCommand.IsAsinInCancelTransferList(transferFileToDeviceRequest.Asin))
                        {
                            CancelTransferCommand.RemoveAsinFromCancelTransferList(transferFileToDeviceRequest.Asin);
                            response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Cancelled;
                            Log.WriteInfo("TransferFileToDeviceCommand.ProcessMtpResponse: Transfer cancelled. " + inputString);
                        }
                        else
                        {
                            response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Failed;
                            Log.WriteInfo("TransferFileToDeviceCommand.ProcessMtpResponse: Transfer failed. " + inputString);
                        }
                    }
                    else
                    {
                        response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Success;
                        response.Path = targetObjectPath;

                        Log.WriteInfo("TransferFileToDeviceCommand.ProcessMtpResponse: Transfer succeeded. " + inputString + ". targetObjectPath - " + targetObjectPath);

                        // Storage reports the device storage holding TargetFilePath, read after
                        // the transfer so its free space reflects the new file.
                        response.Storage = device.GetStorageInfo(transferFileToDeviceRequest.TargetFilePath);
                    }

                    return JsonConvert.SerializeObject(response);
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.WriteError("TransferFileToDeviceCommand.ProcessMtpResponse: " + inputString, e);
                    response.Error = string.Format("Exception {0}", e);
                    response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.AccessDenied;
                    return JsonConvert.SerializeObject(response);
                }
                catch (Exception e)
                {
                    Log.WriteError("TransferFileToDeviceCommand.ProcessMtpResponse: " + inputString, e);
                    response.Error = string.Format("Exception {0}", e);
                    response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Failed;
                    return JsonConvert.SerializeObject(response);
                }
                finally
                {
                    if (connected)
                    {
                        try
                        {
                            // Disconnect errors are dropped so an exception in finally cannot
                            // replace the response already being returned.
                            device.Disconnect();
                        }
                        catch (Exception) { }
                    }
                }
            }
            else
            {
                response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.DeviceNotFound;
                return JsonConvert.SerializeObject(response);
            }
        }

        /// <summary>
        /// Moves an activation file to TargetFilePath on the MTP device: a transfer with only the
        /// two paths set.
        /// </summary>
        public string ProcessMTPActivation(TransferFileToDeviceRequest transferFileToDeviceRequest)
        {
            // The new request keeps only Id and the two paths: Asin, Title, Author and ProductId
            // reach TransferContentToDevice as null, and Duration and Position as zero.
            return ProcessMtpResponse(new TransferFileToDeviceRequest
            {
                Id = transferFileToDeviceRequest.Id,
                SourceFilePath = transferFileToDeviceRequest.SourceFilePath,
                TargetFilePath = transferFileToDeviceRequest.TargetFilePath,
            });
        }

        /// <summary>
        /// Copies src to dest in chunks, creating or truncating dest. Before each chunk the Asin is
        /// checked against the cancel list; after a cancel, dest is deleted once both streams are
        /// closed and false is returned. Progress is written as a whole percent to
        /// "&lt;Asin&gt;.transfer" in the app's local folder, only when an Asin is given.
        /// </summary>
        private static bool CopyFile(string src, string dest, string asin)
        {
            long totalSizeCopied = 0;

            long lastPercentCopied = 0;
            string percentFilePath = string.IsNullOrEmpty(asin) ? null : Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, asin + ".transfer");

            using (var srcStream = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var srcSize = srcStream.Length;

                using (var destStream = new FileStream(dest, FileMode.Create, FileAccess.ReadWrite))
                {
                    // 256 KiB buffer, which is also the step between cancel checks and progress
                    // updates.
                    var buffer = new byte[1024 * 256];
                    int readLength;

                    do
                    {
                        if (CancelTransferCommand.IsAsinInCancelTransferList(asin))
                        {
                            Log.WriteInfo("CopyFile: cancelling transfer of " + asin);
                            break;
                        }

                        readLength = srcStream.Read(buffer, 0, buffer.Length);
                        if (readLength <= 0)
                            break;

                        destStream.Write(buffer, 0, readLength);

                        // An empty source skips progress, which also avoids dividing by zero.
                        if (srcSize > 0)
                        {
                            totalSizeCopied += readLength;
                            // Integer percent: a 1,000,000-byte source copied in 262,144-byte
                            // chunks gives 26, 52, 78, then 100, and the file is rewritten only
                            // when the number changes.
                            var percentCopied = totalSizeCopied * 100 / srcSize;
                            if (lastPercentCopied != percentCopied)
                            {
                                lastPercentCopied = percentCopied;

                                if (!string.IsNullOrEmpty(percentFilePath))
                                {
                                    // Progress writes are best-effort; a failed write never stops
                                    // the copy.
                                    try
                                    {
                                        File.WriteAllText(percentFilePath, string.Format("{0}", lastPercentCopied));
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                    } while (readLength > 0);
                }
            }

            // Checked again after the streams are disposed, so the partial target is closed and
            // can be deleted; a cancel that arrives after the last chunk also lands here and
            // deletes a complete copy.
            if (CancelTransferCommand.IsAsinInCancelTransferList(asin))
            {
                Log.WriteInfo("Deleting target file " + dest);
                try
                {
                    File.Delete(dest);
                }
                catch(Exception e)
                {
                    // A failed delete is only logged; the result is still false.
                    Log.WriteInfo("Transfer cancelled. Failed to delete target file " + dest, new Object[] { e });
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in order: empty input or a missing SourceFilePath gives NoInputFiles,
        /// unparsable JSON Failed, and a missing source SourceFileNotFound. With an Id the request
        /// goes to ProcessMtpResponse; otherwise the copy runs locally after the target path, free
        /// space and any existing target are checked.
        /// </summary>
        public string Process(string json)
        {
            var response = new TransferFileToDeviceResponse { Error = string.Empty };

            if (string.IsNullOrEmpty(json))
            {
                response.Error = "Process: input json is null or empty";
                response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.NoInputFiles;
                return JsonConvert.SerializeObject(response);
            }

            TransferFileToDeviceRequest transferFileToDeviceRequest;
            try
            {
                transferFileToDeviceRequest = JsonConvert.DeserializeObject<TransferFileToDeviceRequest>(json);
            }
            catch (Exception e)
            {
                Program.LogException("Exception", e);
                response.Error = string.Format("Process json deserialize exception: {0}. json - {1}", e, json);
                response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Failed;
                return JsonConvert.SerializeObject(response);
            }

            // The null-conditional also covers the JSON text "null", which deserializes to a null
            // request.
            if (string.IsNullOrEmpty(transferFileToDeviceRequest?.SourceFilePath))
            {
                response.Error = "Process: input json is null or empty";
                response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.NoInputFiles;
                return JsonConvert.SerializeObject(response);
            }

            if (!File.Exists(transferFileToDeviceRequest.SourceFilePath))
            {
                response.Error = "Process: source file does not exist";
                response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.SourceFileNotFound;
                return JsonConvert.SerializeObject(response);
            }

            // A leftover entry for this Asin would make CopyFile stop before its first chunk, so
            // it is removed before the transfer starts; finding one is only logged as a warning.
            if (!string.IsNullOrEmpty(transferFileToDeviceRequest.Asin) && CancelTransferCommand.RemoveAsinFromCancelTransferList(transferFileToDeviceRequest.Asin))
            {
                Log.WriteWarning("TransferFileToDeviceCommand.Process: unexpected asin " + transferFileToDeviceRequest.Asin + " has been removed from cance ltransfer list");
            }

            if (!string.IsNullOrEmpty(transferFileToDeviceRequest.Id))
            {
                return ProcessMtpResponse(transferFileToDeviceRequest);
            }

            try
            {
                var fileInfo = new FileInfo(transferFileToDeviceRequest.SourceFilePath);
                EvtalorReadyDeviceStorageInfo storageInfo = new EvtalorReadyDeviceStorageInfo
                {
                    Path = transferFileToDeviceRequest.TargetFilePath,
                };

                // False here means the space of the target path could not be read, reported as
                // TargetPathNotFound.
                var retval = GetEvtalorReadyDeviceInfoCommand.GetPathFreeAndTotalSpace(storageInfo);
                if (!retval)
                {
                    response.Error = "Process: target path not found";
                    response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.TargetPathNotFound;
                    return JsonConvert.SerializeObject(response);
                }

                // Free space is measured before any existing target is deleted, so the old file's
                // bytes do not count toward it.
                if (storageInfo.FreeSpace < fileInfo.Length)
                {
                    response.Error = "Process: not enough space on target path";
                    response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.NotEnoughSpace;
                    return JsonConvert.SerializeObject(response);
                }

                if (File.Exists(transferFileToDeviceRequest.TargetFilePath))
                {
                    var fileInfoTarget = new FileInfo(transferFileToDeviceRequest.TargetFilePath);
                    // Equal length is the only test: a same-size file is taken as already
                    // transferred and nothing is copied, whatever its content.
                    if (fileInfoTarget.Length == fileInfo.Length)
                    {
                        response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.FileAlreadyExists;
                        return JsonConvert.SerializeObject(response);
                    }
                    // Another file stands there: it is deleted only now that the checks passed.
                    File.Delete(transferFileToDeviceRequest.TargetFilePath);
                }
                else
                {
                    // When no target exists, the parent folder is created if needed; any failure
                    // to create it, access errors included, returns FailedToCreateFolder.
                    string pathString = Path.GetDirectoryName(transferFileToDeviceRequest.TargetFilePath);
                    if (!Directory.Exists(pathString))
                    {
                        try
                        {
                            Directory.CreateDirectory(pathString);
                        }
                        catch (Exception e)
                        {
                            response.Error = string.Format("Exception creating target folder {0}", e);
                            response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.FailedToCreateFolder;
                            return JsonConvert.SerializeObject(response);
                        }
                    }
                }

                // CopyFile returns false only after a cancel; the list is checked again to choose
                // between Cancelled and Failed, and the entry is removed so it cannot stop a later
                // transfer.
                if (!CopyFile(transferFileToDeviceRequest.SourceFilePath, transferFileToDeviceRequest.TargetFilePath, transferFileToDeviceRequest.Asin))
                {
                    if (CancelTransferCommand.IsAsinInCancelTransferList(transferFileToDeviceRequest.Asin))
                    {
                        CancelTransferCommand.RemoveAsinFromCancelTransferList(transferFileToDeviceRequest.Asin);
                        response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Cancelled;
                        Log.WriteInfo("Copy file " + transferFileToDeviceRequest.Asin +
                            ", src file - " + transferFileToDeviceRequest.SourceFilePath +
                            ", target file - " + transferFileToDeviceRequest.TargetFilePath + " to MSC device cancelled.");
                    }
                    else
                    {
                        response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Failed;
                        Log.WriteError("Copy file " + transferFileToDeviceRequest.Asin +
                            ", src file - " + transferFileToDeviceRequest.SourceFilePath +
                            ", target file - " + transferFileToDeviceRequest.TargetFilePath + " to MSC device failed.");
                    }
                }
                else
                {
                    // FileSize is the source length, which equals the bytes copied.
                    response.FileSize = fileInfo.Length;
                    response.Path = transferFileToDeviceRequest.TargetFilePath;
                    Log.WriteInfo("Copy file " + transferFileToDeviceRequest.Asin +
                        ", src file - " + transferFileToDeviceRequest.SourceFilePath +
                        ", target file - " + transferFileToDeviceRequest.TargetFilePath + " to MSC device succeeded.");

                    // Storage reports the root of the target path, such as "E:\" for
                    // "E:\dir\file", with its space read after the copy.
                    response.Storage = new EvtalorReadyDeviceStorageInfoBase()
                    {
                        Path = System.IO.Path.GetPathRoot(transferFileToDeviceRequest.TargetFilePath),
                    };

                    GetEvtalorReadyDeviceInfoCommand.GetPathFreeAndTotalSpace(response.Storage);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                // UnauthorizedAccessException from the space lookup, deleting or copying maps to
                // AccessDenied and any other exception to Failed; both fall through to the final
                // serialization.
                response.Error = string.Format("Exception {0}", e);
                response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.AccessDenied;
            }
            catch (Exception e)
            {
                response.Error = string.Format("Exception {0}", e);
                response.Result = TransferFileToDeviceResponse.TransferFileToDeviceResult.Failed;
            }

            return JsonConvert.SerializeObject(response);
        }
    }
}
