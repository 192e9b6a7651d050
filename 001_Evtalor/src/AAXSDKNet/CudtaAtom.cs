using System.IO;

namespace Evtalor.AAXSDKNet
{
    /// <summary>
    /// User data box. Its meta child records where the ilst metadata list starts.
    /// </summary>
    internal class CudtaAtom : CAtom
    {
        public CudtaAtom(long offset, uint size, uint type) : base(offset, size, type) { }

        public override bool Read(Stream pInputFile, CEvtalorFile evtalorFile)
        {
            long dataStart = m_offset + SizeOfAtomTypeAndSize;
            var meta = SeekAtom(pInputFile, dataStart, m_offset + m_size, "meta");
            if (meta != null)
                new CmetaAtom(pInputFile.Position - SizeOfAtomTypeAndSize, meta.GetSize(), new TAG('m', 'e', 't', 'a').m_tag).Read(pInputFile, evtalorFile);

            Skip(pInputFile);
            return meta != null;
        }
    }
}
