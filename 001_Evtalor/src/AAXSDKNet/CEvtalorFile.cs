/*
 * Reads an MPEG-4 style atom tree (ftyp, moov, trak, stbl and their children) to find the anchored
 * audio track, its sample tables and the tracks it references as chapters, then answers questions
 * about chapters, frame locations, duration and metadata strings. Open walks the top-level atoms
 * for the ftyp version, the movie header, user data and the end of mdat, then calls
 * InitDefaultAnchorTrack. That method picks the trak whose tkhd carries flag 0x1000, reads its
 * sample tables into the offset and count fields, and follows the tref "chap" list to the text,
 * link and image tracks. CalcAudioTimeStamp depends on m_ulSampleDuration and m_ulTimeScale set
 * during that pass, so Open must finish before chapters, frames or durations are asked for. The
 * frame lookups re-seek the shared m_pFile and leave it at the track's stbl atom.
 */
using System;
using System.IO;
using System.Diagnostics;

using System.Collections.Generic;

namespace Evtalor.AAXSDKNet
{
	/// <summary>
	/// Holds the parsed track layout and the positions of the sample tables. Offsets are absolute
	/// positions in the input stream, stored as 32-bit values.
	/// </summary>
	abstract internal class CEvtalorFile : CBaseEvtalorFile
	{
		// AAX
		public byte[] m_ADTSHeader = new byte[ADTS_HEADER_LENGTH];

		// Chapter
		public uint m_ulChapterilstAtomOffset = 0;

		/// <summary>
		/// Assigned in Open from CftypAtom.GetVersion when the ftyp atom is met.
		/// </summary>
		public uint m_minorVersion;		// Or major for QT files (could be either).  0 for AAX.

		// More AAX specific stuff.
		public uint m_ulDecoderConfigDescriptorOffset;
		public uint m_ulDecoderConfigDescriptorLen;
		public byte[] m_pIV = new byte[16];
		public byte[] m_pEncryptionKey = new byte[16];
		/// <summary>
		/// Absolute stream position of the first 4-byte stsz entry, taken by ReadAnchorTrack right
		/// after it reads the default size and the sample count.
		/// </summary>
		public uint m_ulStszTableOffset;
		/// <summary>
		/// Derived by ReadAnchorTrack from the stsz atom's total size rather than from its sample
		/// count field, so it reflects how many 4-byte entries actually fit in the atom.
		/// </summary>
		public uint m_cStszEntries;
		public uint m_ulDefaultSampleSize;
		/// <summary>
		/// Absolute position of the first 32-bit chunk offset in the anchor track's stco table,
		/// just past the version/flags word and the chunk count.
		/// </summary>
		public uint m_ulStcoTableOffset;
		public uint m_cChunks;
		public uint m_ulCurSampleInChunk;
		public uint m_ulCurChunk;
		public uint m_cSamplesInCurChunk;
		/// <summary>
		/// Number of stsc entries in the anchor track. The table itself starts at
		/// m_ulStscTableOffset.
		/// </summary>
		public uint m_cStscEntries;
		public uint m_ulStscTableOffset;

		// ADTS header length for AAC format
		public const int ADTS_HEADER_LENGTH = 7;

		//
		// iTunes data
		//
		public uint m_ulilstOffset;

		// ADRM
		public uint m_adrmDataOffset;
		public uint m_adrmDataSize;
		/*
		 Audio Track specific data for when a file contains multiple alternatives (like aap)
		*/
		protected TrackInfo m_AudioTrackInfo = null;
		/// <summary>
		/// Set by ReadChapterTracks when a track listed in the anchor's chap reference has the
		/// AUD_TEXT_DATA type. ReadChapterList reads its stbl.
		/// </summary>
		protected TrackInfo m_TextTrackInfo = null;
		protected TrackInfo m_LinkTrackInfo = null;
		/// <summary>
		/// Starts as a one-element array from ReadChapterTracks. ReadImageList may replace it with
		/// every track of the same alternate group, with the anchored one at index 0.
		/// </summary>
		protected TrackInfo[] m_ImageTrackInfo = null;
		public byte[] m_AudioSpecificConfig = null;

        protected CEvtalorFile() { }

        /// <summary>
        /// Payload range of an atom as SearchForAtom uses it: startData is just past the 8-byte
        /// header and endData is one past the last payload byte.
        /// </summary>
        private struct AtomInfo
        {
            public uint startData;
            public uint endData;
        }

        /// <summary>
        /// Throws unless the file begins with ftyp and moov holds an anchored trak of AAC or MPEG-4
        /// audio type. On success it reads that track's sample tables, records its ID as
        /// m_AudioMainTrack and then loads the chapter, link and image tracks.
        /// </summary>
        protected void InitDefaultAnchorTrack(Stream pInputFile)
        {
            uint offset = 0;
            uint headerSize = 8;   // Size of mdat atom without inner data.
            uint moovEnd = 0;
            uint moovHead;
            AAXSDKException.AudErrorCode result = AAXSDKException.AudErrorCode.AUD_FILE_UNSUPPORTED_FORMAT;

            // New
            // Get to ftyp atom or leave
            pInputFile.Seek(offset, SeekOrigin.Begin);
            uint atomSize = Utilities.ReadULong(pInputFile);
            uint atomType = Utilities.ReadULong(pInputFile);

            // The first atom must be ftyp. Its size is the only thing used here, to step over it.
            if (CAtom.CompareAtomType("ftyp", atomType))
            {
                offset += atomSize;
                pInputFile.Seek(offset, SeekOrigin.Begin);
            }
            else
            {
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);
            }

            // Get to the moov atom or leave
            while (true)
            {
                atomSize = Utilities.ReadULong(pInputFile);
                atomType = Utilities.ReadULong(pInputFile);

                if (CAtom.CompareAtomType("moov", atomType))
                {
                    break;
                }

                offset += atomSize;
                pInputFile.Seek(offset, SeekOrigin.Begin);
            } // End of searching for moov atom

            // offset moves to moov's first child. moovEnd is moov's start plus its full size; for
            // example, moov at 32 with size 1000 gives offset 40 and moovEnd 1032.
            offset += headerSize;
            moovHead = offset;
            moovEnd = offset - headerSize + atomSize;

            // Look for trak atoms containing anchor track.
            m_AudioTrackInfo = new TrackInfo();
            // Walks moov's children one atom at a time. moovHead is updated with offset, so it
            // always marks the start of the child being examined; for a trak, that is the position
            // handed to FindTrackType.
            while (offset < moovEnd)
            {
                atomSize = Utilities.ReadULong(pInputFile);
                atomType = Utilities.ReadULong(pInputFile);

                if (CAtom.CompareAtomType("trak", atomType))
                {
                    // Test for Anchor flag
                    CtkhdAtom tkhdAtom = (CtkhdAtom)CAtom.SeekAtom(pInputFile, offset + headerSize, offset + atomSize, "tkhd");
                    if (tkhdAtom != null)
                    {
                        tkhdAtom.Read(pInputFile, this);
                        // Only the track carrying flag 0x1000 is taken as the anchor. Other traks
                        // keep the result at unsupported and the loop moves on.
                        if ((tkhdAtom.m_ulTrackFlags & 0x1000) == 0x1000)
                        {
                            m_AudioTrackInfo.trackFlags = tkhdAtom.m_ulTrackFlags;
                            m_AudioTrackInfo.trackID = tkhdAtom.m_ulTrackID;
                            m_AudioTrackInfo.altGroup = tkhdAtom.m_ulAlternateGroup;

                            // If the track type cannot be found, the search stops. result is still
                            // the value set by an earlier trak, or its unsupported initial value.
                            if (!m_AudioTrackInfo.FindTrackType(pInputFile, moovHead, true)) break;
                            m_ulTimeScale = m_AudioTrackInfo.m_ulTimeScale;

                            // Only AAC or MPEG-4 audio is accepted. An anchored track of any other
                            // type sets unsupported and the search goes on, so a later anchored
                            // audio trak can still succeed.
                            if (m_AudioTrackInfo.trackType == TAG.AUD_AAC_AUDIO.m_tag ||
                                m_AudioTrackInfo.trackType == TAG.AUD_MPEG4_AUDIO.m_tag)
                            {
                                result = AAXSDKException.AudErrorCode.AUD_NO_ERROR;
                                break;
                            }
                            else
                                result = AAXSDKException.AudErrorCode.AUD_FILE_UNSUPPORTED_FORMAT;
                        }
                        else
                            result = AAXSDKException.AudErrorCode.AUD_FILE_UNSUPPORTED_FORMAT;
                    }
                    else
                        break;
                } // End of Searching for a trak atom

                // Advances to the next moov child. The stream is re-seeked because the tkhd read
                // leaves it inside the trak.
                offset += atomSize;
                moovHead = offset;
                pInputFile.Seek(offset, SeekOrigin.Begin);
            } // End of offset < moovEnd


            if (result == AAXSDKException.AudErrorCode.AUD_NO_ERROR && m_AudioTrackInfo != null)
            {
                ReadAnchorTrack(pInputFile, m_AudioTrackInfo.stblAtom);
                m_AudioMainTrack = m_AudioTrackInfo.trackID;

                ReadChapterTracks(pInputFile);
                return;
            }

            if (result == AAXSDKException.AudErrorCode.AUD_NO_ERROR)
                result = AAXSDKException.AudErrorCode.AUD_FILE_UNSUPPORTED_FORMAT;

            throw new AAXSDKException(result);
        }

        /// <summary>
        /// Returns the start of sample ulSampleIndex in units of ulFrameSize by summing
        /// ulSampleDelta / ulFrameSize for every earlier sample across the stts runs. For example,
        /// one run {count 3, delta 4096} with ulFrameSize 1024 gives 0, 4 and 8 for indexes 0, 1
        /// and 2. An index past the last sample returns the total. The division is integer, and
        /// ulFrameSize must be non-zero for any index above 0.
        /// </summary>
        uint GetSampleTime(CsttsAtom.STTS_ENTRY[] sttsEntries, uint ulFrameSize, uint ulSampleIndex)
        {
            uint sampleCount = 0;
            uint ulTimeStamp = 0;

            if (ulSampleIndex == 0)
                return ulTimeStamp;

            // Iterate over the number of each STTS entries.  The first value will be number
            // of entries in this table.  The second the size of each sample.
            for (uint i = 0; i < sttsEntries.Length; i++)
            {
                uint ulNumSamplesForEntry = sttsEntries[i].ulSampleCount;
                uint ulSampleDelta = sttsEntries[i].ulSampleDelta;
                uint ulSampleStep = ulSampleDelta / ulFrameSize;

                // Iterate the total number of samples in this entry.
                for (uint j = 0; j < ulNumSamplesForEntry; j++)
                {
                    ulTimeStamp += ulSampleStep;

                    if (++sampleCount == ulSampleIndex)
                        return ulTimeStamp;
                }
            }

            return ulTimeStamp;
        }

        /// <summary>
        /// Builds the start time of each chapter from the text track's stbl and passes the times,
        /// with the trak's payload range, to ReadChapterTitles. It returns without adding chapters
        /// when the sample count is zero, implausibly large or the stts table has no entries.
        /// </summary>
        void ReadChapterList(Stream pInputFile, long lCurTrakHead, uint trackSize)
        {
            // Verify chapter track has at least 1 entry in its index.
            pInputFile.Seek(m_TextTrackInfo.stblAtom, SeekOrigin.Begin);
            CAtom.ReadAtomHeader(pInputFile, out var stblSize, out var atomType);
            var stblAtomStart = pInputFile.Position;
            CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomStart + stblSize, "stsz");
            // SeekAtom leaves the stream just past the stsz header. The 8 bytes skipped are
            // version/flags and the default sample size, which leaves the sample count next.
            pInputFile.Seek(8, SeekOrigin.Current);
            var ulNumSamples = Utilities.ReadULong(pInputFile);
            // A count above the stream length cannot be real, because every sample needs at least
            // one byte. It is rejected before it sizes the array below.
            if (ulNumSamples == 0 || ulNumSamples > pInputFile.Length) return;

            // Read the time to sample table.
            var pSTTS = (CsttsAtom)CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomStart + stblSize, "stts");
            pSTTS.Read(pInputFile, this);
            var sttsEntries = pSTTS.GetEntries(); // 2 dimensional array.  First dimension are entries.
            if (sttsEntries == null) return;

            // One start time per chapter sample, in audio frames of m_ulSampleDuration. With stts
            // {3, 4096} and a duration of 1024 the array becomes 0, 4 and 8, and ReadChapterTitles
            // converts these to milliseconds.
            var chaptersOffsetsTimes    = new uint[ulNumSamples];
            for (uint index = 0; index < ulNumSamples; index++)
            {
                chaptersOffsetsTimes[index] = GetSampleTime(sttsEntries, m_ulSampleDuration, index);
            }

            ReadChapterTitles(pInputFile, lCurTrakHead, trackSize, chaptersOffsetsTimes);
        }

        /// <summary>
        /// Collects chapter titles from the ©nam entries of udta/meta/ilst inside the chapter trak
        /// and pairs them by position with chaptersOffsetsTimes. Every time gets a CChapteInfo
        /// appended to Chapters, with a null title when there are fewer titles than times and with
        /// no subtitle.
        /// </summary>
        void ReadChapterTitles(Stream pInputFile, long lCurTrakHead, uint trackSize, uint[] chaptersOffsetsTimes)
        {
            var perfStopwatch = Stopwatch.StartNew();

            Stream stream = pInputFile;
            var startOffset = lCurTrakHead;
            // Tracks under 1 << 26 bytes (64 MiB) are read into memory once, and all later offsets
            // are taken relative to that buffer. Larger tracks are searched directly in the file
            // from lCurTrakHead.
            if (trackSize < 1LU << 26)
            {
                // read whole track to reduce number of small read ops
                var buffer = new byte[trackSize];
                pInputFile.Seek(lCurTrakHead, SeekOrigin.Begin);
                Utilities.ReadFully(pInputFile, buffer, 0, buffer.Length);

                stream = new MemoryStream(buffer, 0, buffer.Length, writable: false);
                startOffset = 0;
            }

            // Get and read udta atom in chapter track
            var atom = CAtom.SeekAtom(stream, startOffset, startOffset + trackSize, "udta");
            if (atom == null) return;
            // Get and read meta atom in chapter track
            atom = CAtom.SeekAtom(stream, stream.Position, stream.Position + atom.GetSize() - CAtom.SizeOfAtomTypeAndSize, "meta");
            if (atom == null)
            {
                return;
            }

            // Skip version if present may (but does not have to) be followed by
            // "hdlr" atom in mp4
            atom = CAtom.SeekAtom(stream, stream.Position + CAtom.SizeOfAtomVersion, stream.Position + atom.GetSize() - (CAtom.SizeOfAtomTypeAndSize + CAtom.SizeOfAtomVersion), "ilst");
            if (atom == null)
            {
                return;
            }

            // ilstDataEnd tracks the read position inside ilst and ilstEnd is one past ilst's last
            // byte. Every branch below has to update ilstDataEnd, or the loop would not end.
            var ilstDataEnd = stream.Position;
            var ilstEnd = ilstDataEnd + atom.GetSize() - CAtom.SizeOfAtomTypeAndSize;

            var titles = new List<string>();

            while (ilstDataEnd < ilstEnd)
            {
                CAtom.ReadAtomHeader(stream, out var atomSize, out var atomType);
                // Only ©nam items carry titles. Every other item is skipped whole, using its own
                // size.
                if (CAtom.CompareAtomType("©nam", atomType))
                {
                    // handled below
                }
                else
                {
                    stream.Seek(atomSize - CAtom.SizeOfAtomTypeAndSize, SeekOrigin.Current);
                    ilstDataEnd = stream.Position;
                    continue;
                }

                // The first child of a ©nam item is expected to be a data atom. Any other child is
                // skipped by its size, and the loop goes on after it.
                CAtom.ReadAtomHeader(stream, out atomSize, out atomType);
                if (CAtom.CompareAtomType("data", atomType))
                {
                    // The 8 bytes that precede the text in a data atom are skipped. The title
                    // length is what remains after those and the 8-byte header; for example, a
                    // data atomSize of 24 gives 8 bytes of text.
                    stream.Seek(8, SeekOrigin.Current);
                    var titleLength = (int)(atomSize - CAtom.SizeOfAtomTypeAndSize) - 8;
                    // An empty or negative length adds no title, so every later title moves one
                    // place earlier relative to the chapter indexes.
                    if (titleLength <= 0)
                    {
                        ilstDataEnd = stream.Position;
                        continue;
                    }
                    // A length that runs past the end of the stream stops title collection.
                    // Chapters are still built from the titles gathered so far.
                    if (titleLength > stream.Length - stream.Position)
                    {
                        break;
                    }

                    var chapterTitle = new byte[titleLength];
                    stream.Read(chapterTitle, 0, titleLength);
                    // If decoding throws, the failure is only logged and the title is skipped. The
                    // position still advances past the text.
                    try
                    {
                        var title = System.Text.Encoding.UTF8.GetString(chapterTitle);
                        titles.Add(title);
                        Debug.WriteLine("Chapter Title: " + title);
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine("Exception when reading chapter title or description", e);
                    }

                    ilstDataEnd = stream.Position;
                }
                else
                {
                    stream.Seek(atomSize - CAtom.SizeOfAtomTypeAndSize, SeekOrigin.Current);
                    ilstDataEnd = stream.Position;
                }
            }

            // The chapter count comes from the stsz sample count, not from the number of titles
            // found. Titles are matched to chapters by their order in ilst.
            for (var i = 0; i < chaptersOffsetsTimes.Length; i++)
            {
                string subtitle      = null;
                string title         = titles.Count > i ? titles[i] : null;
                var timestampInMS   = CalcAudioTimeStamp(chaptersOffsetsTimes[i]);
                var chapter         = new CChapteInfo(i, chaptersOffsetsTimes[i], timestampInMS, title, subtitle);
                Chapters.Add(chapter);
            }

            perfStopwatch.Stop();
            Debug.WriteLine($"{Chapters.Count} chapters titles read in {perfStopwatch.Elapsed} ms");
        }


        /// <summary>
        /// Stores the number of samples in the link track's stsz table as m_cLinks. Like
        /// ReadChapterList, it skips version/flags and the default size to reach the count.
        /// </summary>
        void ReadLinkList(Stream pInputFile)
        {
            pInputFile.Seek(m_LinkTrackInfo.stblAtom, SeekOrigin.Begin);

            uint atomSize;
            uint atomType;
            CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);
            long stblAtomStart = pInputFile.Position;

            CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomStart + atomSize, "stsz");
            pInputFile.Seek(8, SeekOrigin.Current);
            m_cLinks = Utilities.ReadULong(pInputFile);
        }

        /// <summary>
        /// Reads the image track's sample count into m_cImages. If that track belongs to an
        /// alternate group with more than one member, m_ImageTrackInfo is rebuilt to hold every
        /// member.
        /// </summary>
        void ReadImageList(Stream pInputFile)
        {
            uint atomSize;
            uint atomType;
            uint atomHeadSz = 8;

            pInputFile.Seek(m_ImageTrackInfo[0].stblAtom, SeekOrigin.Begin);
            CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);
            long stblAtomStart = pInputFile.Position;
            long stblAtomEnd = stblAtomStart + atomSize;

            var pSTSD = (CstsdAtom)CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomEnd, "stsd");
            // Skip to # entries
            pInputFile.Seek(4, SeekOrigin.Current);
            uint ulStsdNumEntries = Utilities.ReadULong(pInputFile);

            CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);

            CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomEnd, "stsz");
            // Skip to # entries
            pInputFile.Seek(8, SeekOrigin.Current);
            m_cImages = Utilities.ReadULong(pInputFile);

            uint fileOffset = 0;

            uint altTracks = 0;

            TrackInfo[] pTracks = null;

            // Alternate group 0 means the track has no alternates, so the single-element array is
            // kept.
            if (m_ImageTrackInfo[0].altGroup == 0) return;

            SeekTrackList(pInputFile, out long trakHead, out long trakEnd);
            fileOffset = (uint)trakHead;

            while (fileOffset < trakEnd)
            {
                CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);

                if (CAtom.CompareAtomType("trak", atomType))
                {
                    var pTkhdAtom = (CtkhdAtom)CAtom.SeekAtom(pInputFile, fileOffset + atomHeadSz, fileOffset + atomSize, "tkhd");
                    if (pTkhdAtom != null)
                    {
                        // In a version-0 tkhd the 34 bytes after the header cover version/flags,
                        // two times, the track ID, a reserved word, the duration, eight reserved
                        // bytes and the layer. The 16-bit alternate group comes next; the
                        // version-1 layout is longer and does not line up.
                        pInputFile.Seek(34, SeekOrigin.Current);
                        var altGroup = Utilities.ReadUShort(pInputFile);

                        if (altGroup == (ushort)m_ImageTrackInfo[0].altGroup)
                            altTracks++;
                    }
                }

                fileOffset += atomSize;
                trakHead = fileOffset;

                pInputFile.Seek(fileOffset, SeekOrigin.Begin);
            }

            // No point in looking for just one group.
            if (altTracks <= 1) return;

            // Second pass. The anchored track (flag 0x1000) goes to slot 0 and the others fill
            // slots 1 onward in file order, with index wrapping to 0 once they are full. For
            // example, with three non-anchored members the third lands in slot 0.
            pTracks = new TrackInfo[altTracks];
            uint index = 1;

            // Go back to top of file
            SeekTrackList(pInputFile, out trakHead, out trakEnd);
            fileOffset = (uint)trakHead;

            while (fileOffset < trakEnd)
            {
                CtkhdAtom ptkhdAtom = null;

                CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);

                if (CAtom.CompareAtomType("trak", atomType))
                {
                    ptkhdAtom = (CtkhdAtom)CAtom.SeekAtom(pInputFile, fileOffset + atomHeadSz, fileOffset + atomSize, "tkhd");
                }

                if (ptkhdAtom != null)
                {
                    var newInfo = new TrackInfo();

                    ptkhdAtom.Read(pInputFile, this);

                    newInfo.trackID = ptkhdAtom.m_ulTrackID;
                    newInfo.trackFlags = ptkhdAtom.m_ulTrackFlags;
                    newInfo.altGroup = ptkhdAtom.m_ulAlternateGroup;

                    if (newInfo.altGroup == m_ImageTrackInfo[0].altGroup)
                    {
                        // This is the correct if its a jpeg, there are others. We should check
                        // type against the list of possible types.
                        newInfo.FindTrackType(pInputFile, (uint)trakHead, false);

                        // Anchor is index 0
                        if ((newInfo.trackFlags & 0x1000) == 0x1000)
                            pTracks[0] = newInfo;
                        else if (index < altTracks)
                        {
                            pTracks[index] = newInfo;
                            if (++index >= altTracks) index = 0;
                        }
                    }
                }

                fileOffset += atomSize;
                trakHead = fileOffset;


                pInputFile.Seek(fileOffset, SeekOrigin.Begin);
            }

            m_ImageTrackInfo = pTracks;
        }

        /// <summary>
        /// Follows the anchor trak's tref "chap" IDs to the traks they name and hands each one to
        /// the reader for its type: text goes to ReadChapterList, link to ReadLinkList and JPEG
        /// image to ReadImageList. Each matching track replaces the stored info for its type. The
        /// method returns early if the anchor has no tref.
        /// </summary>
        void ReadChapterTracks(Stream pInputFile)
        {
            uint atomHeadSz = 8;

            uint atomSize;
            uint atomType;

            uint[] pTrackIDs = null;

            TrackInfo pTrackInfo = null;

            // Reset each time we read file (not doing this in AAX file initialization).
            m_cLinks = 0;
            m_cImages = 0;

            // Search for reference to track headers we would want to read (chapter track).
            pInputFile.Seek(m_AudioTrackInfo.trakAtom, SeekOrigin.Begin);
            CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);
            var trakAtomStart = pInputFile.Position;
            var pTref = (CtrefAtom)CAtom.SeekAtom(pInputFile, trakAtomStart, trakAtomStart + atomSize, "tref");

            if (pTref == null) return;

            // The reference type is set before Read. If GetTrackIDs gives null, numRefTracks stays
            // 0 and no trak is matched.
            pTref.SetRefType("chap");
            pTref.Read(pInputFile, this);
            pTrackIDs = pTref.GetTrackIDs();

            // Go back to top of file
            SeekTrackList(pInputFile, out long curTrakHead, out long trakEnd);
            var trakStart = curTrakHead;

            while (trakStart < trakEnd)
            {
                CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);
                // Moves to the next moov child, using the atomSize read at the top of this
                // iteration. Every path through the loop body must call it, or the loop would
                // re-read the same atom forever.
                void Next()
                {
                    trakStart += atomSize;
                    curTrakHead = trakStart;

                    pInputFile.Seek(trakStart, SeekOrigin.Begin);
                }

                if (!CAtom.CompareAtomType("trak", atomType))
                {
                    Next();
                    continue;
                }

                var pTrakAtomSize   = atomSize;

                // Get the track ID from tkhd, if it doesn't match the ref id, move on.
                var pTkhdAtom = (CtkhdAtom)CAtom.SeekAtom(pInputFile, trakStart + atomHeadSz, trakStart + atomSize, "tkhd");
                if (pTkhdAtom == null)
                {
                    Next();
                    continue;
                }

                // A tkhd that fails to read skips the trak without creating track info.
                if (!pTkhdAtom.Read(pInputFile, this))
                { 
                    Next(); 
                    continue; 
                }

                pTrackInfo                  = new TrackInfo();
                pTrackInfo.trackID          = pTkhdAtom.m_ulTrackID;
                pTrackInfo.trackFlags       = pTkhdAtom.m_ulTrackFlags;
                pTrackInfo.altGroup         = pTkhdAtom.m_ulAlternateGroup;

                // This looks through all the track refs to find the one that this track is referenced by.
                uint numRefTracks           = 0;
                if (pTrackIDs != null)
                    numRefTracks            = (uint)pTrackIDs.Length;

                for (uint i = 0; i < numRefTracks; i++)
                {
                    if (pTrackInfo.trackID != pTrackIDs[i]) continue;

                    // A track whose type cannot be determined ends the ID scan for this trak, and
                    // the outer loop moves on.
                    if (!pTrackInfo.FindTrackType(pInputFile, (uint)curTrakHead, true))
                        break;

                    uint chapResSize    = pTrakAtomSize;
                    if (pTrackInfo.trackType == TAG.AUD_TEXT_DATA.m_tag)
                    {
                        // Its a chapter track!!
                        m_TextTrackInfo = pTrackInfo;
                        pTrackInfo = null;

                        // The chapter reader gets the trak's payload, just past the 8-byte header,
                        // and its length; for example, a trak at 5000 with size 1200 yields 5008
                        // and 1192.
                        long fileHead = curTrakHead + atomHeadSz;
                        uint chapSize = chapResSize - atomHeadSz;

                        ReadChapterList(pInputFile, fileHead, chapSize);

                    }
                    else if (pTrackInfo.trackType == TAG.AUD_LINK_DATA.m_tag)
                    {
                        m_LinkTrackInfo = pTrackInfo;
                        pTrackInfo      = null;

                        ReadLinkList(pInputFile);

                    }
                    else if (pTrackInfo.trackType == TAG.AUD_JPEG_IMAGE.m_tag)
                    {
                        
                        m_ImageTrackInfo = new TrackInfo[1];
                        m_ImageTrackInfo[0] = pTrackInfo;
                        pTrackInfo      = null;

                        ReadImageList(pInputFile);
                    }

                    break;
                    // break out of loop when we find a corresponding one in list.
                }

                Next();
            }
        } // End of ReadChapterTracks()


        /// <summary>
        /// Repeats the ftyp-then-moov walk and returns the first child's offset and moov's end. It
        /// throws if the first atom is not ftyp. The stream is left at the first child, which lets
        /// callers read an atom header immediately.
        /// </summary>
        void SeekTrackList(Stream pInputFile, out long fileOffset, out long endOffset)
        {
            long nextTrackHead = 0;
            uint atomHeadSz = 8;

            uint atomSize;
            uint atomType;

            var FileSize = pInputFile.Length;

            // Get to ftyp atom or leave
            pInputFile.Seek(nextTrackHead, SeekOrigin.Begin);
            CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);

            if (CAtom.CompareAtomType("ftyp", atomType))
            {
                nextTrackHead += atomSize;
                pInputFile.Seek(nextTrackHead, SeekOrigin.Begin);
            }
            else
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);

            // Get to the moov atom or leave
            while (true)
            {
                CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);

                if (CAtom.CompareAtomType("moov", atomType))
                {
                    break;
                }

                nextTrackHead += atomSize;
                pInputFile.Seek(nextTrackHead, SeekOrigin.Begin);
            } // End of searching for moov atom

            nextTrackHead += atomHeadSz;
            fileOffset = nextTrackHead;
            // endOffset is moov's start plus its full size; for example, moov at 32 with size 1000
            // gives fileOffset 40 and endOffset 1032.
            endOffset = nextTrackHead - atomHeadSz + atomSize;
        }

        #region MPEG4 format
        /// <summary>
        /// Reads the anchor track's stbl: stsd (encryption info), the first stts delta as the
        /// per-sample duration, and the stsc, stsz and stco counts and table positions. The frame
        /// code later reads those tables directly at the positions kept here.
        /// </summary>
        void ReadAnchorTrack(Stream pInputFile, uint stblHead)
        {
            // Cursor File

            uint atomSize;
            uint atomType;

            long beginPos = pInputFile.Position;

            // This seems weird, but we are re-initializing the Track Info that was set during InitDefaultAnchorTrack for
            // the Anchor Track. If we dont, we end up with relative offsets everywhere.
            m_ulAudioType = m_AudioTrackInfo.trackType;

            pInputFile.Seek(stblHead, SeekOrigin.Begin);
            
            CAtom.ReadAtomHeader(pInputFile, out atomSize, out atomType);
            long stblAtomStart = pInputFile.Position, stblAtomEnd = stblAtomStart + atomSize;

            // First process Sample Description Atom - stsd - to get info on encryption
            var pSTSD = (CstsdAtom)CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomEnd, "stsd");
            pSTSD.Read(pInputFile, this);

            // Read the time to sample table.
            var pSTTS = CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomEnd, "stts");
            // Past the stts header the 12 skipped bytes are version/flags, the entry count and the
            // first entry's sample count. Only the first entry's delta is kept, so every sample is
            // treated as having that duration.
            pInputFile.Seek(12, SeekOrigin.Current);
            m_ulSampleDuration = Utilities.ReadULong(pInputFile);

            // Read the sample to chunk atom - stsc - to find output sample sizes and offsets
            var pSTSC = CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomEnd, "stsc");

            CAtom.ReadVersionAndFlags(pInputFile, out var _, out var _);
            m_cStscEntries = Utilities.ReadULong(pInputFile);
            // SeekAtom leaves the stream at the atom's payload, so after version/flags and the
            // count, the position is the first stsc entry.
            m_ulStscTableOffset = (uint)pInputFile.Position;           // Skip to table header entries

            // Setup sample size pointers

            var pSTSZ = CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomEnd, "stsz");

            CAtom.ReadVersionAndFlags(pInputFile, out var _, out var _);
            m_ulDefaultSampleSize = Utilities.ReadULong(pInputFile);
            m_cSamples = Utilities.ReadULong(pInputFile);
            // The atom size includes the 8-byte header plus version/flags, the default size and
            // the count (20 bytes in all). The rest is 4-byte entries; for example, a size of 4020
            // gives 1000 entries.
            m_cStszEntries = (pSTSZ.GetSize() - 4 - 4 - 4 - 4 - 4) / 4;
            // For example, 1000 samples with a duration of 1024 at a time scale of 22050 give
            // 1,024,000,000 / 22050, or 46439 ms after truncation.
            m_ulDurationMS = CalcAudioTimeStamp(m_cSamples);
            

            m_ulStszTableOffset = (uint)pInputFile.Position;

            // New for 3.x
            var chunkOffsetAtom = CAtom.SeekAtom(pInputFile, stblAtomStart, stblAtomEnd, "stco");

            CAtom.ReadVersionAndFlags(pInputFile, out var _, out var _);
            m_cChunks           = Utilities.ReadULong(pInputFile);
            m_ulStcoTableOffset = (uint)pInputFile.Position;
        }
        #endregion

        /// <summary>
        /// Maps a tag to the track info kept for it. For images it returns the first array element,
        /// which ReadImageList reserves for the anchored alternate. Any other tag yields null.
        /// </summary>
        TrackInfo GetTrackInfo(TAG multType)
        {
            if (multType == TAG.AUD_TEXT_DATA)
                return m_TextTrackInfo;
            else if (multType == TAG.AUD_LINK_DATA)
                return m_LinkTrackInfo;
            else if (multType == TAG.AUD_JPEG_IMAGE)
            {
                if ( m_ImageTrackInfo == null ) return null;
                return m_ImageTrackInfo[0];
            }

            return null;
        }

        /// <summary>
        /// Fills _syncImages with a location, size and timestamp for each of the m_cImages image
        /// samples. It stops early when the stsz table cannot cover a sample. The stream is left at
        /// the track's stbl head.
        /// </summary>
        protected void LoadAllSyncImages()
        {
            if (m_cImages == 0) return;

            Stream pInputStream = m_pFile;
            uint stblHead;
            uint stblEnd;
            uint curTimeStamp = 0;
            uint ulAtomSize;

            // Get the image track info
            TrackInfo pImgAtrkInfo = GetTrackInfo(TAG.AUD_JPEG_IMAGE);
            if (pImgAtrkInfo == null)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_DATA_NOT_FOUND);

            stblHead = pImgAtrkInfo.stblAtom;

		    pInputStream.Seek(pImgAtrkInfo.stblAtom, SeekOrigin.Begin);

            // The second out value receives the stbl atom's type. stblAtomEnd is computed from
            // stblHead and the size instead.
            CAtom.ReadAtomHeader(pInputStream, out ulAtomSize, out stblEnd);
            long stblAtomStart = pInputStream.Position;
            long stblAtomEnd = stblHead + ulAtomSize;

            var pSTTS = (CsttsAtom)CAtom.SeekAtom(pInputStream, stblAtomStart, stblAtomEnd, "stts");
		    pSTTS.Read(pInputStream, this);
            CsttsAtom.STTS_ENTRY[] pSTTSEntries = pSTTS.GetEntries();

            var pSTSC = (CstscAtom)CAtom.SeekAtom(pInputStream, stblAtomStart, stblAtomEnd, "stsc");
            pSTSC.Read(pInputStream, this);
            CstscAtom.STSC_ENTRY[] pSTSCEntries = pSTSC.GetEntries();

            // read full stco table because it is required for reading stsz (sample size atom) later
            var pSTCO = CAtom.SeekAtom(pInputStream, stblAtomStart, stblAtomEnd, "stco");
            // stcoFileOffset is the position just past the stco header. The chunk offsets start 8
            // bytes later, after version/flags and the chunk count.
            var stcoFileOffset = pInputStream.Position;
            pInputStream.Seek(4, SeekOrigin.Current);
            var numChunks = Utilities.ReadULong(pInputStream);

            var pSTSZ = (CstszAtom)CAtom.SeekAtom(pInputStream, stblAtomStart, stblAtomEnd, "stsz");
            pSTSZ.Read(pInputStream, this);
            uint[] pSTSZSizes = pSTSZ.GetEntries(); // sample sizes in bytes

            uint skipSampleCount = 0;
            // With track flag 0x10 the first raw sample is skipped, so image i maps to raw sample
            // i + 1 throughout the loop.
            if ((pImgAtrkInfo.trackFlags & 0x10) == 0x10)
                skipSampleCount++;

            // New 4.0
            for (uint sampleIDX = 0; sampleIDX < m_cImages; sampleIDX++)
            {
                IEvtalorFrameInfo frameInfo;

                // m_thisFrame is reused when it already describes this track's sample with a
                // non-zero size. IEvtalorFrameInfo is a value type, so the list gets its own copy.
                if (ReferenceEquals(pImgAtrkInfo, m_ImageTrackInfo[0])
                    && pImgAtrkInfo.trackType == m_thisFrame.frameType
                    && skipSampleCount == m_thisFrame.frameNumber
                    && m_thisFrame.frameSize != 0)
                {
                    // We already have this cached.
                    frameInfo = m_thisFrame;
                }
                else
                {
                    frameInfo.frameType = TAG.AUD_JPEG_IMAGE.m_tag;
                    // This was setup for the images being pushed to the atomOffsets vector.
                    frameInfo.frameNumber = skipSampleCount;

                    // cursor fill
                    pSTSC.GetSampleChunkIndex(pSTSCEntries, skipSampleCount, numChunks,
                        out var stsc_first_chunk, out var stsc_run_off, out var stsc_run_first);

                    // Read the appropriate entry for the given chunk.
                    pInputStream.Seek((uint)(stcoFileOffset) + (2U + stsc_first_chunk) * 4, SeekOrigin.Begin);
                    var frameChunkOffset = Utilities.ReadULong(pInputStream);

                    // A missing size table, or a sample or run end past its length, stops the
                    // loop. The images collected so far are kept.
                    if (pSTSZSizes == null || skipSampleCount >= pSTSZSizes.Length || stsc_run_off > pSTSZSizes.Length)
                        break;

                    frameInfo.frameSize = pSTSZSizes[skipSampleCount];

                    // Sum sizes from the beginning of a chunk to the given sample to determine offset
                    for (uint sampleTotal = stsc_run_first; sampleTotal < stsc_run_off; sampleTotal++)
                    {
                        frameChunkOffset    += pSTSZSizes[sampleTotal];
                    }

                    if (pSTTSEntries != null)
                        curTimeStamp        = GetSampleTime(pSTTSEntries, m_ulSampleDuration, skipSampleCount);

                    frameInfo.timeStamp     = CalcAudioTimeStamp(curTimeStamp);
                    frameInfo.frameOffset   = frameChunkOffset;
                    frameInfo.frameAccess   = pImgAtrkInfo.trackFlags;
                }

                if (_syncImages == null)
                {
                    _syncImages = new List<IEvtalorFrameInfo>();
                }

                _syncImages.Add(frameInfo);
                skipSampleCount += 1;
            }

            pInputStream.Seek(stblHead, SeekOrigin.Begin);
            return;
        }

        /// <summary>
        /// Loads the image list on first use and returns the entry at ulFrameNum. It returns false
        /// when there are no images, loading yields nothing, or the index is past the end. Only the
        /// upper bound is checked, so ulFrameNum must not be negative.
        /// </summary>
        protected bool TryGetSyncImageFrameInfo(int ulFrameNum, ref IEvtalorFrameInfo frameInfo)
        {
            if (m_cImages == 0) return false;
            if (_syncImages == null || _syncImages.Count == 0)
            {
                LoadAllSyncImages();
                if (_syncImages == null || _syncImages.Count == 0) return false;
            }

            if (ulFrameNum >= _syncImages.Count) return false;
            frameInfo = _syncImages[ulFrameNum];
            return true;
        }
        #region MPEG4 format
        /// <summary>
        /// Finds the file offset, size and timestamp of the ulFrameNum-th sample of the track for
        /// ulFrameType, using the same stts, stsc, stco and stsz arithmetic as LoadAllSyncImages.
        /// It throws when the track or the sample size is missing. The returned frameNumber is the
        /// requested index, even when flag 0x10 shifts the raw sample by one.
        /// </summary>
        protected IEvtalorFrameInfo GetFrameInfoMPEG4(TAG ulFrameType, uint ulFrameNum)
        {
            Stream pInputStream = m_pFile;

            uint stblHead;
            uint stblEnd;
            uint curTimeStamp = 0;
            uint ulAtomSize;
            CsttsAtom.STTS_ENTRY[] pSTTSEntries = null;
            CstscAtom.STSC_ENTRY[] pSTSCEntries = null;
            uint stcoFileOffset;
            uint numChunks;
            uint[] pSTSZSizes = null;
            uint stsc_first_chunk, stsc_run_off, stsc_run_first;

            TrackInfo pTrackInfo = GetTrackInfo(ulFrameType);
            uint frameChunkOffset;
            ushort videoFrameSize = 0;

            if (pTrackInfo == null)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_DATA_NOT_FOUND);

            // The cache applies only to the first image track, and only when m_thisFrame matches
            // its type and number with a non-zero size.
            if (m_ImageTrackInfo != null
                && ReferenceEquals(pTrackInfo, m_ImageTrackInfo[0])
                && pTrackInfo.trackType == m_thisFrame.frameType
                && ulFrameNum == m_thisFrame.frameNumber
                && m_thisFrame.frameSize != 0)
            {
                // we have this frame cached!
                return m_thisFrame;
            }

            IEvtalorFrameInfo frameInfo;


            frameInfo.frameType = ulFrameType.m_tag;
            //We are assuming that your asking for an interleaved frame number, where for images it would be the
            //Nth image, and for text it would be the Nth text. But the atoms are stored interleaved, so we have to
            //skip the odd (or even) samples to get back to their actual raw sample offsets.
            frameInfo.frameNumber = ulFrameNum;

            if ((pTrackInfo.trackFlags & 0x10) == 0x10)
                ulFrameNum++;

            stblHead = pTrackInfo.stblAtom;
            pInputStream.Seek(pTrackInfo.stblAtom, SeekOrigin.Begin);

            CAtom.ReadAtomHeader(pInputStream, out ulAtomSize, out stblEnd);
            long stblAtomStart = pInputStream.Position;
            long stblAtomEnd = stblHead + ulAtomSize;

            // Time to sample table
            var pSTTS = (CsttsAtom)CAtom.SeekAtom(pInputStream, stblAtomStart, stblAtomEnd, "stts");
            pSTTS.Read(pInputStream, this);
            pSTTSEntries = pSTTS.GetEntries();

            if (pSTTSEntries != null)
                curTimeStamp = GetSampleTime(pSTTSEntries, m_ulSampleDuration, ulFrameNum);

            var pSTSC = (CstscAtom)CAtom.SeekAtom(pInputStream, stblAtomStart, stblAtomEnd, "stsc");
            pSTSC.Read(pInputStream, this);
            pSTSCEntries = pSTSC.GetEntries();

            // Read full stco because we need to read stsz after
            var pSTCO = CAtom.SeekAtom(pInputStream, stblAtomStart, stblAtomEnd, "stco");
            stcoFileOffset = (uint)pInputStream.Position;
            pInputStream.Seek(4, SeekOrigin.Current);
            numChunks = Utilities.ReadULong(pInputStream);

            var pSTSZ = (CstszAtom)CAtom.SeekAtom(pInputStream, stblAtomStart, stblAtomEnd, "stsz");
            pSTSZ.Read(pInputStream, this);
            pSTSZSizes = pSTSZ.GetEntries();

            // Read the appropriate entry for the given chunk.
            pSTSC.GetSampleChunkIndex(pSTSCEntries, ulFrameNum, numChunks,
                out stsc_first_chunk, out stsc_run_off, out stsc_run_first);

            // The chunk offset is read as in LoadAllSyncImages: 2 words past the stco payload
            // start, then 4 bytes per chunk index.
            pInputStream.Seek((uint)(stcoFileOffset) + (2U + stsc_first_chunk) * 4, SeekOrigin.Begin);
            frameChunkOffset = Utilities.ReadULong(pInputStream);

            if (pSTSZSizes == null || ulFrameNum >= pSTSZSizes.Length || stsc_run_off > pSTSZSizes.Length)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_DATA_NOT_FOUND);

            frameInfo.frameSize = pSTSZSizes[ulFrameNum];

            // Sum sizes from the beginning of a chunk to the given sample to determine offset
            for (uint i = stsc_run_first; i < stsc_run_off; i++)
            {
                frameChunkOffset += pSTSZSizes[i];
            }

            frameInfo.timeStamp = CalcAudioTimeStamp(curTimeStamp);
            frameInfo.frameOffset = frameChunkOffset;
            frameInfo.frameAccess = pTrackInfo.trackFlags;

            // A text sample begins with a 16-bit length. frameSize becomes that length plus 1 and
            // frameOffset moves past the 2-byte prefix; for example, a length of 11 gives
            // frameSize 12.
            if (ulFrameType.m_tag == TAG.AUD_TEXT_DATA.m_tag)
            {
                pInputStream.Seek(frameChunkOffset, SeekOrigin.Begin);
                videoFrameSize = Utilities.ReadUShort(pInputStream);

                frameInfo.frameSize = videoFrameSize + 1u;
                frameInfo.frameOffset += 2;
            }

            pInputStream.Seek(stblHead, SeekOrigin.Begin);

            return frameInfo;
        }
        #endregion

        /// <summary>
        /// Converts a count of m_ulSampleDuration-sized frames to milliseconds as frames * duration
        /// * 1000 / timescale. The product is formed in 64 bits so it cannot overflow, and the
        /// result is truncated to 32 bits. m_ulTimeScale must be non-zero.
        /// </summary>
        protected uint CalcAudioTimeStamp(uint ulFrameNumber)
        {
            // Convert to uint64 and force truncation to 32-bits
            uint ulTimeStampMS = (uint)((ulong)ulFrameNumber * (ulong)m_ulSampleDuration * 1000 / (ulong)m_ulTimeScale);
            return ulTimeStampMS;
        }

        /// <summary>
        /// Scans sibling atoms in searchAtom's range for atomType. An atom smaller than 8 bytes or
        /// one reaching past endData stops the scan. On success foundAtom is the match's payload
        /// range. On failure it runs from the search start to the offset where the scan stopped;
        /// for example, a range 100..200 with one 60-byte atom and then a 50-byte one yields
        /// 100..160.
        /// </summary>
        bool SearchForAtom(Stream pBMFile, ref AtomInfo searchAtom, out AtomInfo foundAtom,
            uint atomType)
        {
            uint searchOffset;
            uint curAtomSize;
            uint curAtomType;

            for (searchOffset = searchAtom.startData; searchOffset < searchAtom.endData; searchOffset += curAtomSize)
            {
                pBMFile.Seek(searchOffset, SeekOrigin.Begin);
                CAtom.ReadAtomHeader(pBMFile, out curAtomSize, out curAtomType);

                if (curAtomSize < 8 || curAtomSize > searchAtom.endData - searchOffset)
                {
                    break;
                }

                // AtomType is our searchFor value, and we have found the atom! 
                if (curAtomType == atomType)
                {
                    foundAtom.startData = (uint)pBMFile.Position;
                    foundAtom.endData = foundAtom.startData + curAtomSize - 8;
                    return true;
                }
            }

            foundAtom.startData = searchAtom.startData;
            foundAtom.endData = searchOffset;
            return false;
        }

        /// <summary>
        /// Only drops the reference to the stream. The stream is not disposed here, so whoever
        /// opened it still owns it.
        /// </summary>
        public override void Close()
        {
            // Check if the file has been created (i.e. is not null)
            if (m_pFile != null)
            {
                m_pFile = null;
            }

        }

        /// <summary>
        /// Keeps the stream as m_pFile and walks the top-level atoms until mdat. Atoms after mdat
        /// are not visited, so moov's mvhd and udta are read here only when moov comes before mdat.
        /// InitDefaultAnchorTrack then searches for moov on its own.
        /// </summary>
        public override void Open(Stream pInputStream)
        {
            m_pFile = pInputStream;

            pInputStream.Seek(0, SeekOrigin.Begin);
            while (true)
            {
                var atom = CAtom.ReadAtom(pInputStream);
                if (atom.CompareAtomType("ftyp"))
                {
                    atom.Read(pInputStream, this);
                    m_minorVersion = ((CftypAtom)atom).GetVersion();
                }
                else if (atom.CompareAtomType("moov"))
                {
                    var pData = pInputStream.Position;
                    var pMvhd = (CmvhdAtom)CAtom.SeekAtom(pInputStream, pData, pData + atom.GetSize(), "mvhd");
                    pMvhd.Read(pInputStream, this);
                    // udta is searched after mvhd, starting at an offset advanced by mvhd's size.
                    var pUdta = (CudtaAtom)CAtom.SeekAtom(pInputStream, pData + pMvhd.GetSize(), pData + atom.GetSize(), "udta");
                    if (pUdta != null)
                    {
                        pUdta.Read(pInputStream, this);
                    }
                }
                else if (atom.CompareAtomType("mdat"))
                {
                    // The position is just past mdat's 8-byte header, so this is mdat's start plus
                    // its size; for example, mdat at 4992 with size 1,000,008 gives 1,005,000.
                    // FullyDownloaded compares the stream length against this value.
                    m_lTotalFileSize = pInputStream.Position + atom.GetSize() - sizeof(uint) - sizeof(uint);
                    break;
                }
                else
                {
                    // Other atoms are skipped by their size minus the 8-byte header already read.
                    long offset = atom.GetSize() - sizeof(uint) - sizeof(uint);
                    pInputStream.Seek(offset, SeekOrigin.Current);
                }
            }

            InitDefaultAnchorTrack(pInputStream);
        }

        /// <summary>
        /// Builds a 7-byte ADTS header: the sync bits, the protection-absent bit set, a two-bit
        /// profile of objectType - 1, the frequency index, the three-bit channel configuration
        /// split across bytes 2 and 3, and buffer fullness 0x7FF. For example, objectType 2,
        /// frequencyIndex 7 and channelConfig 2 give FF F9 5C 80 00 1F FC. The frame-length bits in
        /// bytes 3 to 5 are left zero here.
        /// </summary>
        public static void FillADTSHeader(out byte[] ADTSHeader, uint objectType, uint frequencyIndex, uint channelConfig)
        {
            byte adtsHeaderId               = 1;
            byte adtsHeaderLayer            = 0;
            byte adtsHeaderIdProtectionAbsent= 1;
            byte adtsHeaderIdPrivateBit     = 0;
            byte adtsHeaderBChannelConfig1  = 0;
            byte adtsHeaderBChannelConfig0  = 0;

            ushort adtsHeaderIDCopyright    = 0;
		    byte adtsHeaderCopyright        = 0;
            ushort adtsHeaderBufferFullness = 0x7FF;
		    byte adtsHeaderRawDataBlocksMinusOne  = 0;

            ADTSHeader = new byte[ADTS_HEADER_LENGTH];

            // Fill in ADTS data
            ADTSHeader[0] = 0xFF;
            ADTSHeader[1] = 0xF0;
            ADTSHeader[1] |= (byte)(adtsHeaderId << 3);
            ADTSHeader[1] |= (byte)(adtsHeaderLayer << 1);
            ADTSHeader[1] |= adtsHeaderIdProtectionAbsent;

            ADTSHeader[2]   = (byte)(((byte)objectType - 1) << 6);
            ADTSHeader[2]  |= (byte)(frequencyIndex << 2);
            ADTSHeader[2]  |= (byte)(adtsHeaderIdPrivateBit << 1);
            ADTSHeader[2]  |= (byte)(((byte)channelConfig & 0x04) >> 2);

            ADTSHeader[3]   = (byte)(((byte)channelConfig & 0x03) << 6);
            ADTSHeader[3]  |= (byte)(adtsHeaderBChannelConfig1 << 5);
            ADTSHeader[3]  |= (byte)(adtsHeaderBChannelConfig0 << 4);
            ADTSHeader[3]  |= (byte)(adtsHeaderIDCopyright << 3);
            ADTSHeader[3]  |= (byte)(adtsHeaderCopyright << 2);

            ADTSHeader[5]  |= (byte)((adtsHeaderBufferFullness >> 6) & 0x1F);
            ADTSHeader[6]  |= (byte)((adtsHeaderBufferFullness & 0x3F) << 2);
            ADTSHeader[6]  |= adtsHeaderRawDataBlocksMinusOne;
        }

        /// <summary>
        /// Each string property returns GetTextMetadata for its tag, and so gives null when the tag
        /// is not found.
        /// </summary>
        public override string Title
        {
            get
            {
                return  GetTextMetadata(CMetadata.AUD_TAG_TITLE);
            }
        }

        public override string ShortTitle
        {
            get
            {
                return  GetTextMetadata(CMetadata.AUD_TAG_SHORT_TITLE);                
            }
        }

        public override string Author
        {
            get
            {
                return  GetTextMetadata(CMetadata.AUD_TAG_AUTHOR);
            }
        }

        public override string Narrator
        {
            get
            {
                return GetTextMetadata(CMetadata.AUD_TAG_NARRATOR);                
            }
        }

        public override string Provider
        {
            get
            {
                return GetTextMetadata(CMetadata.AUD_TAG_PROVIDER);                
            }
        }

        public override string Copyright
        {
            get
            {
                return  GetTextMetadata(CMetadata.AUD_TAG_COPYRIGHT);
            }
        }

        public override string Descripion
        {
            get
            {
                return  GetTextMetadata(CMetadata.AUD_TAG_LONG_DESCRIPTION);
            }
        }

        public override string ShortDescripion
        {
            get
            {
                return  GetTextMetadata(CMetadata.AUD_TAG_SHORT_DESCRIPTION);
            }
        }

        public override string ParentShortTitle
        {
            get
            {
                return GetTextMetadata(CMetadata.AUD_TAG_PARENT_SHORT_TITLE);
            }
        }

        public override string ParentTitle
        {
            get
            {
                return GetTextMetadata(CMetadata.AUD_TAG_PARENT_TITLE);
            }
        }

        public override string ProductID
        {
            get
            {
                return GetTextMetadata(CMetadata.AUD_TAG_PRODUCT_ID);
            }
        }

        public override string ParentProductID
        {
            get
            {
                return GetTextMetadata(CMetadata.AUD_TAG_PARENT_PRODUCT_ID);
            }
        }

        /// <summary>
        /// Uses the version text, or "1" when it is empty or its lookup throws, and prefixes it
        /// with the AACR value and a colon when that is present; for example, AACR "X" and version
        /// "2" give "X:2".
        /// </summary>
        public override string GUID
        {
            get
            {
                string GUIDText;
                try
                {
                    string Version = GetTextMetadata(CMetadata.AUD_TAG_VERSION);
                    if(!string.IsNullOrEmpty(Version))
                    {
                        GUIDText = Version;
                    }
                    else
                    {
                        GUIDText = "1";
                    }
                }
                catch (Exception)
                {
                    GUIDText = "1";
                }

                try
                {
                    string AACR   = GetTextMetadata(CMetadata.AUD_TAG_AACR);
                    if (!string.IsNullOrEmpty(AACR))
                    {
                        GUIDText = AACR + ":" + GUIDText;
                    }
                }
                catch (Exception)
                {
                }

                return GUIDText;
            }
        }

        public override string Version
        {
            get
            {
                return GetTextMetadata(CMetadata.AUD_TAG_VERSION);
            }
        }

        public override string Type
        {
            get
            {
                return GetTextMetadata(CMetadata.AUD_TAG_TYPE);
            }
        }

        public override string ASIN
        {
            get
            {
                return GetTextMetadata(CMetadata.AUD_TAG_ASIN);
            }
        }

        /// <summary>
        /// The tag must hold a year as a bare integer, which becomes 1 January of that year. A
        /// missing tag throws NotImplementedException, and non-numeric text makes Convert.ToInt32
        /// throw.
        /// </summary>
        public override DateTime PublishedDate
        {
            get
            {
                string Text = GetTextMetadata(CMetadata.AUD_TAG_PUBLISH_DATE);
                if (Text == null)
                    throw new NotImplementedException();

                return new DateTime(Convert.ToInt32(Text), 1, 1);
            }
        }

        public override bool FullyDownloaded
        {
            get {

                // See if this ITunesMetadata was created on an m_pFile or a buffer.
                    
                if ( m_lTotalFileSize == -1)
                    return false;

                return m_pFile.Length >= m_lTotalFileSize;
            }
        }

        public override string CDEFormat
        {
            get
            {
                var SampleRate = this.SampleRate;
                var AudioChans = this.AudioChannels;
                // Integer division rounds the bitrate down to a whole thousand; for example,
                // 64,800 becomes 64,000. Only the four listed combinations of rate, channels and
                // bitrate return a code, and anything else gives null.
                var AvgBitrate = this.AvgBitrate / 1000 * 1000;
                if (SampleRate == 22050)
                {
                    if (AudioChans == 1) return "AAX_22_32";  // AAAC
                    if (AudioChans == 2) return "AAX_22";  //AAXC
                }
                else if (SampleRate == 44100)
                {
                    if (AvgBitrate == 64000) return "AAX_44_64";    // "AAAC
                    if (AvgBitrate == 128000) return "AAX_44"; // AAXC
                }

                return null;
            }
        }


        /// <summary>
        /// Finds the tag's offset, length and type through CMetadata.GetMetadataByNameMPEG4, then
        /// decodes text as UTF-8, a number as one ReadULong value, or wraps binary data by stream,
        /// offset and length without reading it. It returns null when the tag is missing, the type
        /// is not defined in Metadata.TYPE or the read throws. A defined type outside those three
        /// also gives null.
        /// </summary>
        public Metadata GetMetadata(TAG szNameTag)
        {
            uint locale = 0;
            uint fileOffset = 0;
            uint foundType = 0;
            uint metaLength = 0;
            Metadata metadata = null;

            if (CMetadata.GetMetadataByNameMPEG4(this, szNameTag, ref locale, ref foundType, ref fileOffset, ref metaLength) == false)
                return null;

            m_pFile.Seek(fileOffset, SeekOrigin.Begin);

            if (!Enum.IsDefined(typeof(Metadata.TYPE), (int)foundType))
            {
                Debug.WriteLine("GetMetadata: unknown type " + foundType);
                return null;
            }

            var type = (Metadata.TYPE)foundType;
            // create new
            if (Metadata.TYPE.AUD_METADATA_TYPE_TEXT.Equals(type))
            {
                var buf = new byte[metaLength];
                try
                {
                    Utilities.ReadFully(m_pFile, buf, 0, (int)metaLength);
                }
                catch (Exception)
                {
                    return null;
                }

                metadata = new TextMetadata(System.Text.Encoding.UTF8.GetString(buf));
            }
            else if (Metadata.TYPE.AUD_METADATA_TYPE_NUMBER.Equals(type)) // number
            {
                try {
                    metadata = new NumberMetadata(Utilities.ReadULong(m_pFile));
                }
                catch (Exception)
                {
                    return null;
                }
            }
            else if (Metadata.TYPE.AUD_METADATA_TYPE_BINARY.Equals(type)) // binary
            {
                metadata = new BinaryMetadata(m_pFile, fileOffset, metaLength);
            }


            return metadata;
        }

        /// <summary>
        /// Returns null when GetMetadata finds nothing; otherwise it returns the text the metadata
        /// object gives.
        /// </summary>
        public string GetTextMetadata(TAG tag)
        {
            var md = GetMetadata(tag);
            if (md == null) return null;
            return md.getTextMetadata();
        }
    }
}
