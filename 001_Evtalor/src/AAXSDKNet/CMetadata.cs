using System.IO;
using System.Collections.Generic;

namespace Evtalor.AAXSDKNet
{
    /// <summary>
    /// Base for a value read from metadata. Each subclass overrides only the getter matching its
    /// TYPE, so calling any other getter throws InvalidOperationException.
    /// </summary>
    internal class Metadata {
        /// <summary>
        /// The values are distinct bits (1, 2, 4). GetMetadataByNameMPEG4 maps the file's data
        /// types onto these same numbers.
        /// </summary>
        public enum TYPE
        {
            AUD_METADATA_TYPE_NUMBER = 1,
            AUD_METADATA_TYPE_TEXT = 2,
            AUD_METADATA_TYPE_BINARY = 4
        }
        protected Metadata(TYPE type) { m_type = type; }
        public TYPE getType() { return m_type; }
        public virtual string getTextMetadata() { throw new System.InvalidOperationException(); }
        public virtual uint getNumberMetadata() { throw new System.InvalidOperationException(); }
        public virtual System.IO.Stream getBinaryMetadata() { throw new System.InvalidOperationException(); }
        protected TYPE m_type;
    }

    internal class TextMetadata : Metadata {
        public TextMetadata(string str) : base(TYPE.AUD_METADATA_TYPE_TEXT) { m_str = str; }
        public override string getTextMetadata() { return m_str; }
        protected string m_str;
    }

    internal class NumberMetadata : Metadata {
        public NumberMetadata(uint n) : base(TYPE.AUD_METADATA_TYPE_NUMBER) { m_n = n; }
        public override uint getNumberMetadata() { return m_n; }
        protected uint m_n;
    }

    /// <summary>
    /// Holds only a stream position and a length. The bytes are read again on every
    /// getBinaryMetadata call, not at construction.
    /// </summary>
    internal class BinaryMetadata : Metadata {
        public BinaryMetadata(Stream stream, long offset, long size) : base(TYPE.AUD_METADATA_TYPE_BINARY) {
            m_stream = stream;
            m_offset = offset;
            m_size = size;
        }
        public override Stream getBinaryMetadata()
        {
            // Seek moves the shared m_stream, so other users of that stream must not rely on its
            // position afterwards. The returned stream is read-only and as long as the count
            // ReadFully returns.
            var data = new byte[m_size];
            m_stream.Seek(m_offset, SeekOrigin.Begin);
            return new MemoryStream(data, 0, Utilities.ReadFully(m_stream, data, 0, data.Length), false);
        }
        protected Stream m_stream;
        protected long m_offset;
        protected long m_size;
    }

    internal class CMetadata
    {
        static public TAG AUD_TAG_AUTHOR                = new TAG('@', 'a', 'u', 't');           
        static public TAG AUD_TAG_CATEGORY              = new TAG('@', 'c', 'a', 't');
        static public TAG AUD_TAG_COPYRIGHT             = new TAG('@', 'c', 'o', 'p'); 
        static public TAG AUD_TAG_COVER_ART             = new TAG('@', 'c', 'a', 'r'); 
        static public TAG AUD_TAG_LONG_DESCRIPTION      = new TAG('@', 'l', 'd', 'e'); 
        static public TAG AUD_TAG_NARRATOR              = new TAG('@', 'n', 'a', 'r'); 
        static public TAG AUD_TAG_PARENT_PRODUCT_ID     = new TAG('@', 'p', 'p', 'i'); 
        static public TAG AUD_TAG_PARENT_TITLE          = new TAG('@', 'p', 't', 'i'); 
        static public TAG AUD_TAG_PRODUCT_ID            = new TAG('@', 'p', 'i', 'd'); 
        static public TAG AUD_TAG_PROVIDER              = new TAG('@', 'p', 'r', 'o'); 
        static public TAG AUD_TAG_PUBLISH_DATE          = new TAG('@', 'p', 'd', 'a'); 
        static public TAG AUD_TAG_SHORT_DESCRIPTION     = new TAG('@', 's', 'd', 'e'); 
        static public TAG AUD_TAG_SHORT_TITLE           = new TAG('@', 's', 't', 'i'); 
        static public TAG AUD_TAG_SUBCATEGORY           = new TAG('@', 's', 'u', 'b'); 
        static public TAG AUD_TAG_TITLE                 = new TAG('@', 't', 'i', 't'); 
        static public TAG AUD_TAG_USER_ALIAS            = new TAG('@', 'u', 'a', 'l'); 
        static public TAG AUD_TAG_PARENT_SHORT_TITLE    = new TAG('@', 'p', 's', 't'); 
        static public TAG AUD_TAG_TRACK_NUMBER          = new TAG('@', 't', 'n', 'u'); 
        static public TAG AUD_TAG_ASIN                  = new TAG('C', 'D', 'E', 'K'); 
        static public TAG AUD_TAG_TYPE                  = new TAG('C', 'D', 'E', 'T'); 
        static public TAG AUD_TAG_VERSION               = new TAG('V', 'E', 'R', 'S'); 
        static public TAG AUD_TAG_GUID                  = new TAG('G', 'U', 'I', 'D'); 
        static public TAG AUD_TAG_AACR                  = new TAG('A', 'A', 'C', 'R'); 

        /// <summary>
        /// Maps the SDK's own tag names to the atom types stored in the ilst. Tags without an entry
        /// are searched under their own value.
        /// </summary>
        static public Dictionary<TAG, TAG> m_TagMap;
        static CMetadata()
        {
            m_TagMap = new Dictionary<TAG, TAG>();
            if(m_TagMap.Count == 0)
            {
                m_TagMap.Add(AUD_TAG_AUTHOR, new TAG((char)0xa9, 'A', 'R', 'T')); 
                m_TagMap.Add(AUD_TAG_CATEGORY, new TAG('@', 'c', 'a', 't')); 
                m_TagMap.Add(AUD_TAG_COPYRIGHT, new TAG('c', 'p', 'r', 't')); 
                m_TagMap.Add(AUD_TAG_COVER_ART, new TAG('c', 'o', 'v', 'r')); 
                m_TagMap.Add(AUD_TAG_LONG_DESCRIPTION, new TAG((char)0xa9, 'd', 'e', 's')); 
                m_TagMap.Add(AUD_TAG_NARRATOR, new TAG((char)0xa9, 'n', 'r', 't')); 
                m_TagMap.Add(AUD_TAG_PARENT_PRODUCT_ID, new TAG('@', 'p', 'p', 'i')); 
                m_TagMap.Add(AUD_TAG_PARENT_TITLE, new TAG('@', 'p', 't', 'i')); 
                m_TagMap.Add(AUD_TAG_PRODUCT_ID, new TAG('p', 'r', 'I', 'D')); 
                m_TagMap.Add(AUD_TAG_PROVIDER, new TAG((char)0xa9, 'p', 'u', 'b')); 
                m_TagMap.Add(AUD_TAG_PUBLISH_DATE, new TAG((char)0xa9, 'd', 'a', 'y')); 
                m_TagMap.Add(AUD_TAG_SHORT_DESCRIPTION, new TAG((char)0xa9, 'c', 'm', 't')); 
                m_TagMap.Add(AUD_TAG_SHORT_TITLE, new TAG('@', 's', 't', 'i')); 
                m_TagMap.Add(AUD_TAG_SUBCATEGORY, new TAG('@', 's', 'u', 'b')); 
                m_TagMap.Add(AUD_TAG_TITLE, new TAG((char)0xa9, 'n', 'a', 'm')); 
                m_TagMap.Add(AUD_TAG_USER_ALIAS, new TAG('a', 'u', 's', 'r')); 
                m_TagMap.Add(AUD_TAG_TRACK_NUMBER, new TAG('t', 'r', 'k', 'n')); 
            }
        }


        /// <summary>
        /// Returns the packed m_tag of the mapped type, or of evtalorTag itself when unmapped. For
        /// example, AUD_TAG_ASIN is searched as 'CDEK'.
        /// </summary>
        public static uint GetMPEG4MetadataTag(TAG evtalorTag)
        {
            TAG tag;
            if(!m_TagMap.TryGetValue(evtalorTag, out tag))
                return evtalorTag.m_tag;
            return tag.m_tag;
        }

        /// <summary>
        /// Scans the ilst at m_ulilstOffset for the item matching szNameTag. On success, ulOffset
        /// and size give the absolute file range of the value, and type holds a Metadata.TYPE
        /// number or 0. ulMetadataLocale is reset to 0 when only the default locale was found.
        /// Returns false when no item with a value exists, and ulOffset is then left as passed in.
        /// </summary>
        public static bool GetMetadataByNameMPEG4(CEvtalorFile pEvtalorFile, TAG szNameTag, ref uint ulMetadataLocale, /* Out */ ref uint type, /* Out */ ref uint ulOffset, /* Out */ ref uint size)
        {
            uint lulILSTSize;
            uint ulAtomSize;
            uint ulAtomType;
            bool fFoundName = false;
            uint ulStart;
            uint ulEnd;

            // The chained assignment zeroes both size and type.
            type = (uint)(size = 0);

            uint lulName = GetMPEG4MetadataTag(szNameTag);

            // Zero means the meta atom parse never recorded an ilst, so there is nothing to
            // search.
            if (pEvtalorFile.m_ulilstOffset == 0)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);

            // CmetaAtom stores the position of the ilst size field, so re-reading the header here
            // leaves the stream on the first item.
            uint metadatastart = pEvtalorFile.m_ulilstOffset;
            pEvtalorFile.m_pFile.Seek(metadatastart, System.IO.SeekOrigin.Begin);
            CAtom.ReadAtomHeader(pEvtalorFile.m_pFile, out lulILSTSize, out ulAtomType);

            // Subtract off the size of the header info and look for the item
            ulStart = ulEnd = (uint)pEvtalorFile.m_pFile.Position;
            // The header is already consumed, so items end at position + size - 8. For example, an
            // ilst at 1000 of size 256 gives ulStart 1008 and ulEnd 1256.
            ulEnd = ulEnd + lulILSTSize - 4 - 4;

            // Loop through the metadata looking for the item we are interested in
            while (ulStart < ulEnd)
            {
                // Read the list item size and type
                CAtom.ReadAtomHeader(pEvtalorFile.m_pFile, out ulAtomSize, out ulAtomType);

                // If it is not the item we are looking for, just seek past
                // it and search for the next one
                if (ulAtomType != lulName)
                {
                    // Skips only the body, because the 8-byte item header has already been read.
                    pEvtalorFile.m_pFile.Seek((ulAtomSize - 4 - 4), System.IO.SeekOrigin.Current);
                    ulStart = (uint)pEvtalorFile.m_pFile.Position;
                    fFoundName = false;
                    continue;
                }
                else
                {
                    // It is the item we are looking for, so read in the value
                    // for the item and keep a pointer to the file position.
                    fFoundName = GetLocalizedMetadataField(pEvtalorFile.m_pFile, ulAtomSize, ref ulMetadataLocale, out type, out ulOffset, out size);
                }



                uint lulLastPos = (uint)pEvtalorFile.m_pFile.Position;
                // ulStart is the start of this item's header. GetLocalizedMetadataField leaves the
                // stream at the item's end, so this is normally zero.
                uint lulMetadataAtomLeft = ulAtomSize - (lulLastPos - ulStart);

                // If there is anything left in the metadata key/value pair 
                // atom, skip over it, preparing for the next one, 
                // or to exit the loop.
                if (lulMetadataAtomLeft > 0)
                {
                    pEvtalorFile.m_pFile.Seek(lulMetadataAtomLeft, System.IO.SeekOrigin.Current);
                }

                // The next item begins where this one ends.
                ulStart = lulLastPos + lulMetadataAtomLeft;

                // We have indeed located the atom we are looking for, exit the loop.
                if (fFoundName)
                {
                    break;
                }
            }

            // Local ID 3 and MP4 metadata indicators are different, so map to the ID3 
            // type so it is not confusing to the developers calling the SDK
            if (type == 1) // AUD_ATOM_TYPE_UTF8
                type = 2; // AUD_METADATA_TYPE_TEXT 
            else if (type == 13)    // AUD_METADATA_TYPE_JPEG
                type = 4;           // AUD_METADATA_TYPE_BINARY
            else if (type == 0)     // QuickTime Reserved. This is really binary
            {
                type = 4;

                // It is a special case in that 2 bytes of the atom need to be skipped to get
                // the actual value
                if (szNameTag == AUD_TAG_TRACK_NUMBER)
                {
                    ulOffset = ulOffset + 2;
                    size = 4;
                    type = 1;
                }
            }
            else
                type = 0;

            return fFoundName;
        }
        /// <summary>
        /// Called with the stream just past an item header. Of the item's 'data' children, the one
        /// whose locale equals ulLocale wins at once. Otherwise the last locale-0 child seen is
        /// used. Always leaves the stream at the item's end.
        /// </summary>
        static bool GetLocalizedMetadataField(System.IO.Stream pInputFile, uint ulAtomSize, ref uint ulLocale, out uint ulValueType, out uint ulValueOffset, out uint ulValueSize)
        {
            uint ulStartPos;
            uint ulCurrPos;
            uint ulItemSize;
            uint ulItemType;
            uint lulDefaultOffset = 0;
            uint lulDefaultSize = 0;
            byte lucDefaultType = 0;

            ulValueSize = 0;
            ulValueOffset = 0;
            ulValueType = 0;

            // Space in the metadata container until the end of this item.
            // Could contain multiple data atoms.

            ulStartPos = ulCurrPos = (uint)pInputFile.Position;

            // The caller already read the item header, so the item's bytes end at start +
            // ulAtomSize - 8.
            while (ulCurrPos < ulStartPos + ulAtomSize - 4 - 4)
            {
                // Read the data atom size/type
                CAtom.ReadAtomHeader(pInputFile, out ulItemSize, out ulItemType);

                // We need the 'data' type of atom.
                if (!CAtom.CompareAtomType("data", ulItemType))
                {
                    pInputFile.Seek(ulItemSize - 4 - 4, System.IO.SeekOrigin.Current);
                    ulCurrPos = (uint)pInputFile.Position;
                    continue;
                }

                // 2 bytes for type and 2 bytes reserved
                byte[] data = new byte[4];
                pInputFile.Read(data, 0, 4);
                // Only the low byte, data[3], is used as the value type.
                byte lucType1 = data[2];
                byte lucType2 = data[3];

                uint lulLocale = Utilities.ReadULong(pInputFile);

                // The data is the remaining portion of the atom size
                uint lulBytesRemaining = ulItemSize - 4 - 4 - 4 - 4;

                // If it is our desired locale or the first locale we encountered, 
                // save it off to return to the caller as the value, range
                if (lulLocale == ulLocale || lulLocale == 0)
                {
                    // Locale is the one we desire
                    if (lulLocale == ulLocale)
                    {
                        ulValueSize = lulBytesRemaining;
                        // The offset is absolute, so it stays valid after the stream moves on.
                        ulValueOffset = (uint)pInputFile.Position;

                        // Some metadata takes the form 1B 74 6F 6F which, means it is
                        // a UTF 8 string. We set the type to type 1 which is UTF 8
                        // to match AUD_ATOM_TYPE_UTF8 which has a value 1. The 
                        // Apple file stuff is inconsistent at best
                        ulValueType = lucType2;

                        break;
                    }
                    else
                    {
                        // keep track of the first locale for future reference, default
                        lulDefaultOffset = (uint)pInputFile.Position;
                        lulDefaultSize = lulBytesRemaining;
                        lucDefaultType = lucType2;
                    }
                }

                pInputFile.Seek(lulBytesRemaining, System.IO.SeekOrigin.Current);
                ulCurrPos = (uint)pInputFile.Position;
            }

            // Use the default locale from the file
            if (ulValueSize == 0 && lulDefaultOffset != 0)
            {
                ulValueSize = lulDefaultSize;
                ulValueOffset = lulDefaultOffset;
                ulValueType = lucDefaultType;
                ulLocale = 0;
            }

            // Always repositions to the item's end, whether the loop broke or ran out.
            pInputFile.Seek(ulStartPos + ulAtomSize - 4 - 4, System.IO.SeekOrigin.Begin);

            // Success is judged by offset, not size. A matched data atom with an empty value still
            // returns true.
            if (ulValueOffset != 0)
                return true;
            else
                return false;
        }
    }
}
