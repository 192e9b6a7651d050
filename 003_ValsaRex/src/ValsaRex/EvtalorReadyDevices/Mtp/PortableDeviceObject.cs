using System.Collections.Generic;
using PortableDeviceApiLib;

namespace ValsaRex.EvtalorReadyDevices.Mtp
{
    /// <summary>
    /// An object on an MTP device, known by its object id and name.
    /// </summary>
    public class PortableDeviceObject
    {
        protected PortableDeviceObject(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }
    }

    /// <summary>
    /// A folder; Files collects the audiobooks found in it and below it.
    /// </summary>
    public class PortableDeviceFolder : PortableDeviceObject
    {
        public PortableDeviceFolder(string id, string name)
            : base(id, name)
        {
        }

        public IList<PortableDeviceObject> Files { get; } = new List<PortableDeviceObject>();

        /// <summary>
        /// The values a new folder needs, so that GetChildFolder finds it again by its original
        /// file name and folder content type.
        /// </summary>
        public static IPortableDeviceValues GetRequiredPropertiesForContentType(string parentObjectId, string name)
        {
            IPortableDeviceValues values = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();

            values.SetStringValue(MtpConstants.PropertyParentId, parentObjectId);
            values.SetStringValue(MtpConstants.PropertyName, name);
            values.SetStringValue(MtpConstants.PropertyOriginalFileName, name);
            values.SetGuidValue(MtpConstants.ContentTypeProperty, MtpConstants.ContentTypeFolder);
            values.SetGuidValue(MtpConstants.ObjectFormatPropertyKey, MtpConstants.ObjectFormatPropertiesOnly);

            return values;
        }
    }

    /// <summary>
    /// The device root ("DEVICE") or one of its storages, with the storage's capacity and free
    /// space in bytes.
    /// </summary>
    public class PortableDeviceRootFolder : PortableDeviceFolder
    {
        public PortableDeviceRootFolder(string id, string name)
            : base(id, name)
        {
        }

        public ulong Capacity { get; set; }

        public ulong FreeSpace { get; set; }

        public IList<PortableDeviceFolder> Folders { get; } = new List<PortableDeviceFolder>();
    }
}
