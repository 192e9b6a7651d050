using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PortableDeviceApiLib;
using ValsaRex.EvtalorReadyDevices.Mtp;
using Xunit;
using static Evtalor.Tests.TestEnvironment;

namespace Evtalor.Tests
{
    public class MtpDeviceTests
    {
        public const string DeviceId = "\\\\?\\usb#vid_1c71&pid_c150#008c-57a-33112u#{6ac27878-a6fa-4155-ba85-f98f491d4f33}";
        static readonly char Sep = Path.DirectorySeparatorChar;

        static string K(_tagpropertykey key) => key.fmtid.ToString("D") + "/" + key.pid;

        static object Storage(string id, string name, ulong capacity, ulong free) => new
        {
            Id = id, ParentId = "DEVICE",
            Properties = new Dictionary<string, string>
            {
                [K(MtpConstants.StorageCapacityProperty)] = "u:" + capacity, [K(MtpConstants.StorageFreeSpaceProperty)] = "u:" + free,
                [K(MtpConstants.PropertyOriginalFileName)] = "s:" + name, [K(MtpConstants.PropertyName)] = "s:" + name,
            },
        };

        /// <summary>
        /// An MTP device folder: two storages, a folder on the first holding one audiobook.
        /// </summary>
        public static string MakeDevice(string id = DeviceId, string folderName = "mtp")
        {
            foreach (var old in Directory.Exists(Devices) ? Directory.GetDirectories(Devices) : new string[0])
                Directory.Delete(old, true);
            var folder = Path.Combine(Devices, folderName);
            Directory.CreateDirectory(folder);
            var objects = new object[]
            {
                new { Id = "DEVICE", ParentId = "", Properties = new Dictionary<string, string> { [K(MtpConstants.SerialNumberProperty)] = "s:SERIAL-42" } },
                Storage("s1", "Internal", 8000000000, 5000000000),
                Storage("s2", "Card", 2000000000, 1000000000),
                new
                {
                    Id = "f1", ParentId = "s1", Properties = new Dictionary<string, string>
                    {
                        [K(MtpConstants.PropertyName)] = "s:Audiobooks", [K(MtpConstants.PropertyOriginalFileName)] = "s:Audiobooks",
                        [K(MtpConstants.ContentTypeProperty)] = "g:" + MtpConstants.ContentTypeFolder,
                    },
                },
                new
                {
                    Id = "b1", ParentId = "f1", Properties = new Dictionary<string, string>
                    {
                        [K(MtpConstants.PropertyName)] = "s:The Long Road", [K(MtpConstants.PropertyOriginalFileName)] = "s:road.aax",
                        [K(MtpConstants.ContentTypeProperty)] = "g:" + MtpConstants.ContentTypeUnspecified,
                        [K(MtpConstants.ObjectFormatPropertyKey)] = "g:" + MtpConstants.EvtalorObjectFormatCode,
                        [K(MtpConstants.PropertyProductId)] = "s:BK_ROAD_000001_aax", [K(MtpConstants.PropertyPlaybackPosition)] = "i:90000",
                        [K(MtpConstants.PropertyDuration)] = "i:3600000", [K(MtpConstants.PropertySize)] = "u:1234",
                    },
                },
            };
            File.WriteAllText(Path.Combine(folder, "device.json"), JsonConvert.SerializeObject(new { Id = id, Name = "Evtalor Player", Objects = objects }));
            return folder;
        }

        static JObject Info() => Dispatch("GetEvtalorReadyDeviceInfo", JsonConvert.SerializeObject(new { Id = DeviceId }));

        static JToken Objects(string folder) => JObject.Parse(File.ReadAllText(Path.Combine(folder, "device.json")))["Objects"];

        [Fact]
        public void DeviceInfoListsStoragesAndTitles()
        {
            MakeDevice();
            var reply = Info();
            Assert.Equal(0, (int)reply["Result"]);
            Assert.Equal("SERIAL-42", (string)reply["DeviceInfo"]["DeviceId"]);
            Assert.Null(reply["DeviceInfo"]["ActivationData"]);
            var storages = reply["DeviceInfo"]["StorageList"];
            Assert.Equal(new[] { "Internal", "Card" }, storages.Select(s => (string)s["Name"]));
            Assert.Equal(8000000000, (long)storages[0]["TotalSpace"]);
            Assert.Equal(1000000000, (long)storages[1]["FreeSpace"]);
            var title = storages[0]["TitlesList"].Single();
            Assert.Equal("The Long Road", (string)title["Title"]);
            Assert.Equal("BK_ROAD_000001", (string)title["ProductId"]);
            Assert.Equal(TimeSpan.FromSeconds(90), TimeSpan.Parse((string)title["CurrentPosition"]));
            Assert.Equal(TimeSpan.FromHours(1), TimeSpan.Parse((string)title["Duration"]));
            Assert.Equal($"s1{Sep}f1{Sep}b1", (string)title["Path"]);
            Assert.Empty(storages[1]["TitlesList"]);

            Assert.Equal(3, (int)Dispatch("GetEvtalorReadyDeviceInfo", JsonConvert.SerializeObject(new { Id = "\\\\?\\usb#other" }))["Result"]);
        }

        [Fact]
        public void ActivationDataIsSetOnTheDevice()
        {
            MakeDevice();
            var data = Enumerable.Range(0, 560).Select(i => (byte)(i * 7)).ToArray();
            Assert.Equal(0, (int)Dispatch("SetActivationData", JsonConvert.SerializeObject(new { Id = DeviceId, ActivationData = data }))["Result"]);
            Assert.Equal(data, Convert.FromBase64String((string)Info()["DeviceInfo"]["ActivationData"]));
            Assert.Equal(2, (int)Dispatch("SetActivationData", JsonConvert.SerializeObject(new { Id = "\\\\?\\usb#other", ActivationData = data }))["Result"]);
        }

        [Fact]
        public void TransferCreatesTheFolderAndLandsTheTitle()
        {
            var folder = MakeDevice();
            var source = Path.Combine(NewFolder("mtp-source"), "new.aax");
            File.WriteAllBytes(source, Enumerable.Range(0, 150000).Select(i => (byte)(i % 251)).ToArray());
            var request = new { Id = DeviceId, SourceFilePath = source, TargetFilePath = $"s1{Sep}books{Sep}new.aax", Asin = "B0NEW", ProductId = "BK_NEW", Title = "New Book", Author = "Ann", Duration = "00:20:00", Position = "00:01:00" };
            var reply = Dispatch("TransferFileToDeviceResponse", JsonConvert.SerializeObject(request));
            Assert.Equal(0, (int)reply["Result"]);

            var books = Objects(folder).Single(o => (string)o["ParentId"] == "s1" && (string)o["Properties"][K(MtpConstants.PropertyOriginalFileName)] == "s:books");
            var landed = Objects(folder).Single(o => (string)o["ParentId"] == (string)books["Id"]);
            Assert.Equal($"s1{Sep}{books["Id"]}{Sep}{landed["Id"]}", (string)reply["Path"]);
            Assert.Equal("s1", (string)reply["Storage"]["Path"]);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(folder, "data", (string)landed["Id"])));
            var title = Info()["DeviceInfo"]["StorageList"][0]["TitlesList"].Single(t => (string)t["Title"] == "New Book");
            Assert.Equal("BK_NEW", (string)title["ProductId"]);
            Assert.Equal(TimeSpan.FromMinutes(1), TimeSpan.Parse((string)title["CurrentPosition"]));
            Assert.Equal(150000, (long)title["Size"]);
        }

        [Fact]
        public void DeleteRemovesTheTitleAndNothingElse()
        {
            var folder = MakeDevice();
            var reply = Dispatch("DeleteTitleFromDevice", JsonConvert.SerializeObject(new { Id = DeviceId, TargetFilePath = $"s1{Sep}f1{Sep}b1" }));
            Assert.Equal(0, (int)reply["Result"]);
            Assert.Equal("s1", (string)reply["Storage"]["Path"]);
            Assert.Equal(new[] { "DEVICE", "s1", "s2", "f1" }, Objects(folder).Select(o => (string)o["Id"]));
            Assert.Equal(1, (int)Dispatch("DeleteTitleFromDevice", JsonConvert.SerializeObject(new { Id = DeviceId, TargetFilePath = $"s1{Sep}f1{Sep}b1" }))["Result"]);
        }

        [Fact]
        public void ACancelledTransferLeavesNoObject()
        {
            var folder = MakeDevice();
            var source = Path.Combine(NewFolder("mtp-cancel"), "big.aax");
            File.WriteAllBytes(source, new byte[16 * 64 * 1024]);
            var helper = HelperTests.StartHelper();
            try
            {
                var data = Path.Combine(folder, "data");
                var reply = HelperTests.CancelWhileTransferring(helper, new { Id = DeviceId, SourceFilePath = source, TargetFilePath = $"s1{Sep}big.aax", Asin = "B0MTPCANCEL" }, "B0MTPCANCEL",
                    () => Directory.Exists(data) && Directory.GetFiles(data, "*.part").Any(f => new FileInfo(f).Length >= 64 * 1024));
                Assert.Equal(2, (int)reply["Result"]);
                Assert.Equal(new[] { "DEVICE", "s1", "s2", "f1", "b1" }, Objects(folder).Select(o => (string)o["Id"]));
                Assert.Empty(Directory.GetFiles(Path.Combine(folder, "data")));
            }
            finally
            {
                helper.Kill();
            }
        }
    }
}
