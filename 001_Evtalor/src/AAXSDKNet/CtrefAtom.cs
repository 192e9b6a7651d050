using System.Collections.Generic;
using System.IO;

namespace Evtalor.AAXSDKNet
{
    /// <summary>
    /// Track reference box: lists the track ids that this track refers to under one reference
    /// type, such as "chap" for the chapter tracks.
    /// </summary>
    internal class CtrefAtom : CAtom
    {
        private string m_refType = "chap";
        private uint[] m_trackIDs;

        public CtrefAtom(long offset, uint size, uint type) : base(offset, size, type) { }

        public void SetRefType(string refType) { m_refType = refType; }

        public uint[] GetTrackIDs() { return m_trackIDs; }

        public override bool Read(Stream pInputFile, CEvtalorFile evtalorFile)
        {
            var ids = new List<uint>();
            var reference = SeekAtom(pInputFile, m_offset + SizeOfAtomTypeAndSize, m_offset + m_size, m_refType);
            if (reference != null)
            {
                for (uint i = 0; i < (reference.GetSize() - SizeOfAtomTypeAndSize) / 4; i++)
                    ids.Add(Utilities.ReadULong(pInputFile));
            }
            m_trackIDs = ids.ToArray();
            Skip(pInputFile);
            return reference != null;
        }
    }
}
