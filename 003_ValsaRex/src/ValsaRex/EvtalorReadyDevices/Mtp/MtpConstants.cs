/*
 * Holds the property keys and GUIDs used to read and write objects through the Windows Portable
 * Devices API. Each property key pairs a format GUID (fmtid) with a property id (pid), and keys in
 * one group share the fmtid and differ only in pid. EvtalorPortableDeviceFile uses
 * ObjectFormatPropertyKey with EvtalorObjectFormatCode to pick out its objects, and the size,
 * duration, name and parent keys to read and build property sets.
 */
using System;

namespace ValsaRex.EvtalorReadyDevices.Mtp
{
    public static class MtpConstants
    {
        /// <summary>
        /// The object id WPD uses for the device root object.
        /// </summary>
        public const string DeviceObjectId = "DEVICE";

        /// <summary>
        /// Used as the pid of DeviceActivationPropertyKey, paired with the vendor extended property
        /// GUID.
        /// </summary>
        public const UInt32 DeviceActivationDataPropertyId = 0xD100;
        public const int ActivationDataSize = 560;

        /// <summary>
        /// Private group GUIDs; the public keys below combine one of them with a pid, and a key
        /// matches only when both fmtid and pid are equal.
        /// </summary>
        private static readonly Guid GuidCommon = new Guid(0xEF6B490D, 0x5CD8, 0x437A, 0xAF, 0xFC, 0xDA, 0x8B, 0x60, 0xEE, 0x4A, 0x3C);
        private static readonly Guid GuidMedia = new Guid(0x2ED8BA05, 0x0AD3, 0x42DC, 0xB0, 0xD0, 0xBC, 0x95, 0xAC, 0x39, 0x6A, 0xC8);
        /// <summary>
        /// Custom property group holding product id, playback position and play-through indicator
        /// as pids 0xDA01 through 0xDA03.
        /// </summary>
        private static readonly Guid GuidEvtalor = new Guid("4D545058-4FCE-4578-95C8-8698A9BC0F49");
        /// <summary>
        /// Create rejects any object whose format differs from this, and
        /// GetRequiredPropertiesForContentType writes this value.
        /// </summary>
        public static readonly Guid EvtalorObjectFormatCode = new Guid("B3010000-AE6C-4804-98BA-C57B46965FE7");

        public static readonly PortableDeviceApiLib._tagpropertykey PropertyProductId = new() { fmtid = GuidEvtalor, pid = 0xDA01 };
        public static readonly PortableDeviceApiLib._tagpropertykey PropertyPlaybackPosition = new() { fmtid = GuidEvtalor, pid = 0xDA02 };
        public static readonly PortableDeviceApiLib._tagpropertykey PropertyPlayThroughIndicator = new() { fmtid = GuidEvtalor, pid = 0xDA03 };
        /// <summary>
        /// Read back as an unsigned 64-bit value by GetSize and written the same way when building
        /// new objects.
        /// </summary>
        public static readonly PortableDeviceApiLib._tagpropertykey PropertySize = new() { fmtid = GuidCommon, pid = 0x0B };
        /// <summary>
        /// Written as signed integer milliseconds and read back the same way, so both sides must
        /// keep that unit.
        /// </summary>
        public static readonly PortableDeviceApiLib._tagpropertykey PropertyDuration = new() { fmtid = GuidMedia, pid = 0x13 };
        public static readonly PortableDeviceApiLib._tagpropertykey PropertyMediaGenre = new() { fmtid = GuidMedia, pid = 0x20 };
        public static readonly PortableDeviceApiLib._tagpropertykey PropertyMediaArtist = new() { fmtid = GuidMedia, pid = 0x18 };
        public static readonly PortableDeviceApiLib._tagpropertykey PropertyMediaAlbumArtist = new() { fmtid = GuidMedia, pid = 0x19 };
        public static readonly PortableDeviceApiLib._tagpropertykey PropertyParentId = new() { fmtid = GuidCommon, pid = 0x03 };
        public static readonly PortableDeviceApiLib._tagpropertykey PropertyOriginalFileName = new() { fmtid = GuidCommon, pid = 0x0C };
        public static readonly PortableDeviceApiLib._tagpropertykey PropertyName = new() { fmtid = GuidCommon, pid = 0x0000004 };

        public static readonly Guid WpdPropertiesMtpVendorExtendedObjectProps = new("4D545058-8900-40B3-8F1D-DC246E1E8370");
        public static readonly Guid ObjectFormatPropertiesOnly = new("30010000-ae6c-4804-98ba-c57b46965fe7");

        public static readonly PortableDeviceApiLib._tagpropertykey DeviceActivationPropertyKey = new PortableDeviceApiLib._tagpropertykey
        {
            fmtid = WpdPropertiesMtpVendorExtendedObjectProps,
            pid = DeviceActivationDataPropertyId
        };

        public static readonly PortableDeviceApiLib._tagpropertykey ObjectFormatPropertyKey = new PortableDeviceApiLib._tagpropertykey
        {
            fmtid = GuidCommon,
            pid = 0x00000006
        };

        /// <summary>
        /// Values for ContentTypeProperty; the file builder writes only the unspecified one.
        /// </summary>
        public static readonly Guid ContentTypeFolder = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");
        public static readonly Guid ContentTypeAudio = new Guid("4AD2C85E-5E2D-45E5-8864-4F229E3C6CF0");
        public static readonly Guid ContentTypeUnspecified = new Guid("28D8D31E-249C-454E-AABC-34883168E634");

        /// <summary>
        /// Distinct from EvtalorObjectFormatCode; the file reader filters on that one, not this.
        /// </summary>
        public static readonly Guid ObjectFormatEvtalor = new Guid("B9040000-AE6C-4804-98BA-C57B46965FE7");

        /// <summary>
        /// Capacity and free space share one fmtid and differ only by pid 4 versus 5; each builds
        /// its own Guid instance, and Guid compares by value.
        /// </summary>
        public static readonly PortableDeviceApiLib._tagpropertykey StorageCapacityProperty = new()
        {
            fmtid = new Guid("01A3057A-74D6-4E80-BEA7-DC4C212CE50A"),
            pid = 4
        };
        public static readonly PortableDeviceApiLib._tagpropertykey StorageFreeSpaceProperty = new()
        {
            fmtid = new Guid("01A3057A-74D6-4E80-BEA7-DC4C212CE50A"),
            pid = 5
        };

        /// <summary>
        /// Written with ContentTypeUnspecified when new file properties are built.
        /// </summary>
        public static readonly PortableDeviceApiLib._tagpropertykey ContentTypeProperty = new PortableDeviceApiLib._tagpropertykey
        {
            fmtid = GuidCommon,
            pid = 0x00000007
        };


        /// <summary>
        /// Key with its own fmtid, separate from the common object properties group.
        /// </summary>
        public static readonly PortableDeviceApiLib._tagpropertykey SerialNumberProperty = new PortableDeviceApiLib._tagpropertykey
        {
            fmtid = new Guid("26D4979A-E643-4626-9E2B-736DC0C92FDC"),
            pid = 9
        };
    }
}
