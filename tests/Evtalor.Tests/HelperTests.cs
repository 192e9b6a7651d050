using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evtalor.Tests.TestEnvironment;

namespace Evtalor.Tests
{
    public class HelperTests
    {
        static string Json(object value) => JsonConvert.SerializeObject(value);

        static string Line(string command, object request) => Json(new Dictionary<string, string> { [command] = request as string ?? Json(request) });

        internal static string ReadProgress(string fifo)
        {
            // Opens once the transfer writes its progress, which waits for this reader, and takes
            // that one report.
            var reader = Task.Run(() =>
            {
                using (var stream = new FileStream(fifo, FileMode.Open, FileAccess.Read))
                {
                    var report = new byte[16];
                    return System.Text.Encoding.ASCII.GetString(report, 0, stream.Read(report, 0, report.Length));
                }
            });
            Assert.True(reader.Wait(30000));
            return reader.Result;
        }

        /// <summary>
        /// Starts the helper as the desktop app does and reads its status line.
        /// </summary>
        internal static Process StartHelper()
        {
            var helper = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValsaRex.exe"))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            });
            Assert.Equal("{\"CurrentStatus\":\"Initialized\"}", helper.StandardOutput.ReadLine());
            return helper;
        }

        internal static void Send(Process helper, string command, object request)
        {
            helper.StandardInput.WriteLine(Line(command, request));
            helper.StandardInput.Flush();
        }

        internal static JObject Reply(Process helper) => JObject.Parse((string)JObject.Parse(helper.StandardOutput.ReadLine())["Response"]);

        /// <summary>
        /// Starts a transfer whose progress file is a FIFO: having copied its first chunk, the
        /// transfer waits to report it until this test reads the FIFO. Once that chunk is seen
        /// the transfer is cancelled, its report taken, and the transfer's reply given.
        /// </summary>
        internal static JObject CancelWhileTransferring(Process helper, object transfer, string asin, Func<bool> firstChunkCopied)
        {
            Directory.CreateDirectory(LocalFolder);
            var progress = Path.Combine(LocalFolder, asin + ".transfer");
            Process.Start("mkfifo", progress).WaitForExit();
            try
            {
                Send(helper, "TransferFileToDeviceResponse", transfer);
                for (int wait = 0; !firstChunkCopied(); wait++)
                {
                    Assert.True(wait < 3000, "the transfer did not start");
                    System.Threading.Thread.Sleep(10);
                }
                Send(helper, "CancelTransfer", new { Asin = asin });
                Assert.Equal(0, (int)Reply(helper)["Result"]);
                Assert.Equal("6", ReadProgress(progress));
                return Reply(helper);
            }
            finally
            {
                File.Delete(progress);
            }
        }

        [Fact]
        public void HelperServesItsChannelAndCancelsARunningTransfer()
        {
            var folder = NewFolder("cancel");
            var source = Path.Combine(folder, "book.aax");
            File.WriteAllBytes(source, new byte[16 * 256 * 1024]);
            var target = Path.Combine(folder, "device", "book.aax");
            var helper = StartHelper();
            try
            {
                var transfer = CancelWhileTransferring(helper, new { SourceFilePath = source, TargetFilePath = target, Asin = "B0CANCEL" }, "B0CANCEL",
                    () => File.Exists(target) && new FileInfo(target).Length >= 256 * 1024);
                Assert.Equal(2, (int)transfer["Result"]);
                Assert.False(File.Exists(target));

                helper.StandardInput.Close();
                Assert.True(helper.WaitForExit(30000));
                Assert.Null(helper.StandardOutput.ReadLine());
            }
            finally
            {
                if (!helper.HasExited) helper.Kill();
            }
        }

        [Fact]
        public void CancelTransferNeedsAnAsin()
        {
            Assert.Equal(0, (int)Dispatch("CancelTransfer", Json(new { Asin = "B1" }))["Result"]);
            Assert.Equal(2, (int)Dispatch("CancelTransfer", "")["Result"]);
            Assert.Equal(2, (int)Dispatch("CancelTransfer", "{}")["Result"]);
            Assert.Equal(2, (int)Dispatch("CancelTransfer", "null")["Result"]);
            Assert.Equal(1, (int)Dispatch("CancelTransfer", "{not json")["Result"]);
            Assert.True(ValsaRex.EvtalorReadyDevices.CancelTransfer.CancelTransferCommand.RemoveAsinFromCancelTransferList("B1"));
        }

        [Fact]
        public void CheckiTunesInstalledLooksForTheClassRegistration()
        {
            Dispatch("CancelTransfer", "");
            Registry.ClassesRoot.DeleteSubKeyTree("Applications\\iTunes.exe", false);
            Assert.Equal(1, (int)Dispatch("CheckiTunesInstalled", "")["Result"]);
            Registry.ClassesRoot.CreateSubKey("Applications\\iTunes.exe").Close();
            Assert.Equal(0, (int)Dispatch("CheckiTunesInstalled", "")["Result"]);
        }

        [Fact]
        public void VerifyiTunesActivatedFindsTheGroupOrGivesTheDesktopPlayerId()
        {
            Dispatch("CancelTransfer", "");
            using (var map = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Evtalor\\SWGIDMAP"))
            {
                map.SetValue("0", "not binary");
                map.SetValue("3", new byte[] { 0, 0, 0x30, 0x39, 9, 9 }, RegistryValueKind.Binary);
            }
            using (var windows = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                windows.SetValue("ProductId", "00330-80000-00000-AA123");
                windows.SetValue("InstallDate", 1600000000, RegistryValueKind.DWord);
                windows.SetValue("AGTSType", new byte[] { 7, 0, 0, 0 }, RegistryValueKind.Binary);
            }

            Assert.Equal(0, (int)Dispatch("VerifyiTunesActivated", Json(new { GroupId = 12345 }))["Result"]);
            var notActivated = Dispatch("VerifyiTunesActivated", Json(new { GroupId = 54321 }));
            Assert.Equal(3, (int)notActivated["Result"]);
            var text = System.Text.Encoding.ASCII.GetBytes("00330-80000-00000-AA123" + "1600000000" + "7");
            Assert.Equal(System.Security.Cryptography.SHA1.Create().ComputeHash(text), Convert.FromBase64String((string)notActivated["ITunesDesktopId"]));
            Assert.Equal(2, (int)Dispatch("VerifyiTunesActivated", Json(new { GroupId = 0 }))["Result"]);
            Assert.Equal(2, (int)Dispatch("VerifyiTunesActivated", "")["Result"]);
        }

        [Fact]
        public void ImportIntoiTunesCannotLaunchThePlayerHere()
        {
            var reply = Dispatch("ImportIntoiTunes", Json(new { Files = new[] { new { FilePath = "/books/a.aax", Title = "A" } }, Quite = true }));
            Assert.Equal(1, (int)reply["Result"]);
            Assert.Contains("CreateiTunesApp exception", (string)reply["Error"]);
            Assert.Equal(3, (int)Dispatch("ImportIntoiTunes", Json(new { Files = new object[0] }))["Result"]);
            Assert.Equal(3, (int)Dispatch("ImportIntoiTunes", "")["Result"]);
            Assert.Equal(2, (int)Dispatch("ImportIntoiTunes", "[1,")["Result"]);
        }

        [Fact]
        public void TransferCopiesToAStorageFolderWithProgress()
        {
            var folder = NewFolder("transfer");
            var source = Path.Combine(folder, "book.aax");
            File.WriteAllBytes(source, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            var target = Path.Combine(folder, "device", "Evtalor", "book.aax");

            var reply = Dispatch("TransferFileToDeviceResponse", Json(new { SourceFilePath = source, TargetFilePath = target, Asin = "B0COPY" }));
            Assert.Equal(0, (int)reply["Result"]);
            Assert.Equal(target, (string)reply["Path"]);
            Assert.Equal(300000, (long)reply["FileSize"]);
            Assert.Equal(Path.GetPathRoot(target), (string)reply["Storage"]["Path"]);
            Assert.True((long)reply["Storage"]["TotalSpace"] > 0);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            Assert.Equal("100", File.ReadAllText(Path.Combine(LocalFolder, "B0COPY.transfer")));

            Assert.Equal(4, (int)Dispatch("TransferFileToDeviceResponse", Json(new { SourceFilePath = source + ".missing", TargetFilePath = target }))["Result"]);
            Assert.Equal(3, (int)Dispatch("TransferFileToDeviceResponse", Json(new { TargetFilePath = target }))["Result"]);
            Assert.Equal(3, (int)Dispatch("TransferFileToDeviceResponse", "null")["Result"]);

            // the same file again is already there; another one takes its place
            Assert.Equal(8, (int)Dispatch("TransferFileToDeviceResponse", Json(new { SourceFilePath = source, TargetFilePath = target }))["Result"]);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            File.WriteAllBytes(source, new byte[] { 1, 2, 3 });
            Assert.Equal(0, (int)Dispatch("TransferFileToDeviceResponse", Json(new { SourceFilePath = source, TargetFilePath = target }))["Result"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
        }

        [Fact]
        public void SetActivationDataWritesTheFile()
        {
            var file = Path.Combine(NewFolder("activation"), "Evtalor", "System", "EvtalorActivation.sys");
            var data = Enumerable.Range(0, 560).Select(i => (byte)(i * 3)).ToArray();
            Assert.Equal(0, (int)Dispatch("SetActivationData", Json(new { ActivationDataFilePath = file, ActivationData = data }))["Result"]);
            Assert.Equal(data, File.ReadAllBytes(file));
            Assert.Equal(0, (int)Dispatch("SetActivationData", Json(new { ActivationDataFilePath = file, ActivationData = data.Reverse().ToArray() }))["Result"]);
            Assert.Equal(data.Reverse(), File.ReadAllBytes(file));
            Assert.Equal(1, (int)Dispatch("SetActivationData", Json(new { ActivationDataFilePath = file, ActivationData = new byte[559] }))["Result"]);
            Assert.Equal(1, (int)Dispatch("SetActivationData", "null")["Result"]);
        }

        [Fact]
        public void DeviceInfoListsStorageTitlesPositionsAndActivation()
        {
            var device = NewFolder("msc");
            var books = Directory.CreateDirectory(Path.Combine(device, "Evtalor")).FullName;
            var title = TestEnvironment.AaTitle("The Long Road", "BK_ROAD_000001_mp332", 3600);
            File.WriteAllBytes(Path.Combine(books, "road.aa"), title);
            File.WriteAllBytes(Path.Combine(books, "sea.aa"), TestEnvironment.AaTitle("The Sea", "BK_SEA_000002", 600));
            File.WriteAllBytes(Path.Combine(books, "broken.aa"), new byte[40]);
            File.WriteAllBytes(Path.Combine(books, "road.pos"), TestEnvironment.PositionRecord((uint)title.Length / 4, true));
            File.WriteAllBytes(Path.Combine(device, "activation.sys"), new byte[] { 1, 2, 3 });

            var request = new { ActivationDataFilePath = Path.Combine(device, "activation.sys"), EvtalorFolderPath = books, DeviceStoragePathList = new[] { device, NewFolder("other") }, PlaybackPositionFilesFolder = books, PlaybackPositionInBytes = true };
            var reply = Dispatch("GetEvtalorReadyDeviceInfo", Json(request));
            Assert.Equal(0, (int)reply["Result"]);
            var storage = reply["DeviceInfo"]["StorageList"][0];
            Assert.Equal(device, (string)storage["Path"]);
            Assert.True((long)storage["TotalSpace"] >= (long)storage["FreeSpace"]);
            var titles = storage["TitlesList"];
            Assert.Equal(2, titles.Count());
            Assert.Equal("The Long Road", (string)titles[0]["Title"]);
            Assert.Equal("BK_ROAD_000001", (string)titles[0]["ProductId"]);
            Assert.Equal("Ann Author", (string)titles[0]["Author"]);
            Assert.Equal(TimeSpan.FromHours(1), TimeSpan.Parse((string)titles[0]["Duration"]));
            // bytes: duration x position / size
            Assert.Equal(TimeSpan.FromTicks((long)(TimeSpan.FromHours(1).Ticks * ((double)(title.Length / 4) / title.Length))), TimeSpan.Parse((string)titles[0]["CurrentPosition"]));
            Assert.True((bool)titles[0]["PlayedThroughEnd"]);
            Assert.Equal(TimeSpan.Zero, TimeSpan.Parse((string)titles[1]["CurrentPosition"]));
            Assert.Empty(reply["DeviceInfo"]["StorageList"][1]["TitlesList"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String((string)reply["DeviceInfo"]["ActivationData"]));

            File.WriteAllBytes(Path.Combine(books, "road.pos"), TestEnvironment.PositionRecord(90000, false));
            var inMilliseconds = Dispatch("GetEvtalorReadyDeviceInfo", Json(new { EvtalorFolderPath = books, DeviceStoragePathList = new[] { device }, PlaybackPositionFilesFolder = books }));
            Assert.Equal(TimeSpan.FromSeconds(90), TimeSpan.Parse((string)inMilliseconds["DeviceInfo"]["StorageList"][0]["TitlesList"][0]["CurrentPosition"]));
            Assert.Null(inMilliseconds["DeviceInfo"]["ActivationData"]);

            Assert.Equal(2, (int)Dispatch("GetEvtalorReadyDeviceInfo", Json(new { EvtalorFolderPath = books }))["Result"]);
            Assert.Equal(1, (int)Dispatch("GetEvtalorReadyDeviceInfo", "{{")["Result"]);
        }

        [Fact]
        public void VidAndPidComeFromTheUsbInstances()
        {
            Dispatch("CancelTransfer", "");
            Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_0EF8&PID_0A21\\SER0001").Close();
            Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\ROOT_HUB30\\4&1").Close();
            var reply = Dispatch("GetDeviceVidAndPid", Json(new { DeviceId = "ser0001" }));
            Assert.Equal(0, (int)reply["Result"]);
            Assert.Equal(0x0EF8, (int)reply["Vid"]);
            Assert.Equal(0x0A21, (int)reply["Pid"]);
            Assert.Equal(3, (int)Dispatch("GetDeviceVidAndPid", Json(new { DeviceId = "SER0002" }))["Result"]);
            Assert.Equal(2, (int)Dispatch("GetDeviceVidAndPid", "{}")["Result"]);
        }

        [Fact]
        public void LinesLoggedFromManyThreadsLandWholeAndReadBackWhileTheLogIsOpen()
        {
            Directory.CreateDirectory(LocalFolder);
            int landed = 0;
            Action<string> count = line => { if (line.Contains("] parallel-")) System.Threading.Interlocked.Increment(ref landed); };
            Evtalor.Logging.Log.LogUpdated += count;
            try
            {
                // the line after them moves the earlier ones out of the stream's buffer
                Parallel.For(0, 401, i => Evtalor.Logging.Log.WriteInfo("parallel-" + i + new string('x', 200) + "-end"));
                for (int wait = 0; System.Threading.Volatile.Read(ref landed) < 401; wait++)
                {
                    Assert.True(wait < 3000, "logged lines were lost");
                    System.Threading.Thread.Sleep(10);
                }
            }
            finally
            {
                Evtalor.Logging.Log.LogUpdated -= count;
            }
            var lines = Evtalor.Logging.Log.GetLog(10000000).Split('\n').Where(l => l.Contains("parallel-")).ToList();
            Assert.True(lines.Count >= 400);
            Assert.All(lines, l => Assert.Matches(@"\[I\] parallel-\d+x{200}-end\r?$", l));
        }

        [Fact]
        public void DeleteTitleRemovesTheFile()
        {
            var file = Path.Combine(NewFolder("delete"), "road.aa");
            File.WriteAllBytes(file, new byte[10]);
            var reply = Dispatch("DeleteTitleFromDevice", Json(new { TargetFilePath = file }));
            Assert.Equal(0, (int)reply["Result"]);
            Assert.False(File.Exists(file));
            Assert.True((long)reply["Storage"]["FreeSpace"] > 0);
            Assert.Equal(3, (int)Dispatch("DeleteTitleFromDevice", Json(new { TargetFilePath = file }))["Result"]);
            Assert.Equal(2, (int)Dispatch("DeleteTitleFromDevice", "{}")["Result"]);
        }
    }
}
