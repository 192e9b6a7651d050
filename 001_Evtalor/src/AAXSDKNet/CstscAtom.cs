using System.IO;

namespace Evtalor.AAXSDKNet
{
    internal class CstscAtom : CAtom
    {
        public CstscAtom(long offset, uint size, uint type) : base(offset, size, type) { }

        /// <summary>
        /// One sample-to-chunk run. ulFirstChunk is 1-based and applies until the next entry's
        /// first chunk.
        /// </summary>
        public struct STSC_ENTRY
        {
            public uint ulFirstChunk;
            public uint ulSamplesPerChunk;
            public uint ulSampleDescriptionIndex;
        };

        private STSC_ENTRY[] m_entries;

        public STSC_ENTRY[] GetEntries() { return m_entries; }

        /// <summary>
        /// Maps a 0-based sample index to a 0-based chunk, its index within the chunk, and that
        /// chunk's first sample. Entries must rise by ulFirstChunk. With entries {1,10} and {3,5},
        /// 5 chunks, and sample 23, the result is chunk 2, index 3, first sample 20. With an empty
        /// table, or a sample past the last chunk, the position outputs stay 0.
        /// </summary>
        public void GetSampleChunkIndex(
            STSC_ENTRY[] pStsc,
            uint ulSampleIndex,
            uint ulChunkCount,
            out uint pulChunkIndex,
            out uint pulIndexInChunk,
            out uint pulFirstSampleInChunkIndex)
        {
            // Zero based sample offset to keep track of number of samples

            uint ulTotalSamples = 0;

            // Chunk index we are looking for
            pulChunkIndex = 0;

            pulChunkIndex = 0;

            // Index of the sample in the chunk we are looking for
            pulIndexInChunk = 0;

            pulIndexInChunk = 0;

            // Index of the first sample of the chunk
            pulFirstSampleInChunkIndex = 0;

            pulFirstSampleInChunkIndex = 0;

            // Iterate through the index looking for the chunk index and index in chunk for the
            // sample we are interested in
            
            uint ulNumEntries = (uint)pStsc.Length;

            for (uint ulSTSCIndex = 0; ulSTSCIndex < ulNumEntries; ulSTSCIndex++)
            {
                STSC_ENTRY stscEntry;

                // Current STSC entry
                stscEntry = pStsc[ulSTSCIndex];
                uint ulChunksInSTSCRange;

                // Figure out the offset of the next index
                if (ulSTSCIndex == (ulNumEntries - 1))
                {
                    // Last index
                    ulChunksInSTSCRange = ulChunkCount - stscEntry.ulFirstChunk + 1;
                }
                else
                {
                    // Calculate how many chunks are in the range of the current/next STSC Table
                    // index entries

                    STSC_ENTRY stscEntryNext;
                    stscEntryNext = pStsc[ulSTSCIndex + 1];
                    ulChunksInSTSCRange = stscEntryNext.ulFirstChunk - stscEntry.ulFirstChunk;
                }

                // Iterate through the chunks

                for (; pulChunkIndex < ((stscEntry.ulFirstChunk - 1) + ulChunksInSTSCRange); pulChunkIndex++)
                {
                    // We hit the chunk containing our target sample

                    if((ulTotalSamples + stscEntry.ulSamplesPerChunk) > ulSampleIndex)
                    {

                        // Get the index in the chunk
                        pulIndexInChunk = ulSampleIndex - ulTotalSamples;
                        pulFirstSampleInChunkIndex = ulTotalSamples;
                        return;
                    }
                    // Haven't hit it yet, so keep track of the total number of samples handled.
                    ulTotalSamples += stscEntry.ulSamplesPerChunk;
                }
            }
        }

        public override bool Read(Stream pInputFile, CEvtalorFile evtalorFile)
        {
            uint ulFlags;
            byte ucVersion;

            // Read the version/flag
            ReadVersionAndFlags(pInputFile, out ucVersion, out ulFlags);

            // Read the number of entries in the STSC Table
            uint ulEntryCount = Utilities.ReadULong(pInputFile);

            // Each entry is 12 bytes. The long product cannot overflow, and counts larger than the
            // rest of the stream are rejected before allocation.
            if ((long)ulEntryCount * 12 > pInputFile.Length - pInputFile.Position)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);

            // Create an array of STSC entries
            m_entries = new STSC_ENTRY[ulEntryCount];

            // Read the entries which are index tables relating the
            // sample count of the sample count of a sample description 
            // for a given chunk or range of chunks

            for (uint ulEntryIndex = 0; ulEntryIndex < ulEntryCount; ulEntryIndex++)
            {
                // The index of the first chunk in a run of chunks with the same
                // characteristics
                uint ulFirstChunk = Utilities.ReadULong(pInputFile);

                // Number of samples in a chunk in this group of chunks
                uint ulSamplesPerChunk = Utilities.ReadULong(pInputFile);

                // Index of an entry in the sample description table entries (STSD Table)
                uint ulSampleDescriptionIndex = Utilities.ReadULong(pInputFile);


                m_entries[ulEntryIndex].ulFirstChunk = ulFirstChunk;
                m_entries[ulEntryIndex].ulSamplesPerChunk = ulSamplesPerChunk;
                m_entries[ulEntryIndex].ulSampleDescriptionIndex = ulSampleDescriptionIndex;
            }

            return true;
        }
    }
}
