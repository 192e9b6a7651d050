/*
 * Parses the header of a sectioned binary file from a seekable stream into title, author,
 * narrator, product id, codec and duration. FromAAFile first checks that the leading value equals
 * the stream length, then walks a list of section headers. A section with id 2 is read as metadata
 * fields through ReadMetadata, and a section with id 3 supplies the duration and ends parsing.
 * Because parsing returns as soon as section 3 is reached, metadata is filled only when its header
 * comes earlier in the list. State, Finished and the StorageFile properties are not set by this
 * parsing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Evtalor.Logging;
using Newtonsoft.Json;

namespace ValsaRex.EvtalorReadyDevices
{
    public class EvtalorAAFile
    {
        /// <summary>
        /// Undefined is the default value and stays when the metadata has no codec field or names a
        /// codec not matched in ReadMetadata.
        /// </summary>
        public enum EvtalorFileFormat
        {
            Undefined,
            Acelp85,
            Acelp16,
            Mp332
        }

        /// <summary>
        /// Header entry of one section, read in the order id, start offset from the stream's
        /// beginning, size; ReadSection leaves the stream just past the entry.
        /// </summary>
        public class SectionData
        {
            public ulong SectionId { get; set; }
            public ulong SectionStartOffset { get; set; }
            public ulong SectionSize { get; set; }

            public void ReadSection(Stream stream)
            {
                SectionId = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
                SectionStartOffset = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
                SectionSize = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
            }
        }

        public enum DeviceTransferState
        {
            OnDevice,
            Queued,
            Transferring,
            Error
        }

        public DeviceTransferState State { get; set; }
        public bool Finished { get; set; }
        public EvtalorFileFormat FileFormat { get; set; }
        public string Title { get; set; }
        public string ShortTitle { get; set; }
        public string Author { get; set; }
        public string Narrator { get; set; }
        public string ProductId { set; get; }
        public long FileSize { get; set; }

        public TimeSpan Duration { get; set; }
        public Windows.Storage.StorageFile File { get; set; }
        public Windows.Storage.StorageFile PositionFile { get; set; }
        public Windows.Storage.StorageFile SourceBookFile { get; set; }

        /// <summary>
        /// Reads a field count, then for each field a type byte, a name length, a value length, the
        /// ASCII name and, for type 0, the ASCII value. Names are matched after ToLower, so "Title"
        /// and "title" both set Title; unmatched names are ignored. A length larger than the bytes
        /// left ends the method early, keeping the fields already set.
        /// </summary>
        private void ReadMetadata(Stream stream)
        {
            var numFields = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);

            for (int index = 0; index < numFields; index++)
            {
                var fieldType = Evtalor.AAXSDKNet.Utilities.ReadByte(stream);

                uint nameLength = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
                uint valueLength = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);

                if (nameLength > stream.Length - stream.Position)
                {
                    return;
                }

                byte[] readBuffer = new byte[nameLength];
                stream.Read(readBuffer, 0, readBuffer.Length);

                string metadataName = Encoding.ASCII.GetString(readBuffer);

                string metadataValue = string.Empty;
                // Only a type-0 field with a non-zero value length yields text; otherwise the
                // value stays empty, so a matched name then sets its property to "".
                if (fieldType == 0 && valueLength != 0)
                {
                    if (valueLength > stream.Length - stream.Position)
                    {
                        return;
                    }

                    readBuffer = new byte[valueLength];
                    stream.Read(readBuffer, 0, readBuffer.Length);

                    metadataValue = Encoding.ASCII.GetString(readBuffer);
                }

                switch (metadataName.ToLower())
                {
                    case "product_id":
                        {
                            ProductId = metadataValue;
                            // Removes each codec suffix wherever it appears, case-sensitively:
                            // "X_acelp85" becomes "X", while "X_ACELP85" is kept as is.
                            ProductId = ProductId.Replace("_mp332", "");
                            ProductId = ProductId.Replace("_acelp85", "");
                            ProductId = ProductId.Replace("_acelp16", "");
                            break;
                        }

                    case "title":
                        {
                            Title = metadataValue;
                            break;
                        }

                    case "short_title":
                        {
                            ShortTitle = metadataValue;
                            break;
                        }

                    case "author":
                        {
                            Author = metadataValue;
                            break;
                        }

                    case "narrator":
                        {
                            Narrator = metadataValue;
                            break;
                        }

                    case "codec":
                        {
                            // Lowercasing lets "MP332" map to Mp332; any other value leaves
                            // FileFormat unchanged.
                            metadataValue = metadataValue.ToLower();
                            switch (metadataValue)
                            {
                                case "acelp85":
                                    FileFormat = EvtalorFileFormat.Acelp85;
                                    break;
                                case "acelp16":
                                    FileFormat = EvtalorFileFormat.Acelp16;
                                    break;
                                case "mp332":
                                    FileFormat = EvtalorFileFormat.Mp332;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        }

                    default:
                        break;
                }
            }
        }

        public static EvtalorAAFile FromAAFile(string filePath)
        {
            using (var stream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read))
            {
                return FromAAFile(stream);
            }
        }

        /// <summary>
        /// Returns null when the leading value differs from the stream length or when no section
        /// with id 3 is found; otherwise returns the object filled so far at section 3. The stream
        /// must start at the header and support Seek and Length.
        /// </summary>
        protected static EvtalorAAFile FromAAFile(Stream stream)
        {
            var aaFile = new EvtalorAAFile();

            var treeSize = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
            var rootSize = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
            // A stream of any other length, such as a truncated copy, is rejected before any
            // section is read.
            if (treeSize != stream.Length)
            {
                return null;
            }

            var numSections = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
            stream.Seek(4, SeekOrigin.Current);

            // Process each section header
            for (int index = 0; index < numSections; index++)
            {

                SectionData sectionData = new SectionData();
                sectionData.ReadSection(stream);

                // Position just after this header; restored below so the next header is read
                // correctly after a jump to the metadata.
                long basePosition = stream.Position;

                if (sectionData.SectionId == 2)  // metadata
                {
                    stream.Seek((long)sectionData.SectionStartOffset, SeekOrigin.Begin);
                    aaFile.ReadMetadata(stream);
                    // FileSize is set only when a metadata section is seen, and then equals the
                    // whole stream length.
                    aaFile.FileSize = stream.Length;
                }
                else if (sectionData.SectionId == 3) // file info
                {
                    // Reads the duration at a fixed 62 bytes into the section and takes it as
                    // whole seconds: a value of 3600 gives one hour.
                    stream.Seek((long)sectionData.SectionStartOffset + 62, SeekOrigin.Begin);
                    var duration = Evtalor.AAXSDKNet.Utilities.ReadULong(stream);
                    aaFile.Duration = TimeSpan.FromSeconds(duration);

                    return aaFile;
                }

                stream.Seek(basePosition, SeekOrigin.Begin);
            }

            return null;
        }
    }
}
