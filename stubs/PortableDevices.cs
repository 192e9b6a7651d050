// Stand-in for Windows Portable Devices (PortableDeviceApiLib, PortableDeviceTypesLib): an MTP
// device is an attached-device folder (see AttachedDevices.cs) whose objects, from "DEVICE" down
// through storages, folders and files, keep their properties in device.json and their data under
// data/. The interfaces are COM interfaces, as the interop assemblies declare them; the creatable
// classes are plain managed classes. The data stream of a new object is handed out as a real COM
// object (Mono's COM wrapper around the managed stream, typed as ObjectDataStreamComObject),
// because the caller releases it with Marshal.ReleaseComObject, as it must with Windows' own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PortableDeviceApiLib;
using Stubs;

namespace PortableDeviceApiLib
{
    public struct _tagpropertykey
    {
        public Guid fmtid;
        public uint pid;
    }

    public struct tag_inner_PROPVARIANT
    {
        internal string Value;
    }

    [ComImport, Guid("8E7A32B1-4E0C-4B7A-9F55-1A0C6E2D3B41"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPortableDeviceValues
    {
        void SetStringValue(ref _tagpropertykey key, string Value);
        void GetStringValue(ref _tagpropertykey key, out string pValue);
        void SetGuidValue(ref _tagpropertykey key, ref Guid Value);
        void GetGuidValue(ref _tagpropertykey key, out Guid pValue);
        void SetSignedIntegerValue(ref _tagpropertykey key, int Value);
        void GetSignedIntegerValue(ref _tagpropertykey key, out int pValue);
        void SetUnsignedLargeIntegerValue(ref _tagpropertykey key, ulong Value);
        void GetUnsignedLargeIntegerValue(ref _tagpropertykey key, out ulong pValue);
        void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue);
    }

    [ComImport, Guid("2B1C7D55-9A3E-4F0D-8C21-6E4B5A7F9D02"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPortableDeviceKeyCollection
    {
    }

    [ComImport, Guid("5C9E1F77-3D2A-4B8E-A6F0-7B3D2C1E8F13"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPortableDevicePropVariantCollection
    {
        void Add(ref tag_inner_PROPVARIANT pValue);
    }

    [ComImport, Guid("6F4A2B88-1C7D-4E9F-B3A5-8D2E4C6B0A24"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumPortableDeviceObjectIDs
    {
        void Next(uint cObjects, out string pObjIDs, ref uint pcFetched);
    }

    [ComImport, Guid("7A5B3C99-2D8E-4FA0-C4B6-9E3F5D7C1B35"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPortableDeviceProperties
    {
        void GetSupportedProperties(string pszObjectID, out IPortableDeviceKeyCollection ppKeys);
        void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues);
        void SetValues(string pszObjectID, IPortableDeviceValues pValues, out IPortableDeviceValues ppResults);
    }

    [ComImport, Guid("8B6C4DAA-3E9F-40B1-D5C7-AF406E8D2C46"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStream
    {
    }

    [ComImport, Guid("9C7D5EBB-4FA0-41C2-E6D8-B0517F9E3D57"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPortableDeviceContent
    {
        void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppenum);
        void Properties(out IPortableDeviceProperties ppProperties);
        void CreateObjectWithPropertiesOnly(IPortableDeviceValues pValues, ref string ppszObjectID);
        void CreateObjectWithPropertiesAndData(IPortableDeviceValues pValues, out IStream ppData, ref uint pdwOptimalWriteBufferSize, ref string ppszCookie);
        void Delete(uint dwOptions, IPortableDevicePropVariantCollection pObjectIDs, ref IPortableDevicePropVariantCollection ppResults);
    }

    public class PortableDeviceManager
    {
        public void RefreshDeviceList()
        {
        }

        /// <summary>
        /// Fills up to pcPnPDeviceIDs ids into the caller's array, starting at the element passed,
        /// and sets pcPnPDeviceIDs to the number of devices attached.
        /// </summary>
        public void GetDevices(ref string pPnPDeviceIDs, ref uint pcPnPDeviceIDs)
        {
            var ids = AttachedDevices.All().Select(d => d.Id).ToList();
            for (int i = 0; i < Math.Min(pcPnPDeviceIDs, ids.Count); i++)
                Unsafe.Add(ref pPnPDeviceIDs, i) = ids[i];
            pcPnPDeviceIDs = (uint)ids.Count;
        }
    }

    public class PortableDeviceClass
    {
        private string _id;

        public void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo)
        {
            if (AttachedDevices.Find(pszPnPDeviceID) == null)
                throw new COMException("The device is not attached", DeviceContent.NotFound);
            _id = pszPnPDeviceID;
        }

        public void Close()
        {
            _id = null;
        }

        public void Content(out IPortableDeviceContent ppContent)
        {
            if (_id == null)
                throw new COMException("The device is not open", unchecked((int)0x8007000D));
            ppContent = new DeviceContent(_id);
        }
    }

    internal class DeviceContent : IPortableDeviceContent, IPortableDeviceProperties
    {
        public const int NotFound = unchecked((int)0x80070490);
        private static readonly Guid Common = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
        private static readonly string ParentIdKey = PortableDeviceTypesLib.PortableDeviceValuesClass.Key(new _tagpropertykey { fmtid = Common, pid = 3 });
        private readonly string _deviceId;

        public DeviceContent(string deviceId) { _deviceId = deviceId; }

        // Reads the device's objects, under the device file lock.
        private T Read<T>(Func<AttachedDevice, T> read)
        {
            lock (AttachedDevices.Sync)
                return read(AttachedDevices.Find(_deviceId) ?? throw new COMException("The device is not attached", NotFound));
        }

        // Runs a change on the device's objects and saves them, under the device file lock.
        private T Change<T>(Func<AttachedDevice, T> change)
        {
            return Read(device =>
            {
                var result = change(device);
                device.Save();
                return result;
            });
        }

        private static DeviceObject Get(AttachedDevice device, string objectId)
        {
            return device.Objects.Find(o => o.Id == objectId) ?? throw new COMException("No object " + objectId, NotFound);
        }

        public void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppenum)
        {
            ppenum = new ObjectIds(Read(d => d.Objects.Where(o => o.ParentId == pszParentObjectID).Select(o => o.Id).ToList()));
        }

        public void Properties(out IPortableDeviceProperties ppProperties)
        {
            ppProperties = this;
        }

        public void GetSupportedProperties(string pszObjectID, out IPortableDeviceKeyCollection ppKeys)
        {
            ppKeys = new KeyCollection { Keys = Read(d => Get(d, pszObjectID).Properties.Keys.ToList()) };
        }

        public void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues)
        {
            var keys = ((KeyCollection)pKeys).Keys;
            var values = new PortableDeviceTypesLib.PortableDeviceValuesClass();
            foreach (var property in Read(d => Get(d, pszObjectID).Properties).Where(p => keys.Contains(p.Key)))
                values.Values[property.Key] = property.Value;
            ppValues = values;
        }

        public void SetValues(string pszObjectID, IPortableDeviceValues pValues, out IPortableDeviceValues ppResults)
        {
            Change(d =>
            {
                var properties = Get(d, pszObjectID).Properties;
                foreach (var property in ((PortableDeviceTypesLib.PortableDeviceValuesClass)pValues).Values)
                    properties[property.Key] = property.Value;
                return 0;
            });
            ppResults = new PortableDeviceTypesLib.PortableDeviceValuesClass();
        }

        internal string Create(IPortableDeviceValues pValues, string dataFile)
        {
            var properties = new Dictionary<string, string>(((PortableDeviceTypesLib.PortableDeviceValuesClass)pValues).Values);
            properties.TryGetValue(ParentIdKey, out var parent);
            return Change(d =>
            {
                Get(d, parent?.Substring(2));
                var id = "o" + (d.Objects.Count + 1);
                for (int n = 2; d.Objects.Any(o => o.Id == id); n++)
                    id = "o" + (d.Objects.Count + n);
                if (dataFile != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(d.DataPath(id)));
                    File.Move(dataFile, d.DataPath(id));
                }
                d.Objects.Add(new DeviceObject { Id = id, ParentId = parent.Substring(2), Properties = properties });
                return id;
            });
        }

        public void CreateObjectWithPropertiesOnly(IPortableDeviceValues pValues, ref string ppszObjectID)
        {
            ppszObjectID = Create(pValues, null);
        }

        public void CreateObjectWithPropertiesAndData(IPortableDeviceValues pValues, out IStream ppData, ref uint pdwOptimalWriteBufferSize, ref string ppszCookie)
        {
            var folder = Read(d => d.Folder);
            IntPtr unknown = Marshal.GetIUnknownForObject(new ObjectDataStream(this, pValues, Path.Combine(folder, "data", Guid.NewGuid().ToString("N") + ".part")));
            ppData = (IStream)Marshal.GetTypedObjectForIUnknown(unknown, typeof(ObjectDataStreamComObject));
            Marshal.Release(unknown);
            pdwOptimalWriteBufferSize = 64 * 1024;
        }

        public void Delete(uint dwOptions, IPortableDevicePropVariantCollection pObjectIDs, ref IPortableDevicePropVariantCollection ppResults)
        {
            Change(d =>
            {
                foreach (var id in ((PortableDeviceTypesLib.PortableDevicePropVariantCollectionClass)pObjectIDs).Items.Select(v => v.Value))
                {
                    var gone = new List<DeviceObject> { Get(d, id) };
                    for (int i = 0; i < gone.Count; i++)
                        gone.AddRange(d.Objects.Where(o => o.ParentId == gone[i].Id));
                    foreach (var o in gone)
                    {
                        d.Objects.Remove(o);
                        File.Delete(d.DataPath(o.Id));
                    }
                }
                return 0;
            });
        }
    }

    internal class KeyCollection : IPortableDeviceKeyCollection
    {
        public List<string> Keys;
    }

    internal class ObjectIds : IEnumPortableDeviceObjectIDs
    {
        private readonly Queue<string> _ids;

        public ObjectIds(IEnumerable<string> ids) { _ids = new Queue<string>(ids); }

        public void Next(uint cObjects, out string pObjIDs, ref uint pcFetched)
        {
            pcFetched = _ids.Count > 0 ? 1u : 0u;
            pObjIDs = _ids.Count > 0 ? _ids.Dequeue() : null;
        }
    }

    [ComImport, Guid("AD8E6FCC-5AB1-42D3-F7E9-C1628A0F4E68")]
    internal class ObjectDataStreamComObject
    {
    }

    /// <summary>
    /// The data of an object being created: written to a file, the object made on Commit and the
    /// file dropped on Revert.
    /// </summary>
    internal class ObjectDataStream : IStream, System.Runtime.InteropServices.ComTypes.IStream
    {
        private readonly DeviceContent _content;
        private readonly IPortableDeviceValues _values;
        private readonly string _file;
        private FileStream _data;

        public ObjectDataStream(DeviceContent content, IPortableDeviceValues values, string file)
        {
            _content = content;
            _values = values;
            _file = file;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            _data = new FileStream(file, FileMode.Create);
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            _data.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero)
                Marshal.WriteInt32(pcbWritten, cb);
        }

        public void Commit(int grfCommitFlags)
        {
            _data.Dispose();
            _content.Create(_values, _file);
        }

        public void Revert()
        {
            _data.Dispose();
            File.Delete(_file);
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead) { throw new NotSupportedException(); }
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        public void CopyTo(System.Runtime.InteropServices.ComTypes.IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
        public void Clone(out System.Runtime.InteropServices.ComTypes.IStream ppstm) { throw new NotSupportedException(); }
    }
}

namespace PortableDeviceTypesLib
{
    public class PortableDeviceValuesClass : IPortableDeviceValues
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        internal static string Key(_tagpropertykey key) => key.fmtid.ToString("D") + "/" + key.pid;

        private string Get(_tagpropertykey key, string type)
        {
            if (!Values.TryGetValue(Key(key), out var value) || !value.StartsWith(type))
                throw new COMException("No " + type + " value for " + Key(key), DeviceContent.NotFound);
            return value.Substring(2);
        }

        public void SetStringValue(ref _tagpropertykey key, string Value) { Values[Key(key)] = "s:" + Value; }
        public void GetStringValue(ref _tagpropertykey key, out string pValue) { pValue = Get(key, "s:"); }
        public void SetGuidValue(ref _tagpropertykey key, ref Guid Value) { Values[Key(key)] = "g:" + Value.ToString("D"); }
        public void GetGuidValue(ref _tagpropertykey key, out Guid pValue) { pValue = Guid.Parse(Get(key, "g:")); }
        public void SetSignedIntegerValue(ref _tagpropertykey key, int Value) { Values[Key(key)] = "i:" + Value; }
        public void GetSignedIntegerValue(ref _tagpropertykey key, out int pValue) { pValue = int.Parse(Get(key, "i:")); }
        public void SetUnsignedLargeIntegerValue(ref _tagpropertykey key, ulong Value) { Values[Key(key)] = "u:" + Value; }
        public void GetUnsignedLargeIntegerValue(ref _tagpropertykey key, out ulong pValue) { pValue = ulong.Parse(Get(key, "u:")); }
        public void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue) { pValue = new tag_inner_PROPVARIANT { Value = Get(key, "s:") }; }
    }

    public class PortableDevicePropVariantCollectionClass : IPortableDevicePropVariantCollection
    {
        internal readonly List<tag_inner_PROPVARIANT> Items = new List<tag_inner_PROPVARIANT>();

        public void Add(ref tag_inner_PROPVARIANT pValue) { Items.Add(pValue); }
    }
}
