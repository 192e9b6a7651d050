/*
 * Classifies the file from its ftyp brand atom by reading the major brand and minor version, then
 * every compatible brand. An 'aax ' brand in either place marks an Evtalor audiobook. Otherwise,
 * if the type is still unidentified, an 'm4b ' major brand gives an MPEG-4 audiobook and anything
 * else plain MPEG-4 audio.
 */
namespace Evtalor.AAXSDKNet
{
    internal class CftypAtom : CAtom
    {
        uint m_version;

        public CftypAtom(long offset, uint size, uint type) : base(offset, size, type) { }
        public uint GetVersion() { return m_version; }

        public override bool Read(System.IO.Stream stream, CEvtalorFile evtalorFile)
        {

            uint unVersion, type;
            type = Utilities.ReadULong(stream);
            unVersion = Utilities.ReadULong(stream);
            m_version = unVersion;

            // If found, re-map the Evtalor files as either audiobook or mp4

            if (CAtom.CompareAtomType("aax ", type))
            {
                evtalorFile.m_ulFileType = CBaseEvtalorFile.AUD_FILE_TYPE.FILE_TYPE_EVTALOR_AUDIOBOOK;
            }

            // Compatibility Array

            uint size = ((GetSize() - 4 - 4 - 4 - 4) / 4);
            // The brand count is the atom size less the 8-byte header, major brand and minor
            // version, in 4-byte entries, so a 32-byte atom holds 4.
            for(uint i = 0; i < size; i++) {
                uint compatitility = Utilities.ReadULong(stream);

                if (CAtom.CompareAtomType("aax ", compatitility)) {
                    evtalorFile.m_ulFileType = CBaseEvtalorFile.AUD_FILE_TYPE.FILE_TYPE_EVTALOR_AUDIOBOOK;
                }
            }

            // If we didn't find an Evtalor type file, reset the Evtalor file type.

            if (evtalorFile.m_ulFileType == CBaseEvtalorFile.AUD_FILE_TYPE.FILE_TYPE_UNIDENTIFIED)
            {
                if (CAtom.CompareAtomType("m4b ", type))
                    evtalorFile.m_ulFileType = CBaseEvtalorFile.AUD_FILE_TYPE.FILE_TYPE_MPEG4_AUDIOBOOK;
                else
                    evtalorFile.m_ulFileType = CBaseEvtalorFile.AUD_FILE_TYPE.FILE_TYPE_MPEG4_AUDIO;
            }


            return true;
        }
    }
}
