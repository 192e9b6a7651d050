/*
 * Runs as a packaged desktop process that opens an app service connection back into its own
 * package, announces that it is ready, and then serves requests until the connection closes or
 * fails to open. Main waits on an AutoResetEvent while a worker thread opens the connection, and
 * either an open failure or the ServiceClosed handler signals that event to end the process. Each
 * incoming request is matched by its first message key against the Commands table. The matching
 * command's Process runs on its own thread, turning a string payload into a string response that
 * is sent back under the response key. The ITunes commands drive iTunes through its COM automation
 * interface and read registry values, returning their results as JSON.
 */
using System;
using System.Linq;
using System.Threading;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace ValsaRex
{
    using EvtalorReadyDevices.CancelTransfer;
    using EvtalorReadyDevices.DeleteTitleFromDevice;
    using EvtalorReadyDevices.GetEvtalorReadyDeviceInfo;
    using EvtalorReadyDevices.GetDeviceVidAndPid;
    using EvtalorReadyDevices.SetActivationData;
    using EvtalorReadyDevices.TransferFileToDevice;
    using ITunes;
    using ITunes.VerifyiTunesActivated; 


    class Program
    {
        /// <summary>
        /// Shared by ThreadProc, which opens the connection and sends the initial status, and by
        /// the two handlers, which receive its events; it is held for the whole life of the
        /// process.
        /// </summary>
        private static AppServiceConnection _connection;
        /// <summary>
        /// Starts unsignalled; Main blocks on it, and setting it from an open failure or from
        /// Connection_ServiceClosed lets Main return so the process exits.
        /// </summary>
        private static AutoResetEvent _appServiceExit;

        /// <summary>
        /// Searched in order by Connection_RequestReceived, so if two commands support the same key
        /// the earlier entry handles it; the key strings each command accepts are in its Supports
        /// method.
        /// </summary>
        static readonly ICommandInterface[] Commands =
        {
            new ImportFilesIntoItunesCommand(),
            new ITunesInstalledCheckCommand(),
            new VerifyiTunesActivatedCommand(),

            // Evtalor ready device commands
            new GetDeviceVidAndPidCommand(),
            new GetEvtalorReadyDeviceInfoCommand(),
            new TransferFileToDeviceCommand(),
            new SetActivationDataCommand(),
            new DeleteTitleFromDeviceCommand(),
            new CancelTransferCommand(),
        };


        /// <summary>
        /// Routes every exception report in this document to the shared logging helper, with a
        /// short context string first.
        /// </summary>
        public static void LogException(string error, Exception e)
        {
            Evtalor.Logging.Log.WriteError(error, e);
        }
        
        public static void LogDebug(string message)
        {
        }

        /// <summary>
        /// Does no work itself: it starts the connection thread and then waits, so the process
        /// stays alive exactly as long as the event stays unsignalled.
        /// </summary>
        static void Main(string[] args)
        {
            _appServiceExit = new AutoResetEvent(false);

            Thread appServiceThread = new Thread(ThreadProc);
            appServiceThread.Start();
            _appServiceExit.WaitOne();  // Keep the console alive 
        }

        /// <summary>
        /// Being async void, its caller cannot await it or observe its exceptions. It configures
        /// the connection, opens it, and then either signals exit on failure or sends one status
        /// message. The handlers are attached before OpenAsync so they are in place as soon as the
        /// connection is live.
        /// </summary>
        private static async void ThreadProc()
        {
            _connection = new AppServiceConnection();
            _connection.AppServiceName = Constants.AppServiceName;   // Match AppService name declared in the manifest published by the UWP app.
            // Targets the service in the same package this process runs from.
            _connection.PackageFamilyName = Package.Current.Id.FamilyName;
            _connection.RequestReceived += Connection_RequestReceived;
            _connection.ServiceClosed += Connection_ServiceClosed;

            AppServiceConnectionStatus status = await _connection.OpenAsync();
            // On any status other than Success the event is set, so Main returns and the process
            // ends instead of waiting forever.
            if (status != AppServiceConnectionStatus.Success)
            {
                System.Console.Out.WriteLine(string.Format("ValsaRex: connection.OpenAsync failed. status - {0}", status));
                _appServiceExit.Set();
                return;
            }

            // The first message sent after opening carries only the initialized status under the
            // status key, telling the other end that requests can now be sent.
            ValueSet message = new ValueSet { { Constants.CurrentStatusKey, Constants.AppServiceInitialized } };
            await _connection.SendMessageAsync(message);
            LogDebug("ValsaRex: CurrentStatus sent");
        }

        /// <summary>
        /// Raised when the other end closes the connection; setting the event ends Main and with it
        /// the process.
        /// </summary>
        private static void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            LogDebug("ValsaRex: Connection_ServiceClosed");
            _appServiceExit.Set();
        }

        /// <summary>
        /// Dispatches one request. Only the first entry of the message is read: its key chooses the
        /// command, and its value, turned into a string, becomes the command's input. The handler
        /// returns at once while a worker thread does the processing, and the deferral keeps the
        /// request open until that thread has replied.
        /// </summary>
        private static void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            LogDebug("ValsaRex: Connection_RequestReceived");

            string key = args.Request.Message.First().Key;
            string value = args.Request.Message.First().Value.ToString();

            // The first command that supports the key is used. The break after a successful start
            // ends the search, while the continue in the catch lets a later supporting command try
            // if setting up the thread threw.
            foreach (var command in Commands)
                if (command.Supports(key))
                {
                    try
                    {
                        // Taken before the thread starts so the request can still be answered
                        // after this handler returns; it is completed only after SendResponseAsync
                        // finishes.
                        var deferral = args.GetDeferral();

                        Thread commandProcessingThread = new Thread(async () =>
                        {
                            // Stays empty when Process throws, because the assignment never
                            // happens; the catch then fills it with the exception text so the
                            // caller still gets a reply.
                            string response = string.Empty;

                            try
                            {
                                response = command.Process(value);
                            }
                            catch (Exception e)
                            {
                                LogException("Connection_RequestReceived.Thread", e);

                                if (string.IsNullOrEmpty(response))
                                    response = string.Format("command.Process exception {0}", e);
                            }

                            // A null result from Process is sent as an empty string, so the reply
                            // always carries the response key.
                            await args.Request.SendResponseAsync(new ValueSet { {Constants.ResponseKey, response ?? string.Empty} });
                            deferral.Complete();
                        });
                        commandProcessingThread.Start();
                    }
                    catch (Exception e)
                    {
                        LogException("Exception when processing command " + key, e);
                        continue;
                    }

                    break;
                }
        }
    }

    namespace ITunes
    {
        using System.Collections.Generic;
        using System.Runtime.InteropServices;
        using Microsoft.Win32;
        using Newtonsoft.Json;
        using static ValsaRex.Program;

        /// <summary>
        /// Registry-based helpers for an activation check; both are static and keep no state.
        /// </summary>
        public class ITunesActivationHelper
        {
            /// <summary>
            /// Builds an identifier by appending InstallDate and AGTSType to ProductId, hashing the
            /// ASCII bytes, and copying the hash into the returned array. For a ProductId of P,
            /// InstallDate 100 and AGTSType 2, the hashed text is P1002. Any failure along the way,
            /// such as a missing key, an InstallDate that is not an int or an absent AGTSType, ends
            /// in the outer catch with a null result.
            /// </summary>
            public static byte[] GetiTunesDesktopPlayerId()
            {
                try
                {
                    var registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\Microsoft\\\\Windows NT\\\\CurrentVersion", false);
                    var productId = registryKey.GetValue("ProductId") as string;
                    var installDateValue = registryKey.GetValue("InstallDate");

                    byte[] agtsTypeValue = null;
                    // Only an exception from the read is swallowed here. A value that is missing
                    // or not a byte array leaves agtsTypeValue null, BitConverter then throws, and
                    // the outer catch turns that into null.
                    try
                    {
                        agtsTypeValue = registryKey.GetValue("AGTSType") as byte[];
                    }
                    catch (Exception)
                    {
                    }

                    // Reads the first four bytes of the value as an int in the machine's byte
                    // order; a value shorter than four bytes makes this throw.
                    int agtsType = BitConverter.ToInt32(agtsTypeValue, 0);
                    // Both numbers are written in decimal with no separator between them before
                    // being appended to ProductId.
                    var key = $"{(int)installDateValue}{agtsType}";

                    productId += key;
                    var productIdBytes = System.Text.Encoding.ASCII.GetBytes(productId);
                    var sha = Evtalor.AAXSDKNet.Utilities.sha(productIdBytes, 0, productIdBytes.Length);
                    var buffer = Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(sha);
                    Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
                    return bytes;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            
            /// <summary>
            /// Looks for groupId among up to eight registry values named 0 through 7 under the
            /// SWGIDMAP key. Each byte-array value is read as an unsigned number from its start and
            /// compared, while values that are missing or not byte arrays are skipped, and a
            /// missing key gives false. For example, if value 3 reads as 42, a call with 42 returns
            /// true without looking at values 4 to 7.
            /// </summary>
            public static bool VerifyiTunesActivation(int groupId)
            {
                var registryKey =  Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\Evtalor\\\\SWGIDMAP", false);
                if (registryKey == null)
                    return false;

                for (int i = 0; i < 8; i++)
                {
                    var value = registryKey.GetValue(i.ToString());
                    if (!(value is byte[] buff))
                        continue;

                    System.IO.MemoryStream stream = new System.IO.MemoryStream(buff, 0, buff.Length, false);
                    uint swgid = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
                    // The int and the uint are both widened to long before comparing, so a
                    // negative groupId never matches.
                    if (swgid == groupId)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Reply shape for the import command, serialized to JSON by Newtonsoft; the enum is
        /// written as its number by default, so Success is 0 and NoInputFiles is 3.
        /// </summary>
        public class ImportIntoiTunesResponse
        {
            public int ExceptionHresult { get; set; }

            public enum ImportIntoiTunesResult
            {
                Success,
                FailedToLaunchiTunes,
                FailedToImportFiles,
                NoInputFiles,
            }

            /// <summary>
            /// Same string that ImportFilesIntoItunesCommand.Supports accepts.
            /// </summary>
            public const string ImportFilesIntoItunesCommandName = "ImportIntoiTunes";

            public ImportIntoiTunesResult Result { get; set; }
            /// <summary>
            /// FilesToImport is the count of requested files, and FilesImported is the number that
            /// reached both the library and the user playlist.
            /// </summary>
            public int FilesToImport { get; set; }
            public int FilesImported { get; set; }

            /// <summary>
            /// Holds only the most recent error message, since each failing step overwrites it.
            /// </summary>
            public string Error { get; set; }
        }


        /// <summary>
        /// Handles the import request. It parses a JSON file list, starts iTunes through COM, and
        /// adds each file first to the library and then to a named user playlist, tagging the new
        /// tracks with the given title, album and author. COM objects fetched along the way are
        /// released explicitly, and the outcome is returned as a serialized
        /// ImportIntoiTunesResponse.
        /// </summary>
        public class ImportFilesIntoItunesCommand : ICommandInterface
        {
            public class ImportFileInfo
            {
                public string FilePath { get; set; }
                public string Title { get; set; }
                public string Album { get; set; }
                public string Author { get; set; }
            }

            public class ImportFileCommand
            {
                public List<ImportFileInfo> Files { get; set; }

                /// <summary>
                /// Incoming JSON must use the key named in this attribute to set Quiet.
                /// </summary>
                [JsonProperty("Quite")]
                public bool Quiet { get; set; }
            }

            private const string EvtalorPlaylistName = "Evtalor";

            public bool Supports(string commandName)
            {
                return commandName == "ImportIntoiTunes";
            }

            /// <summary>
            /// Walks every source and its playlists, using 1-based COM indexes, for a user playlist
            /// whose name matches ignoring case. Intermediate objects are released, but the
            /// returned playlist is left for the caller to release, and a same-named playlist that
            /// is not a user playlist is skipped while the search goes on. When nothing matches, a
            /// playlist is created; null comes back if Sources is not a collection or the created
            /// playlist is not a user playlist.
            /// </summary>
            private static iTunesLib.IITUserPlaylist FindOrCreatePlaylist(iTunesLib.iTunesApp app, string name)
            {
                if (app.Sources is iTunesLib.IITSourceCollection sourceCollection)
                {
                    for (int i = 1; i <= sourceCollection.Count; i++)
                    {
                        iTunesLib.IITSource source = sourceCollection[i];
                        if (!(source.Playlists is iTunesLib.IITPlaylistCollection playListCollection))
                        {
                            Marshal.ReleaseComObject(source);
                            continue;
                        }
                        for (int j = 1; j <= playListCollection.Count; j++)
                        {
                            iTunesLib.IITPlaylist playlist = playListCollection[j];
                            if (playlist.Name != null && playlist.Name.ToUpper() == name.ToUpper())
                            {
                                if (playlist is iTunesLib.IITUserPlaylist userPlaylist)
                                {
                                    Marshal.ReleaseComObject(playListCollection);
                                    Marshal.ReleaseComObject(source);
                                    Marshal.ReleaseComObject(sourceCollection);
                                    return userPlaylist;
                                }
                            }
                            Marshal.ReleaseComObject(playlist);
                        }
                        Marshal.ReleaseComObject(playListCollection);
                        Marshal.ReleaseComObject(source);
                    }
                    Marshal.ReleaseComObject(sourceCollection);
                }
                else
                {
                    return null;
                }

                // Create a new playlist
                if (!(app.CreatePlaylist(name) is iTunesLib.IITPlaylist newPlaylist))
                    return null;

                return newPlaylist as iTunesLib.IITUserPlaylist;
            }

            /// <summary>
            /// Applies the request's metadata to the first track of an add operation. Empty fields
            /// leave the tag iTunes already set, and Author fills both Artist and AlbumArtist.
            /// Returns false when there is no file track to edit; the callers ignore this result.
            /// </summary>
            private static bool SetTrackData(iTunesLib.IITOperationStatus operationStatus, ImportFileInfo fileInfo)
            {
                if (operationStatus == null)
                    return false;

                if (!(operationStatus.Tracks is iTunesLib.IITTrackCollection trackCollection))
                    return false;

                if (!(trackCollection.Count > 0))
                {
                    Marshal.ReleaseComObject(trackCollection);
                    return false;
                }

                if (!(trackCollection[1] is iTunesLib.IITTrack track))
                {
                    Marshal.ReleaseComObject(trackCollection);
                    return false;
                }

                if (!(track is iTunesLib.IITFileOrCDTrack fileTrack))
                {
                    Marshal.ReleaseComObject(track);
                    Marshal.ReleaseComObject(trackCollection);
                    return false;
                }

                if (!string.IsNullOrEmpty(fileInfo.Title))
                    fileTrack.Name = fileInfo.Title;
                if (!string.IsNullOrEmpty(fileInfo.Author))
                    fileTrack.Artist = fileTrack.AlbumArtist = fileInfo.Author;
                if (!string.IsNullOrEmpty(fileInfo.Album))
                    fileTrack.Album = fileInfo.Album;

                // fileTrack is track's own wrapper under another interface, so it is released once.
                Marshal.ReleaseComObject(track);
                Marshal.ReleaseComObject(trackCollection);
                return true;
            }

            /// <summary>
            /// Checks whether any file track in the playlist has a location equal to filePath,
            /// ignoring case; tracks that are not file tracks are skipped.
            /// </summary>
            private static bool PlayListContainsFile(string filePath, iTunesLib.IITUserPlaylist playlist)
            {
                if (playlist == null)
                    return false;

                if (!(playlist.Tracks is iTunesLib.IITTrackCollection trackCollection))
                    return false;

                bool returnValue = false;
                for (int i = 1; i <= trackCollection.Count; i++)
                {
                    iTunesLib.IITTrack track = trackCollection[i];
                    if (track == null || track.Kind != iTunesLib.ITTrackKind.ITTrackKindFile)
                        continue;

                    if (!(track is iTunesLib.IITFileOrCDTrack fileTrack))
                        continue;

                    string location = fileTrack.Location;
                    // fileTrack is track's own wrapper under another interface, so it is released once.
                    Marshal.ReleaseComObject(track);

                    if (location != null && location.ToUpper() == filePath.ToUpper())
                    {
                        returnValue = true;
                        break;
                    }
                }
                Marshal.ReleaseComObject(trackCollection);

                return returnValue;
            }

            /// <summary>
            /// Returns true when the file is already in the playlist, so repeated imports do not
            /// add duplicates, and also when AddFile returned no status after that is logged.
            /// Returns false for a null playlist, an empty path or an exception, and an exception
            /// also writes Error on the response.
            /// </summary>
            private static bool AddFileToUserPlayList(ImportFileInfo importFileInfo, iTunesLib.IITUserPlaylist playlist, ImportIntoiTunesResponse response)
            {
                iTunesLib.IITOperationStatus status = null;
                bool retValue = false;
                try
                {
                    if (playlist == null || string.IsNullOrEmpty(importFileInfo.FilePath))
                        return false;

                    if (PlayListContainsFile(importFileInfo.FilePath, playlist))
                        return true;

                    status = playlist.AddFile(importFileInfo.FilePath);
                    if (status != null)
                    {
                        SetTrackData(status, importFileInfo);
                    }
                    else
                    {
                        Evtalor.Logging.Log.WriteError("AddFileToUserPlayList: failed to add file " + importFileInfo.FilePath);
                    }
                    retValue = true;

                }
                catch (Exception e)
                {
                    LogException("Cannot add file " + importFileInfo.FilePath + " to the playlist", e);
                    response.Error = string.Format("AddFileToUserPlayList exception {0}. File - {1}", e, importFileInfo.FilePath);
                }

                if (status != null)
                    Marshal.ReleaseComObject(status);

                return retValue;
            }

            /// <summary>
            /// Unlike the user playlist version, this makes no duplicate check, and success
            /// requires AddFile to return a status; the status object is released after the try
            /// whenever it was set.
            /// </summary>
            private static bool AddFileToLibraryPlayList(ImportFileInfo importFileInfo, iTunesLib.IITLibraryPlaylist playlist, ImportIntoiTunesResponse response)
            {
                iTunesLib.IITOperationStatus status = null;
                bool retValue = false;
                try
                {
                    if (playlist == null || string.IsNullOrEmpty(importFileInfo.FilePath))
                        return false;

                    status = playlist.AddFile(importFileInfo.FilePath);
                    if (status != null)
                    {
                        SetTrackData(status, importFileInfo);
                        retValue = true;
                    }
                    else
                    {
                        Evtalor.Logging.Log.WriteError("AddFileToLibraryPlayList: failed to add file " + importFileInfo.FilePath);
                    }

                } 
                catch (Exception e)
                {
                    LogException("Cannot add file " + importFileInfo.FilePath + " to the playlist", e);
                    response.Error = string.Format("AddFileToLibraryPlayList exception {0}. File - {1}", e, importFileInfo.FilePath);
                }

                if (status != null)
                    Marshal.ReleaseComObject(status);

                return retValue;
            }

            /// <summary>
            /// Starts or attaches to iTunes through its registered COM class; on failure the error
            /// text and HResult are stored on the response and null is returned.
            /// </summary>
            private static iTunesLib.iTunesApp CreateiTunesApp(ImportIntoiTunesResponse response)
            {
                iTunesLib.iTunesApp app = null;
                try
                {
                    // CLSID for iTunes Application
                    Guid iTunesAppCLSID = new Guid("DC0C2640-1415-4644-875C-6F4D769839BA");
                    app = (iTunesLib.iTunesApp)Activator.CreateInstance(Marshal.GetTypeFromCLSID(iTunesAppCLSID));
                }
                catch (Exception e)
                {
                    // iTunes is not installed or some other error occured.
                    LogException("Failed to launch iTunes.", e);

                    response.Error = string.Format("CreateiTunesApp exception {0}", e);
                    response.ExceptionHresult = e.HResult;
                }
                return app;
            }

            /// <summary>
            /// Early exits cover empty input and an empty file list (NoInputFiles), bad JSON
            /// (FailedToImportFiles) and no COM instance (FailedToLaunchiTunes). Otherwise Result
            /// starts as Success, and any file that fails switches it to FailedToImportFiles while
            /// the loop goes on. With three files where the second fails, FilesToImport is 3,
            /// FilesImported is 2 and Result is FailedToImportFiles.
            /// </summary>
            public string Process(string json)
            {
                var response = new ImportIntoiTunesResponse { Error = string.Empty };

                if (string.IsNullOrEmpty(json))
                {
                    response.Error = "Process: input json is null or empty";
                    response.Result = ImportIntoiTunesResponse.ImportIntoiTunesResult.NoInputFiles;
                    return JsonConvert.SerializeObject(response);
                }

                ImportFileCommand importFileCommand = null;
                try
                {
                    importFileCommand = JsonConvert.DeserializeObject<ImportFileCommand>(json);
                }
                catch (Exception e)
                {
                    LogException("Exception", e);
                    response.Error = string.Format("Process json deserialize exception: {0}. json - {1}", e, json);
                    response.Result = ImportIntoiTunesResponse.ImportIntoiTunesResult.FailedToImportFiles;
                    return JsonConvert.SerializeObject(response);
                }

                if (importFileCommand?.Files == null || !(importFileCommand.Files.Count > 0))
                {
                    response.Result = ImportIntoiTunesResponse.ImportIntoiTunesResult.NoInputFiles;
                    return JsonConvert.SerializeObject(response);
                }

                iTunesLib.iTunesApp app = CreateiTunesApp(response);

                if (app == null)
                {
                    response.Result = ImportIntoiTunesResponse.ImportIntoiTunesResult.FailedToLaunchiTunes;
                    return JsonConvert.SerializeObject(response);
                };

                response.Result = ImportIntoiTunesResponse.ImportIntoiTunesResult.Success;

                // Add files to iTunes here
                response.FilesToImport = importFileCommand.Files.Count;

                try
                {
                    iTunesLib.IITUserPlaylist playList = FindOrCreatePlaylist(app, EvtalorPlaylistName);
                    iTunesLib.IITLibraryPlaylist libraryPlaylist = app.LibraryPlaylist;

                    foreach (var file in importFileCommand.Files)
                    {
                        // Because of the &&, the user playlist step runs only after the library
                        // add succeeded; if FindOrCreatePlaylist returned null, the user step
                        // returns false and every file counts as failed.
                        if (AddFileToLibraryPlayList(file, libraryPlaylist, response) && AddFileToUserPlayList(file, playList, response))
                        {
                            response.FilesImported++;
                        }
                        else
                        {
                            response.Result = ImportIntoiTunesResponse.ImportIntoiTunesResult.FailedToImportFiles;
                        }
                    }

                    if (playList != null)
                        Marshal.ReleaseComObject(playList);
                    Marshal.ReleaseComObject(libraryPlaylist);
                }
                catch (Exception e)
                {
                    LogException("Exception", e);
                    response.Error = string.Format("Process exception: {0}", e);
                    response.Result = ImportIntoiTunesResponse.ImportIntoiTunesResult.FailedToImportFiles;
                }

                // The app is released on every path that created it, including after an exception
                // in the loop.
                Marshal.ReleaseComObject(app);
                return JsonConvert.SerializeObject(response);
            }
        }

        /// <summary>
        /// Reply shape for the install check; Installed serializes as 0 and NotInstalled as 1.
        /// </summary>
        public class ITunesInstallCheckResponse
        {
            public const string ITunesInstallCheckResponseCommandName = "CheckiTunesInstalled";

            public enum ITunesInstallCheckResult
            {
                Installed,
                NotInstalled,
            }

            public ITunesInstallCheckResult Result { get; set; }
        }

        /// <summary>
        /// Reports iTunes as installed when HKEY_CLASSES_ROOT has an Applications entry for
        /// iTunes.exe; the input is ignored, and any registry error counts as not installed.
        /// </summary>
        public class ITunesInstalledCheckCommand : ICommandInterface
        {
            public bool Supports(string commandName)
            {
                return commandName == "CheckiTunesInstalled";
            }

            public string Process(string json)
            {
                bool installed = false;
                try
                {
                    var registryKey = Registry.ClassesRoot.OpenSubKey("Applications\\iTunes.exe", false);
                    if (registryKey != null)
                    {
                        registryKey.Close();
                        installed = true;
                    }
                }
                catch (Exception)
                { }

                ITunesInstallCheckResponse response = new ITunesInstallCheckResponse() { Result = installed ? ITunesInstallCheckResponse.ITunesInstallCheckResult.Installed : ITunesInstallCheckResponse.ITunesInstallCheckResult.NotInstalled };
                return JsonConvert.SerializeObject(response);
            }
        }
    }
}
