/*
 * Wraps device objects of one custom object format as file records and builds the property set for
 * creating such objects. Create reads the object's format first and returns null for any other
 * format, so callers must skip null results. Every property read goes through a helper that
 * swallows exceptions and falls back to a default: empty Guid, null string, zero TimeSpan or zero
 * size. GetRequiredPropertiesForContentType writes the same format code that Create filters on,
 * together with name, parent, duration and size.
 */
using System;
using PortableDeviceApiLib;

namespace ValsaRex.EvtalorReadyDevices.Mtp
{
    public class EvtalorPortableDeviceFile : PortableDeviceObject
    {
        /// <summary>
        /// Private, so instances come only from Create, which has already checked the object
        /// format.
        /// </summary>
        private EvtalorPortableDeviceFile(string id, string name)
            : base(id, name)
        {
        }

        /// <summary>
        /// Returns null when the format does not match; otherwise parentId is stored as Path, and
        /// missing numeric properties become zero rather than failing the whole object.
        /// </summary>
        public static EvtalorPortableDeviceFile Create(IPortableDeviceValues values, IPortableDeviceProperties properties, IPortableDeviceKeyCollection keys, string objectId, string name, string parentId)
        {
            // A missing or unreadable format yields Guid.Empty, which never equals the format
            // code, so such objects are rejected instead of throwing.
            var objectFormat = GetGuidValueNoThrow(values, MtpConstants.ObjectFormatPropertyKey);
            if (objectFormat != MtpConstants.EvtalorObjectFormatCode)
                return null;

            var productId = GetProductId(values);
            var playbackPos = GetPlaybackPos(values);
            var duration = GetDuration(values);

            var size = GetSize(values);

            return new EvtalorPortableDeviceFile(objectId, name)
            {
                Path = parentId,
                ProductId = productId,
                PlaybackPos = playbackPos,
                Duration = duration,
                Size = size,
            };
        }


        /// <summary>
        /// Each call builds a fresh values collection that the caller owns; the parent id, name and
        /// format set here are what the device sees for the new object.
        /// </summary>
        public static IPortableDeviceValues GetRequiredPropertiesForContentType(string parentObjectId, string fileName, string name, string author, string productId, TimeSpan duration, TimeSpan position, ulong size)
        {
            IPortableDeviceValues values = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();

            values.SetStringValue(MtpConstants.PropertyParentId, parentObjectId);
            values.SetStringValue(MtpConstants.PropertyOriginalFileName, fileName);
            values.SetStringValue(MtpConstants.PropertyName, name);
            // The cast drops fractional milliseconds, so a duration of 1234.9 ms is stored as
            // 1234.
            values.SetSignedIntegerValue(MtpConstants.PropertyDuration, (int)duration.TotalMilliseconds);
            values.SetUnsignedLargeIntegerValue(MtpConstants.PropertySize, size);

            values.SetGuidValue(MtpConstants.ContentTypeProperty, MtpConstants.ContentTypeUnspecified);    // File
            values.SetGuidValue(MtpConstants.ObjectFormatPropertyKey, MtpConstants.EvtalorObjectFormatCode);  // Evtalor Audiobook

            values.SetStringValue(MtpConstants.PropertyMediaGenre, "Audio book");
            values.SetStringValue(MtpConstants.PropertyMediaArtist, author);
            values.SetStringValue(MtpConstants.PropertyMediaAlbumArtist, author);

            return values;

        }

        /// <summary>
        /// A failed read leaves the Guid.Empty default in place.
        /// </summary>
        private static Guid GetGuidValueNoThrow(IPortableDeviceValues values, PortableDeviceApiLib._tagpropertykey key)
        {
            Guid value = Guid.Empty;
            try
            {
                values.GetGuidValue(key, out value);
            }
            catch (Exception ex)
            {

            }
            return value;
        }

        private static string GetStringValueNoThrow(IPortableDeviceValues values, PortableDeviceApiLib._tagpropertykey key)
        {
            string value = null;
            try
            {
                values.GetStringValue(key, out value);
            }
            catch (Exception ex)
            {

            }
            return value;
        }

        /// <summary>
        /// Returns null or empty input unchanged; otherwise removes each listed suffix wherever it
        /// appears, so "ABC_aax" becomes "ABC".
        /// </summary>
        public static string GetProductId(IPortableDeviceValues values)
        {
            string value = GetStringValueNoThrow(values, MtpConstants.PropertyProductId);

            if (string.IsNullOrEmpty(value))
                return value;

            value = value.Replace("_mp332", "");
            value = value.Replace("_acelp85", "");
            value = value.Replace("_acelp16", "");
            value = value.Replace("_aax", "");
            return value;
        }

        /// <summary>
        /// Only positive millisecond values are converted; zero, negative, an unchanged -1 start
        /// value or a failed read all give TimeSpan.Zero.
        /// </summary>
        private static TimeSpan GetTimeSpanPropertyNoThrow(IPortableDeviceValues values, PortableDeviceApiLib._tagpropertykey key)
        {
            try
            {
                int value = -1;
                values.GetSignedIntegerValue(key, out value);
                if (value > 0)
                {
                    return TimeSpan.FromMilliseconds(value);
                }
            }
            catch (Exception ex)
            {
                // Ignore this
            }

            return TimeSpan.Zero;
        }


        private static TimeSpan GetPlaybackPos(IPortableDeviceValues values)
        {
            return GetTimeSpanPropertyNoThrow(values, MtpConstants.PropertyPlaybackPosition);
        }

        private static TimeSpan GetDuration(IPortableDeviceValues values)
        {
            return GetTimeSpanPropertyNoThrow(values, MtpConstants.PropertyDuration);
        }

        /// <summary>
        /// A failed read returns 0, which cannot be told apart from a real zero-byte size.
        /// </summary>
        private static ulong GetSize(IPortableDeviceValues values)
        {
            ulong size = 0;
            try
            {
                values.GetUnsignedLargeIntegerValue(MtpConstants.PropertySize, out size);
            }
            catch (Exception ex)
            {
                // Ignore this
            }

            return size;
        }

        public string ProductId { get; set; }

        public TimeSpan PlaybackPos { get; set; }
        public TimeSpan Duration { get; set; }
        public ulong Size { get; set; }
        public string Path { get; set; }
    }
}
