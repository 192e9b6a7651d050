using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EvtalorWin32Adapter;
using Microsoft.Win32;
using Newtonsoft.Json;
using ValsaRex.EvtalorReadyDevices.DeleteTitleFromDevice;
using ValsaRex.EvtalorReadyDevices.GetDeviceVidAndPid;
using ValsaRex.EvtalorReadyDevices.GetEvtalorReadyDeviceInfo;
using ValsaRex.EvtalorReadyDevices.TransferFileToDevice;
using Windows.Devices.Enumeration;
using Windows.Storage;
using Xunit;
using static Evtalor.Tests.TestEnvironment;

namespace Evtalor.Tests
{
    public class AdapterTests
    {
        const string PlayerId = "\\\\?\\USBSTOR#Disk&Ven_Evtalor&Prod_Player&Rev_1.00#SER0001&0#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}";
        const string StickId = "\\\\?\\USBSTOR#Disk&Ven_Generic&Prod_Stick&Rev_2.00#0A1B2C3D4E5F&0#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}";
        const string MtpId = "\\\\?\\USB#VID_1C71&PID_C150#008c-57a-33112u#{6ac27878-a6fa-4155-ba85-f98f491d4f33}";
        static readonly char Sep = Path.DirectorySeparatorChar;

        readonly Adapter adapter = new Adapter();
        readonly string player, stick, mtp;

        static string Storage(string folder, string id, string name)
        {
            var path = Path.Combine(Devices, folder);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "device.json"), JsonConvert.SerializeObject(new { Id = id, Name = name }));
            return path;
        }

        /// <summary>
        /// Two storage devices and an MTP device, in that order, with their USB instances.
        /// </summary>
        public AdapterTests()
        {
            mtp = MtpDeviceTests.MakeDevice(MtpId, "c-mtp");
            player = Storage("a-player", PlayerId, "Evtalor Player");
            stick = Storage("b-stick", StickId, "Stick");
            var books = Directory.CreateDirectory(Path.Combine(player, "Evtalor")).FullName;
            File.WriteAllBytes(Path.Combine(books, "road.aa"), AaTitle("The Long Road", "BK_ROAD_000001", 3600));
            File.WriteAllBytes(Path.Combine(books, "road.pos"), PositionRecord(60000, false));
            Dispatch("CancelTransfer", "");
            foreach (var usb in new[] { "VID_0EF8&PID_0A21\\SER0001", "VID_0781&PID_5567\\0A1B2C3D4E5F", "VID_1C71&PID_C150\\008c-57a-33112u" })
                Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\" + usb).Close();
        }

        static T Run<T>(Task<object> call) => (T)call.GetAwaiter().GetResult();

        static string Fails(Func<Task<object>> call) => Assert.ThrowsAny<Exception>(() => call().GetAwaiter().GetResult()).Message;

        static string Escaped(byte[] id) => Uri.EscapeDataString(Convert.ToBase64String(id.Concat(new byte[20 - id.Length]).ToArray()));

        [Fact]
        public void DevicePathIsTheThirdDevicesRoot()
        {
            Assert.Equal(mtp, Run<string>(adapter.GetDevicePathInformation(null)));
            Directory.Delete(stick, true);
            Assert.Contains("Insufficient devices found", Fails(() => adapter.GetDevicePathInformation(null)));
        }

        [Fact]
        public void StorageInformationByIndex()
        {
            var folder = Run<StorageFolder>(adapter.GetDeviceStorageInformation("1"));
            Assert.Equal(stick, folder.Path);
            Assert.Equal("Stick", folder.DisplayName);
            Assert.Contains("Invalid device index: 3", Fails(() => adapter.GetDeviceStorageInformation("3")));
        }

        [Fact]
        public void StorageDeviceInformationWithAsciiActivationId()
        {
            // an MTP device listed first is passed over
            Directory.Move(mtp, Path.Combine(Devices, "0-mtp"));
            var response = Run<DeviceResponse>(adapter.GetDeviceInformation(JsonConvert.SerializeObject(new { productId = 0x0A21, vendorId = 0x0EF8, evtalorHomeFolder = "Evtalor" })));
            Assert.Equal("SER0001", response.DeviceId);
            Assert.Equal(Escaped(Encoding.ASCII.GetBytes("SER0001")), response.ActivationId);
            Assert.Equal(0x0EF8, response.VendorId);
            Assert.Equal(0x0A21, response.ProductId);
            Assert.Equal("Evtalor Player", response.Name);
            Assert.Equal(player, response.StorageRootPath);
            var title = response.StorageList.Single().TitlesList.Single();
            Assert.Equal("The Long Road", title.Title);
            Assert.Equal(TimeSpan.FromMinutes(1), title.CurrentPosition);

            // a serial longer than the 16-byte activation id gives its first 16 bytes
            const string longSerial = "SER00010002000300040005";
            Storage("b-long", PlayerId.Replace("SER0001&", longSerial + "&"), "Long Player");
            Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_0EF8&PID_0A22\\" + longSerial).Close();
            response = Run<DeviceResponse>(adapter.GetDeviceInformation(JsonConvert.SerializeObject(new { productId = 0x0A22, vendorId = 0x0EF8, evtalorHomeFolder = "Evtalor" })));
            Assert.Equal(longSerial, response.DeviceId);
            Assert.Equal(Escaped(Encoding.ASCII.GetBytes(longSerial).Take(16).ToArray()), response.ActivationId);
        }

        [Fact]
        public void AStorageDeviceWithOtherIdsIsSkippedAndAHexSerialGivesBytes()
        {
            var response = Run<DeviceResponse>(adapter.GetDeviceInformation(JsonConvert.SerializeObject(new { productId = 0x5567, vendorId = 0x0781, evtalorHomeFolder = "Evtalor" })));
            Assert.Equal("0A1B2C3D4E5F", response.DeviceId);
            Assert.Equal(Escaped(new byte[] { 0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F }), response.ActivationId);
            Assert.Empty(response.StorageList.Single().TitlesList);
            Assert.Contains("Unable to get device information", Fails(() => new Adapter().GetDeviceInformation(JsonConvert.SerializeObject(new { productId = 1, vendorId = 2, evtalorHomeFolder = "Evtalor" }))));
        }

        [Fact]
        public void MtpDeviceInformation()
        {
            var response = Run<DeviceResponse>(adapter.GetDeviceInformation(JsonConvert.SerializeObject(new { productId = 0xC150, vendorId = 0x1C71, evtalorHomeFolder = "Evtalor" })));
            Assert.Equal("008c-57a-33112u", response.DeviceId);
            Assert.Equal(Escaped(new byte[] { 0x00, 0x8c, 0x57, 0xa3, 0x31, 0x12, 0, 0, 0, 0, 0, 0, 0 }), response.ActivationId);
            Assert.Equal(new[] { "Internal", "Card" }, response.StorageList.Select(s => s.Name));
            Assert.Equal("BK_ROAD_000001", response.StorageList[0].TitlesList.Single().ProductId);
            Assert.Equal(0x1C71, response.VendorId);

            // a dashed MTP id longer than 16 characters
            MtpDeviceTests.MakeDevice(MtpId.Replace("33112u", "33112a-4b6"), "c-mtp");
            Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_1C71&PID_C150\\008c-57a-33112a-4b6").Close();
            response = Run<DeviceResponse>(adapter.GetDeviceInformation(JsonConvert.SerializeObject(new { productId = 0xC150, vendorId = 0x1C71, evtalorHomeFolder = "Evtalor" })));
            Assert.Equal("008c-57a-33112a-4b6", response.DeviceId);
            Assert.Equal(Escaped(new byte[] { 0x00, 0x8c, 0x57, 0xa3, 0x31, 0x12, 0xa4, 0xb6 }), response.ActivationId);
        }

        [Fact]
        public void MtpDeviceIdNeedsASupportedDevice()
        {
            Assert.Equal(MtpId, Run<string>(adapter.GetMTPDeviceId(0x1C71, 0xC150)));
            Assert.Contains("Unable to find a valid MTP Device Id", Fails(() => adapter.GetMTPDeviceId(0x0EF8, 0x0A21)));
        }

        [Fact]
        public void VidAndPidOfAUsbInstance()
        {
            var response = Run<GetDeviceVidAndPidResponse>(adapter.GetDeviceVidAndPid(JsonConvert.SerializeObject(new { DeviceId = "0a1b2c3d4e5f" })));
            Assert.Equal(0x0781, response.Vid);
            Assert.Equal(0x5567, response.Pid);
            Assert.Contains("Get device VID/PID failed", Fails(() => adapter.GetDeviceVidAndPid(JsonConvert.SerializeObject(new { DeviceId = "NOPE" }))));
        }

        [Fact]
        public void EvtalorReadyDeviceInformationOfAStorageFolder()
        {
            var task = JsonConvert.SerializeObject(new { EvtalorFolderPath = Path.Combine(player, "Evtalor"), DeviceStoragePathList = new[] { player } });
            var response = Run<GetEvtalorReadyDeviceInfoResponse>(adapter.GetEvtalorReadyDeviceInformation(task));
            Assert.Equal("BK_ROAD_000001", response.DeviceInfo.StorageList.Single().TitlesList.Single().ProductId);
            Assert.Contains("Failed to get Evtalor Ready device information", Fails(() => adapter.GetEvtalorReadyDeviceInformation("{}")));
        }

        [Fact]
        public void ContentIsTransferredAndDeletedOnAStorageDevice()
        {
            var source = Path.Combine(NewFolder("adapter"), "sea.aa");
            File.WriteAllBytes(source, AaTitle("The Sea", "BK_SEA", 600));
            var target = Path.Combine(player, "Evtalor", "sea.aa");
            var transfer = Run<TransferFileToDeviceResponse>(adapter.TransferContent(JsonConvert.SerializeObject(new { Protocol = "MSC", SourceFilePath = source, TargetFilePath = target, Asin = "B0SEA", Position = "00:02:00" })));
            Assert.Equal(target, transfer.Path);
            Assert.True(File.Exists(target));

            var delete = Run<DeleteTitleFromDeviceResponse>(adapter.DeleteContent(JsonConvert.SerializeObject(new { Protocol = "MSC", TargetFilePath = target })));
            Assert.Equal(DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Success, delete.Result);
            Assert.False(File.Exists(target));
            Assert.Contains("target file does not exist", Fails(() => adapter.DeleteContent(JsonConvert.SerializeObject(new { Protocol = "MSC", TargetFilePath = target }))));
        }

        [Fact]
        public void ContentIsTransferredAndDeletedOnTheMtpDevice()
        {
            var source = Path.Combine(NewFolder("adapter-mtp"), "new.aax");
            File.WriteAllBytes(source, new byte[5000]);
            var task = JsonConvert.SerializeObject(new { Protocol = "MTP", IdVendor = 0x1C71, IdProduct = 0xC150, SourceFilePath = source, TargetFilePath = $"s2{Sep}new.aax", Asin = "B0NEW", ProductId = "BK_NEW", Title = "New Book", Position = 30000, Duration = 600000 });
            var transfer = Run<TransferFileToDeviceResponse>(adapter.TransferContent(task));
            var info = Run<GetEvtalorReadyDeviceInfoResponse>(adapter.GetEvtalorReadyDeviceInformation(JsonConvert.SerializeObject(new { Id = MtpId })));
            var landed = info.DeviceInfo.StorageList[1].TitlesList.Single();
            Assert.Equal((landed.Path, "s2"), (transfer.Path, transfer.Storage.Path));
            Assert.Equal(("New Book", TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10)), (landed.Title, landed.CurrentPosition, landed.Duration));

            var delete = Run<DeleteTitleFromDeviceResponse>(adapter.DeleteContent(JsonConvert.SerializeObject(new { Protocol = "MTP", VendorId = 0x1C71, ProductId = 0xC150, TargetFilePath = landed.Path })));
            Assert.Equal(DeleteTitleFromDeviceResponse.DeleteTitleFromDeviceResult.Success, delete.Result);
            Assert.Empty(Run<GetEvtalorReadyDeviceInfoResponse>(adapter.GetEvtalorReadyDeviceInformation(JsonConvert.SerializeObject(new { Id = MtpId }))).DeviceInfo.StorageList[1].TitlesList);
        }

        [Fact]
        public void ActivationFileIsMovedToTheMtpDevice()
        {
            var file = Path.Combine(NewFolder("activation-mtp"), "EvtalorActivation.sys");
            File.WriteAllBytes(file, Enumerable.Repeat((byte)7, 70).ToArray());
            var reply = new TransferFileToDeviceCommand().ProcessMTPActivation(new TransferFileToDeviceRequest { Id = MtpId, SourceFilePath = file, TargetFilePath = $"s1{Sep}System{Sep}EvtalorActivation.sys" });
            Assert.Equal(TransferFileToDeviceResponse.TransferFileToDeviceResult.Success, JsonConvert.DeserializeObject<TransferFileToDeviceResponse>(reply).Result);
            var objects = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(mtp, "device.json")))["Objects"];
            var landed = objects.Single(o => ((Newtonsoft.Json.Linq.JObject)o["Properties"]).Properties().Any(p => (string)p.Value == "s:EvtalorActivation.sys"));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(mtp, "data", (string)landed["Id"])));
        }

        [Fact]
        public void DeviceIdIsTheSerialAfterTheVendorSegment()
        {
            var devices = DeviceInformation.FindAllAsync(DeviceClass.PortableStorageDevice).GetAwaiter().GetResult();
            Assert.Equal("SER0001", adapter.GetDeviceId(devices[0]));
            Assert.Contains("Cannot get deviceId external", Assert.ThrowsAny<Exception>(() => adapter.GetDeviceId(devices[2])).Message);
        }
    }
}
