// Stand-in for Windows.Devices.Enumeration, Windows.Devices.Portable and Windows.Web.Http's
// HttpMethod. The devices found are the attached-device folders (see AttachedDevices.cs), in the
// order of their folder names; a device's StorageFolder is its folder, under its display name.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass
    {
        PortableStorageDevice
    }

    public class DeviceInformation
    {
        internal DeviceInformation(string id) { Id = id; }

        public string Id { get; }

        public static Task<DeviceInformationCollection> FindAllAsync(DeviceClass deviceClass)
        {
            return Task.FromResult(new DeviceInformationCollection(Stubs.AttachedDevices.All().Select(d => new DeviceInformation(d.Id)).ToList()));
        }
    }

    public class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        private readonly List<DeviceInformation> _devices;

        internal DeviceInformationCollection(List<DeviceInformation> devices) { _devices = devices; }

        public int Count => _devices.Count;

        public DeviceInformation this[int index] => _devices[index];

        public IEnumerator<DeviceInformation> GetEnumerator() => _devices.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Windows.Devices.Portable
{
    public static class StorageDevice
    {
        /// <summary>
        /// The device's root folder, or null when no attached device has the id.
        /// </summary>
        public static StorageFolder FromId(string deviceId)
        {
            var device = Stubs.AttachedDevices.Find(deviceId);
            return device == null ? null : new StorageFolder(device.Folder, device.Name);
        }
    }
}

namespace Windows.Web.Http
{
    public class HttpMethod
    {
        public HttpMethod(string method) { Method = method; }

        public static HttpMethod Get { get; } = new HttpMethod("GET");

        public string Method { get; }
    }
}
