// The attached devices that the Windows device stand-ins report: one folder per device under the
// directory named by STUB_DEVICES, in the order of the folder names. Each holds a device.json with
// the device's Windows device id ("Id") and display name ("Name"). A storage device's folder is its
// mounted root. An MTP device's objects ("Objects": id, parent id and properties) live in the same
// file, their data under data/, and its activation data in activation.bin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Stubs
{
    internal class AttachedDevice
    {
        [JsonIgnore]
        public string Folder;
        public string Id;
        public string Name;
        public List<DeviceObject> Objects = new List<DeviceObject>();

        public string DataPath(string objectId) => Path.Combine(Folder, "data", objectId);

        // Replaces the file whole, so a reader never sees it half written.
        public void Save()
        {
            var file = Path.Combine(Folder, "device.json");
            File.WriteAllText(file + ".new", JsonConvert.SerializeObject(this, Formatting.Indented));
            File.Replace(file + ".new", file, null);
        }
    }

    internal class DeviceObject
    {
        public string Id;
        public string ParentId;
        // "fmtid/pid" to a typed value: "s:" text, "g:" guid, "i:" signed, "u:" unsigned 64-bit
        public Dictionary<string, string> Properties = new Dictionary<string, string>();
    }

    internal static class AttachedDevices
    {
        // Device files are read and written whole under this lock.
        public static readonly object Sync = new object();

        public static List<AttachedDevice> All()
        {
            var root = Environment.GetEnvironmentVariable("STUB_DEVICES");
            var devices = new List<AttachedDevice>();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return devices;
            lock (Sync)
            {
                foreach (var folder in Directory.GetDirectories(root).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var file = Path.Combine(folder, "device.json");
                    if (!File.Exists(file))
                        continue;
                    var device = JsonConvert.DeserializeObject<AttachedDevice>(File.ReadAllText(file));
                    device.Folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
                    devices.Add(device);
                }
            }
            return devices;
        }

        public static AttachedDevice Find(string id)
        {
            return All().Find(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
