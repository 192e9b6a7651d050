using System.IO;

namespace Evtalor.AAXSDKNet
{
    internal class CstszAtom : CAtom
    {
        public CstszAtom(long offset, uint size, uint type) : base(offset, size, type) { }

        private uint[] m_entries;
        public uint[] GetEntries() { return m_entries; }

        /// <summary>
        /// A non-zero sample size means no table follows. The array still gets ulNumEntries copies
        /// of that size.
        /// </summary>
        public override bool Read(Stream pInputFile, CEvtalorFile evtalorFile)
        {
            uint ulFlags;
            byte ucVersion;

            // Read the version/flag
            ReadVersionAndFlags(pInputFile, out ucVersion, out ulFlags);

            // Read the sample size
            uint ulSampleSize = Utilities.ReadULong(pInputFile);

            // Read the number of entries;
            uint ulNumEntries = Utilities.ReadULong(pInputFile);

            // The bound applies only when a table is read, at 4 bytes per entry. The product is
            // compared as long so a large count cannot overflow.
            if (ulSampleSize == 0 && (long)ulNumEntries * 4 > pInputFile.Length - pInputFile.Position)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);

            m_entries = new uint[ulNumEntries];

            // Iterate through the table of entries
            for (uint ulIndex = 0; ulIndex < ulNumEntries; ulIndex++)
            {
                uint ulEntrySize;
                if (ulSampleSize == 0)
                {
                    // table has sample size in bytes, so read them
                    ulEntrySize = Utilities.ReadULong(pInputFile);
                }
                else
                {
                    // sample sizes were fixed size for all samples, no need to read the table
                    ulEntrySize = ulSampleSize;
                }
                m_entries[ulIndex] = ulEntrySize;
            }

            return true;
        }
    }
}
