using System;
using System.IO;

namespace Evtalor.AAXSDKNet
{
    /// <summary>
    /// Big-endian readers and writers for the file formats, and small buffer and hash helpers.
    /// A read past the end of the stream throws AUD_FILE_READ_FAIL.
    /// </summary>
    public static class Utilities
    {
        private static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            if (ReadFully(stream, buffer, 0, count) < count)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_READ_FAIL);
            return buffer;
        }

        /// <summary>
        /// Reads until count bytes are in or the stream ends, since one Read may return fewer;
        /// returns how many were read.
        /// </summary>
        public static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            int read = 0, n;
            while (read < count && (n = stream.Read(buffer, offset + read, count - read)) > 0)
                read += n;
            return read;
        }

        private static ulong ReadBigEndian(Stream stream, int count)
        {
            ulong value = 0;
            foreach (var b in ReadBytes(stream, count))
                value = (value << 8) | b;
            return value;
        }

        public static uint ReadULong(Stream stream) { return (uint)ReadBigEndian(stream, 4); }

        public static ushort ReadUShort(Stream stream) { return (ushort)ReadBigEndian(stream, 2); }

        public static ulong ReadULongLong(Stream stream) { return ReadBigEndian(stream, 8); }

        public static uint ReadBE24(Stream stream) { return (uint)ReadBigEndian(stream, 3); }

        public static byte ReadByte(Stream stream) { return ReadBytes(stream, 1)[0]; }

        public static void WriteULong(Stream stream, uint value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }

        /// <summary>
        /// Returns a buffer of the new size holding as much of the old content as fits.
        /// </summary>
        public static byte[] Realloc(byte[] buffer, int size)
        {
            var resized = new byte[size];
            if (buffer != null)
                Buffer.BlockCopy(buffer, 0, resized, 0, Math.Min(buffer.Length, size));
            return resized;
        }

        public static byte[] sha(byte[] data, int offset, int size)
        {
            return new SHA1Managed().ComputeHash(data, offset, size);
        }
    }
}
