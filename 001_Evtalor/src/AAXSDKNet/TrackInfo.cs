using System.IO;

namespace Evtalor.AAXSDKNet
{
    /// <summary>
    /// What the reader needs of one trak box: its ids and flags, the type of its first sample
    /// description, where its trak and stbl boxes start, and its media time scale.
    /// </summary>
    internal class TrackInfo
    {
        public uint trackID;
        public uint trackFlags;
        public uint altGroup;
        public uint trackType;
        public uint stblAtom;
        public uint trakAtom;
        public uint m_ulTimeScale;

        /// <summary>
        /// Reads the trak box that starts at trakHead: mdia/mdhd for the time scale (when
        /// readTimeScale), mdia/minf/stbl for the sample table and stsd for the track type.
        /// Returns false when the track has no sample description.
        /// </summary>
        public bool FindTrackType(Stream pInputFile, uint trakHead, bool readTimeScale)
        {
            trakAtom = trakHead;
            pInputFile.Seek(trakHead, SeekOrigin.Begin);
            CAtom.ReadAtomHeader(pInputFile, out uint trakSize, out uint _);

            var mdia = CAtom.SeekAtom(pInputFile, trakHead + CAtom.SizeOfAtomTypeAndSize, trakHead + trakSize, "mdia");
            if (mdia == null)
                return false;
            long mdiaStart = pInputFile.Position, mdiaEnd = mdiaStart + mdia.GetSize() - CAtom.SizeOfAtomTypeAndSize;

            if (readTimeScale && CAtom.SeekAtom(pInputFile, mdiaStart, mdiaEnd, "mdhd") != null)
            {
                CAtom.ReadVersionAndFlags(pInputFile, out byte version, out uint _);
                // creation and modification times: 8 bytes each in version 1, else 4 bytes each
                pInputFile.Seek(version == 1 ? 16 : 8, SeekOrigin.Current);
                m_ulTimeScale = Utilities.ReadULong(pInputFile);
            }

            var minf = CAtom.SeekAtom(pInputFile, mdiaStart, mdiaEnd, "minf");
            if (minf == null)
                return false;
            long minfStart = pInputFile.Position;
            var stbl = CAtom.SeekAtom(pInputFile, minfStart, minfStart + minf.GetSize() - CAtom.SizeOfAtomTypeAndSize, "stbl");
            if (stbl == null)
                return false;
            stblAtom = (uint)(pInputFile.Position - CAtom.SizeOfAtomTypeAndSize);
            long stblStart = pInputFile.Position;

            if (CAtom.SeekAtom(pInputFile, stblStart, stblStart + stbl.GetSize() - CAtom.SizeOfAtomTypeAndSize, "stsd") == null)
                return false;
            CAtom.ReadVersionAndFlags(pInputFile, out byte _, out uint _);
            if (Utilities.ReadULong(pInputFile) == 0)
                return false;
            CAtom.ReadAtomHeader(pInputFile, out uint _, out trackType);
            return true;
        }
    }
}
