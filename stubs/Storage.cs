// Stand-in for Windows.Storage (ApplicationData.Current.LocalFolder, StorageFolder, StorageFile)
// and Windows.Security.Cryptography.CryptographicBuffer. The local folder is a real folder:
// STUB_LOCAL_FOLDER names it, else it is "Evtalor" in the user's local application data.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage
{
    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("STUB_LOCAL_FOLDER");
                if (string.IsNullOrEmpty(path))
                    path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evtalor");
                Directory.CreateDirectory(path);
                return new StorageFolder(path, System.IO.Path.GetFileName(path));
            }
        }
    }

    public class StorageFolder
    {
        internal StorageFolder(string path, string displayName)
        {
            Path = path;
            DisplayName = displayName;
        }

        public string Path { get; }

        public string DisplayName { get; }

        /// <summary>
        /// An attached device's root folder is shown under the device's name.
        /// </summary>
        public static Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            if (!Directory.Exists(path))
                throw new FileNotFoundException("No such folder", path);
            var full = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            var device = Stubs.AttachedDevices.All().Find(d => d.Folder == full);
            return Task.FromResult(new StorageFolder(path, device?.Name ?? System.IO.Path.GetFileName(full)));
        }
    }

    public class StorageFile
    {
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }
}

namespace Windows.Security.Cryptography
{
    using Windows.Storage.Streams;

    public static class CryptographicBuffer
    {
        private class ByteBuffer : IBuffer
        {
            public byte[] Bytes;
        }

        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new ByteBuffer { Bytes = (byte[])value.Clone() };
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = (byte[])((ByteBuffer)buffer).Bytes.Clone();
        }
    }
}
