using System;
using System.Diagnostics;
using System.IO;

namespace Evtalor.AAXSDKNet
{
  /*
   Evtalor AAX support for AudioInformation files.
  */
  internal class CEvtalorAudioFile : CEvtalorDRMFile
  {
    /// <summary>
    /// Values are distinct powers of two, so several reasons can be combined in one flag word.
    /// </summary>
    public enum PLAYBACK_POS_SAVING_REASON
    {
      PLAYPOS_SAVE_ON_CLOSE = 1,
      PLAYPOS_SAVE_ON_SEEK = 2,
      PLAYPOS_SAVE_PERIODIC = 4,
      PLAYPOS_SAVE_PLAYTHROUGH = 8
    };
    /// <summary>
    /// These three fields cache how far ByteOffsetToSampleIndexMPEG4 has scanned: the furthest
    /// chunk index, byte offset and sample count reached so far. Forward lookups resume from there,
    /// and a lookup at a smaller byte offset resets all three to zero.
    /// </summary>
    private uint m_MaxAvailChunkIndex = 0;
    private uint m_MaxAvailByteOffset = 0;
    private uint m_MaxAvailSample = 0;
    /// <summary>
    /// When true, every frame returned by ReadNextAudioFrame is prefixed with a generated ADTS
    /// header.
    /// </summary>
    protected bool m_ADTSHeaders = true;
    // constructor for CEvtalorAudioFile class
    public CEvtalorAudioFile()
    {
    }
    /*
     * Return, among other things, the sizes of audio samples.
     * Sum values in the sample size table for the specified
     * range of samples.
     *
     * Note that in the default case of all audio samples having the same
     * size, will return NULL for the array of individual sample sizes
     * and the *ulTotalSize will be equal to the number of samples requested,
     * which is also okay as we're supposed to use that value to compute the
     * total chunk size.
     */
    private void GetSamplesSizes(uint ulFirstSample,
                                uint cSamples,
                                ref uint[] pSampleSizes,
                                ref uint ulSamplesReturned,
                                ref uint ulTotalSize)
    {
      // ulSamplesReturned is only ever incremented here, never reset, so it also serves as the
      // write index into pSampleSizes. Callers must pass 0 and an array of at least cSamples
      // entries. Each size table entry is 4 bytes.
      ulTotalSize = 0;

      //preserve current file pos so when we finish we can put it back
      uint ulCurPos = (uint)m_pFile.Position;
      // Seek to the beginning of the sample sizes table.
      m_pFile.Seek(m_ulStszTableOffset + (ulFirstSample * sizeof(uint)), SeekOrigin.Begin);

      // Loop to the end of the stored sizes or until all samples were
      // accounted for.
      // Make sure pulSamplesReturned is always set to the amount of samples
      // being returned, which is the number we're asked to return, but may be
      // a lot less than number of samples we have size info for if user requests
      // 3 samples and then asks for 3 more samples and then asks for 3 more etc etc
      // The cost of all these seek calls is as we supose it to be.  If a frame has
      // variable size then we're going to do a few seeks sucessivley to read again.
      // Oh well, its the trade we must make for not doing unappreciated readaheads.

      uint ulEndSample = Math.Min(m_cStszEntries, ulFirstSample + cSamples);
      // Samples at or past m_cStszEntries have no table entry and take m_ulDefaultSampleSize
      // instead. Example: with 10 entries, first sample 8 and count 4, samples 8 and 9 are read
      // from the table and samples 10 and 11 each add the default size.
      uint ulSampleIndex;
      for (ulSampleIndex = ulFirstSample; ulSampleIndex < ulEndSample; ulSampleIndex++)
      {
        uint ulSampleSize = Utilities.ReadULong(m_pFile);
        if (pSampleSizes != null)
          pSampleSizes[ulSamplesReturned] = ulSampleSize;
        ulSamplesReturned++;
        ulTotalSize += ulSampleSize;
      }

      // We have a default size and we've gone as far as we can.
      // At this point we know that there are no more variable size samples to
      // be read.  Know that there won't be an attempt to seek beyond
      // the end of the file (that would occur if the next table weren't here
      // and we kept trying to read).  So now simply increase our size tally
      // by size of the default size as many time as we want.
      while (ulSampleIndex < ulFirstSample + cSamples)
      {
        if (pSampleSizes != null)
          pSampleSizes[ulSamplesReturned] = m_ulDefaultSampleSize;
        ulSamplesReturned++;
        ulTotalSize += m_ulDefaultSampleSize;
        ulSampleIndex++;
      }
      m_pFile.Seek(ulCurPos, SeekOrigin.Begin); //leave the file position how we found it.
    }
    /*
     * Fill ADTS header.
     */
    private void GetADTSHeader(UInt16 frame_len, ref byte[] ADTSHeader, Int32 offset)
    {
      // The template is copied first and the length bits are then ORed into it, so those bits must
      // be clear in m_ADTSHeader.
      Buffer.BlockCopy(m_ADTSHeader, 0, ADTSHeader, offset, ADTS_HEADER_LENGTH);
      // The ADTS frame length counts the header as well as the payload.
      frame_len += ADTS_HEADER_LENGTH;

        // The 13-bit length is split across three bytes. Bits 11-12 go to the low two bits of byte
        // 3, bits 3-10 fill byte 4, and bits 0-2 go to the top three bits of byte 5. Example: a
        // total of 379 (0x17B) adds 0 to byte 3, 0x2F to byte 4 and 0x60 to byte 5.
        ADTSHeader[3 + offset] |= (byte)((frame_len >> 11) & 0x3);
        ADTSHeader[4 + offset] |= (byte)((frame_len >> 3) & 0xFF);
        ADTSHeader[5 + offset] |= (byte)((frame_len & 0x7) << 5);
    }

    /*
    * Update ADTS header.
    */
    private void UpdateFrameInfo()
    {
      // This runs after m_ulCurSampleInChunk has been advanced, so it indexes the new frame.
      uint ulFrameIndex = m_ulCurSampleInChunk;

        m_thisFrame.frameNumber++;
        // The offset must advance by the previous frame's size before frameSize is replaced with
        // the new one. Without a size list, the size stays unchanged.
        m_thisFrame.frameOffset += m_thisFrame.frameSize;
        uint offset;
        if (m_thisChunk.frameSizeList != null)
        {
          offset = ulFrameIndex;
          m_thisFrame.frameSize = m_thisChunk.frameSizeList[offset];
        }
        m_thisFrame.timeStamp = CalcAudioTimeStamp(m_thisFrame.frameNumber);
    }

    /*
    * MAKE_LONG
    * Convert 4 characters to 32 bit unsigned integer.
    */
    private uint MAKE_LONG(byte[] p, int offset)
    {
      // Big-endian: the first byte is the most significant. Example: bytes 00 00 01 02 give 258.
      return ((uint)(p[0 + offset] & 0xff) << 24) &  0xFF000000 |
             ((uint)(p[1 + offset] & 0xff) << 16) &  0x00FF0000 |
             ((uint)(p[2 + offset] & 0xff) << 8 ) &  0x0000FF00 |
             ((uint)(p[3 + offset] & 0xff)      ) &  0x000000FF;
    }

    /*
    * ReadNextChunkHeader
    * Get sub chunk chunk type, chunk size
    */
    private void ReadNextChunkHeader()
    {
      Stream stream = m_pFile;
      // chunkOffset marks the first byte after a chunk's header and frame size list, so adding
      // chunkSize gives the start of the next chunk header.
      long n64NewPos = m_thisChunk.chunkOffset + m_thisChunk.chunkSize;
      uint frameSizeTotal, i;

      // This is set before any read, so if this method throws, the frame is not taken for audio
      // and the callers' loops keep skipping.
      m_thisFrame.frameType = TAG.AUD_UNKNOWN_DATA.m_tag;

      // Seek to the begining of this sub chunk.
      if (n64NewPos != m_pFile.Position)
      {
        m_pFile.Seek(n64NewPos, SeekOrigin.Begin);
      }

      // The fixed header is seven big-endian 32-bit fields: header size, type, timestamp, frame
      // number, track number, data size and frame count.
      byte[] buffer = new byte[28]; //should have 28 bytes of read data (needed for 32 bit os only, if we had 64 bit we could read the structure directly, or we could use use BitConverter for accuracy in little endian formatting.
      stream.Read(buffer,0,28);
      m_thisChunk.headerSize = MAKE_LONG(buffer,0);
      m_thisChunk.chunkType = MAKE_LONG(buffer, 4);
      m_thisChunk.timeStamp = MAKE_LONG(buffer, 8);
      m_thisChunk.frameNumber = MAKE_LONG(buffer, 12);
      m_thisChunk.trackNumber = MAKE_LONG(buffer, 16);
      m_thisChunk.chunkSize = MAKE_LONG(buffer, 20);
      // The count is checked before anything is allocated. It must keep frameCount * 4 within int
      // range and must not exceed what the rest of the stream could hold, so a corrupt count is
      // rejected instead of causing a huge allocation.
      m_thisChunk.frameCount = MAKE_LONG(buffer, 24);

      // The frame size list must fit in the remainder of the file.
      if (m_thisChunk.frameCount > int.MaxValue / sizeof(uint) ||
          m_thisChunk.frameCount > (stream.Length - stream.Position) / sizeof(uint))
      {
        buffer = null;
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);
      }

      // The header size counts the seven fixed fields plus one 4-byte entry per frame. For
      // example, 3 frames require a header size of 40.
      if ((long)m_thisChunk.headerSize != sizeof(uint) * (7L + m_thisChunk.frameCount))
      {
        buffer = null;
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);
      }
      m_ulCurSampleInChunk = 0;
      m_cSamplesInCurChunk = m_thisChunk.frameCount;

      // Release the previous buffer and allocate a new one to read the new
      // chunk information.
      if (m_thisChunk.frameCount != 0)
      {
          m_thisChunk.frameSizeList = new uint[m_thisChunk.frameCount];
        buffer = Utilities.Realloc(buffer, (int)(m_thisChunk.frameCount) * 4);

        frameSizeTotal = 0;

        stream.Read(buffer,0, (int)m_thisChunk.frameCount * 4);

        for (i = 0; i < m_thisChunk.frameCount; i++)
        {
          m_thisChunk.frameSizeList[i] = MAKE_LONG(buffer,(int)(i * sizeof(uint)));
          frameSizeTotal += m_thisChunk.frameSizeList[i];
        }

        // The frame sizes must sum exactly to the chunk's data size, or the chunk is rejected as
        // bad format.
        if (frameSizeTotal != m_thisChunk.chunkSize)
        {
          buffer = null;
          throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);
        }
      }
      buffer = null;
      // From here chunkOffset points at the chunk's data, the same meaning InitAudioFrameInfo
      // gives to the chunk offset table value.
      m_thisChunk.chunkOffset = (uint)stream.Position;
      if (m_thisChunk.frameCount != 0)
      {
        m_thisFrame.frameOffset = m_thisChunk.chunkOffset;
        m_thisFrame.frameSize = m_thisChunk.frameSizeList[0];
      }
      else
      {
        m_thisFrame.frameOffset = 0;
        // A chunk without a frame list is treated as one frame covering the whole data size, with
        // a frame offset of 0.
        m_thisFrame.frameSize = m_thisChunk.chunkSize;
      }

      // OK, let's fill in the m_thisFrame structure.

      m_thisFrame.frameType = m_thisChunk.chunkType;
      m_thisFrame.frameNumber = m_thisChunk.frameNumber;
      m_thisFrame.frameAccess = 0;
      m_thisFrame.timeStamp = m_thisChunk.timeStamp;



      // The track number decides the frame's access flags. For the audio track, the timestamp is
      // recomputed from the frame number instead of taken from the header.
      if ((m_AudioTrackInfo != null) && (m_thisChunk.trackNumber == m_AudioTrackInfo.trackID))
      {
        m_thisFrame.frameAccess = m_AudioTrackInfo.trackFlags;
        m_thisFrame.timeStamp = CalcAudioTimeStamp(m_thisFrame.frameNumber);
      }
      else if ((m_ImageTrackInfo != null) && (m_thisChunk.trackNumber == m_ImageTrackInfo[0].trackID))
      {
        m_thisFrame.frameAccess = m_ImageTrackInfo[0].trackFlags;
        if ((m_thisFrame.frameAccess & 0x00000010) == 0x00000010)
        {
          m_thisFrame.frameNumber--;
        }
      }
      else if ((m_TextTrackInfo != null) && (m_thisChunk.trackNumber == m_TextTrackInfo.trackID))
          m_thisFrame.frameAccess = m_TextTrackInfo.trackFlags;
      else if ((m_LinkTrackInfo != null) && (m_thisChunk.trackNumber == m_LinkTrackInfo.trackID))
        m_thisFrame.frameAccess = m_LinkTrackInfo.trackFlags;
      else
        m_thisFrame.frameType = TAG.AUD_UNKNOWN_DATA.m_tag; // for other data types that are not implemented yet,

      /*
      * For audio type frames - don't load frame data, will be read in Get*Data().
      */
    }

    /* Read next audio frame from the chunk */
    private int ReadNextAudioFrame(ref  byte[] pBuf)
    {
      var stream = m_pFile;
      int  byteOffsetIntoBufferToCopyAudioData =0;

      if (stream == null)
      {
        System.Diagnostics.Debug.WriteLine("ReadNextAudioFrame: stream is null");
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_READ_FAIL);
      }

      // Chunk headers are read until an audio chunk is current. A failed header read is recovered
      // by rebuilding the position from the sample tables at the current sample, which sets the
      // chunk type from the audio track.
      while (m_thisChunk.chunkType != m_ulAudioType)
      {
        try
        {
          // This will load chunk headers, audio data will be read later
          ReadNextChunkHeader();
        }
        catch (AAXSDKException)
        {
            // Set up so that we can return an accurate sample as the next frame.
                SeekToFrameMPEG4(m_ulCurSample);
        }
      }

      // The frame must lie within the file.
      if (m_thisFrame.frameSize > int.MaxValue - ADTS_HEADER_LENGTH ||
          (long)m_thisFrame.frameOffset + m_thisFrame.frameSize > stream.Length)
      {
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);
      }

      // Read data, check that buffer contains enough room,
      // if not, realloc.
      int nBytesToCopyIntoDestinationBuffer = (int)(m_ADTSHeaders ? (m_thisFrame.frameSize + ADTS_HEADER_LENGTH) : m_thisFrame.frameSize);
      // The size limit checked above keeps the int casts here from overflowing. pBuf is replaced
      // only when it is too small, so it may be longer than the data; callers must use the
      // returned length and take the array back through ref.
      if (pBuf.Length < nBytesToCopyIntoDestinationBuffer)
        pBuf = new byte[nBytesToCopyIntoDestinationBuffer];
      // except that if we make a change to pBuf, we must pass it back!

      if (m_ADTSHeaders == true)
      {
        // The cast passes only the low 16 bits of frameSize. The header goes at offset 0 and the
        // audio follows it.
        GetADTSHeader((ushort)m_thisFrame.frameSize, ref pBuf, 0);
        byteOffsetIntoBufferToCopyAudioData = ADTS_HEADER_LENGTH;
      }

      // Seek to proper location and read data into memory
      if (m_thisFrame.frameOffset != (uint)stream.Position)
      {
        stream.Seek((long)m_thisFrame.frameOffset, SeekOrigin.Begin);
      }
      // Exactly frameSize bytes are read, placed right after the header if there is one.
      Utilities.ReadFully(m_pFile, pBuf, byteOffsetIntoBufferToCopyAudioData, (int)m_thisFrame.frameSize);


      // If audio is encrypted, decrypt (dangerously destructive for user buffer, bu no choice, after this we will copy whole buffer to user).
      if ((m_thisFrame.frameAccess & 0x00002000) == 0x00002000)
      {
        // Bit 0x2000 of the access flags marks encrypted frames. Only the frame bytes are
        // decrypted in place, never the generated header.
        OAAAESDecrypt(ref pBuf, byteOffsetIntoBufferToCopyAudioData, (int)m_thisFrame.frameSize);
      }

      byteOffsetIntoBufferToCopyAudioData += ((int)m_thisFrame.frameSize);
      // The returned count includes the header when one was written.
      return byteOffsetIntoBufferToCopyAudioData;
    }

    /* Skip to the end of the current frame */
    private void SkipNextFrameMPEG4()
    {
      // A non-audio frame is left by reading the next chunk header. An audio frame is left by
      // advancing the sample counters, the same way GetEncodedAudioMPEG4 does.
      if (m_thisFrame.frameType != m_ulAudioType)
      {
        if (m_ulCurChunk >= m_cChunks)
        {
          throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_AUDIO_END_OF_FILE_REACHED);
        }

        try
        {
          // Get next chunk header
          ReadNextChunkHeader();
        }
        catch (AAXSDKException)
        {
          // set up file so it points to a valid chunk.
          m_ulCurSample++;
          // set up to handle being called again.
            SeekToFrameMPEG4(m_ulCurSample);
        }
      }// done process chunk that isn't audio
      else
      {
        //what happens when the next chunk is not audio (image or some other non audio type?  Do we need to handle that
        //when audio frames are repeated?  Or just not support that?
        //Answer is read the next chunk to determine the frametype:
        //If the type is audio, then simply check that this file pointer isn;t at the end of the audio file's frames range,
        //otherwise read the next chunks until the audio file is reached or we're at the end of the file, and return an eof errors is that's the case.
        m_ulCurSample++;
        m_ulCurSampleInChunk++;

        // Update the data in the frame structure if we are not crossing a chunk
        // boundary.
        if (m_ulCurSampleInChunk < m_cSamplesInCurChunk)
          UpdateFrameInfo();
        else
        {
          m_ulCurSampleInChunk = 0;
          m_ulCurChunk++;
          // Read the next chunk in if there are more left
          if (m_ulCurChunk < m_cChunks)
          {
            try
            {
              ReadNextChunkHeader();
            }
            catch (AAXSDKException)
            {
                SeekToFrameMPEG4(m_ulCurSample);
            }
          }
        }
      }
    }

    private uint GetChunkOffset(uint ulChunk)
    {

      uint curPos;
      uint chunkOffset = 0;

      // preserve current file pos so when we finish we can put it back
      curPos = (uint)m_pFile.Position;

      // Each chunk offset table entry is 4 bytes. The stream position is restored afterwards, so
      // the audio read position does not change.
      m_pFile.Seek(m_ulStcoTableOffset + (ulChunk * sizeof(uint)), SeekOrigin.Begin);

      chunkOffset = Utilities.ReadULong(m_pFile);

      m_pFile.Seek(curPos, SeekOrigin.Begin);

      return chunkOffset;
    }

    /* Fill frame info structure with info about the audio data frame */
    private void InitAudioFrameInfo(uint ulChunkOffset)
    {
      // This rebuilds chunk and frame state from the sample tables, not from the chunk header on
      // disk. It expects m_ulCurSample, m_ulCurSampleInChunk and m_cSamplesInCurChunk to be set
      // already.
      uint cFrameSizes = 0;

      /*
      * Compute and fill in m_thisFrame with the type and position of the frame. We will read the chunk header
      * and data portion later if/when the user asks us to provide audio
      * or other data (with GetEncodeAudio or other Get*Data).
      */

      // Reset the type so that the first thing we try to do is a chunk header
      // read.  That way, if we have no frame sizes, things still work
      m_thisFrame.frameType = m_thisChunk.chunkType = TAG.AUD_UNKNOWN_DATA.m_tag;

      // A zero time scale is rejected as bad format before any timestamp is computed.
      if (m_ulTimeScale == 0)
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);

      if (m_thisChunk.frameSizeList != null)
      {
        m_thisChunk.frameSizeList = null;
      }

      // We have an audio track so just use the info's that we already have
      m_thisChunk.trackNumber = m_AudioTrackInfo.trackID;
      // A track ID of 0 leaves chunkType unknown, so the frame built below is not taken for audio.
      if (m_thisChunk.trackNumber != 0)
        m_thisChunk.chunkType = m_AudioTrackInfo.trackType;

      m_thisChunk.chunkSize = 0;
      // Compute other AA data that we don't really need.
      // These values is not needed for the Split and Combine operations,
      // but might needed for the Trust and Security API.
      m_thisChunk.frameNumber = m_ulCurSample - m_ulCurSampleInChunk;
      // frameNumber is the chunk's first sample: the current sample less its index within the
      // chunk.
      m_thisChunk.timeStamp = CalcAudioTimeStamp(m_thisChunk.frameNumber);
      m_thisChunk.frameCount = m_cSamplesInCurChunk;
      // This mirrors the on-disk rule checked in ReadNextChunkHeader: seven fields plus 4 bytes
      // per frame.
      m_thisChunk.headerSize = (uint)sizeof(uint) * (7u + m_thisChunk.frameCount);


      // The table offset is taken as the start of the frame data, so chunkOffset + chunkSize lands
      // on the next chunk header that ReadNextChunkHeader expects.
      m_thisChunk.chunkOffset = ulChunkOffset;

      if (m_thisChunk.frameCount != 0)
      {
          m_thisChunk.frameSizeList = new uint[m_thisChunk.frameCount]; 
      }

      // Now do the things that are more important because they define how big
      // the audio chunk is and the individual frame sizes.

      if (m_thisChunk.frameCount != 0)
      {
        // cFrameSizes starts at 0, as GetSamplesSizes requires. chunkSize receives the sum of the
        // chunk's sample sizes.
        GetSamplesSizes(
          m_thisChunk.frameNumber,
          m_thisChunk.frameCount,
          ref m_thisChunk.frameSizeList,
          ref cFrameSizes,
          ref m_thisChunk.chunkSize);
      }

      // Fill in the rest of the m_thisChunk structure's fields.  Note that the
      // chunkType won't actually be used for audio files.

      if (m_thisChunk.frameCount != 0)
      {
        long curSampleInChunk = m_ulCurSampleInChunk;

        // OK, let's fill in the m_thisFrame structure.

        m_thisFrame.frameType = m_thisChunk.chunkType;
        m_thisFrame.frameNumber = m_ulCurSample;
        m_thisFrame.timeStamp = CalcAudioTimeStamp(m_thisFrame.frameNumber);
        m_thisFrame.frameSize = m_thisChunk.frameSizeList[curSampleInChunk];
        m_thisFrame.frameOffset = ulChunkOffset;
        m_thisFrame.frameAccess = m_AudioTrackInfo.trackFlags;

        // The frame offset is the chunk offset plus the sizes of all earlier frames in the chunk.
        // Example: sizes 100, 120 and 90 with the current frame at index 2 give chunk offset +
        // 220.
        while ((curSampleInChunk -= 1) >= 0)
          m_thisFrame.frameOffset += m_thisChunk.frameSizeList[curSampleInChunk];
      }
    }

    /* Seek to offset from the beginning of the file */
    private void SeekToFrameMPEG4(uint ulSampleIndex)
    {
      Stream stream = m_pFile; 
      uint ulFirstChunk = 0;
      uint ulOffset = 0;
      uint ulSampleOffset = 0;
      if (m_pFile == null)
      {
        Debug.WriteLine("SeekToFrameMPEG4(" + ulSampleIndex + "): file stream is null");
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_SEEK_FAIL);
      }

      // Each sample-to-chunk entry holds first chunk, samples per chunk and description index, 4
      // bytes each. The first entry's first chunk is read before the loop, and each pass reads the
      // next entry's first chunk to find where the current run ends.
      m_pFile.Seek(m_ulStscTableOffset, SeekOrigin.Begin);
      ulFirstChunk = Utilities.ReadULong(stream);
      for (uint i = 0; i < m_cStscEntries; i++)
      {
        // ulSamplesInSubsets holds the number of chunks in the run: the difference between
        // consecutive first-chunk numbers. Chunk numbers in the table are 1-based, so the last run
        // is closed at m_cChunks + 1.
        uint ulSamplesInSubsets;

        // Read in the chunk run.
        CstscAtom.STSC_ENTRY entry;
        entry.ulFirstChunk = ulFirstChunk;
        entry.ulSamplesPerChunk = Utilities.ReadULong(stream);
        entry.ulSampleDescriptionIndex = Utilities.ReadULong(stream);

        // Get the first chunk of the next run to compute the number of
        // chunks in this run that we'll loop through below
        // m_cStscEntries contains the total number of entries
        if (i == m_cStscEntries - 1)
          ulFirstChunk = m_cChunks + 1;
        else
          ulFirstChunk = Utilities.ReadULong(stream);

        // Set up to figure out the total number of samples considered so far.
        ulSamplesInSubsets = ulFirstChunk - entry.ulFirstChunk;

        // Continue through the chunks in the current run until you find the
        // current sample.
        for (; ulOffset < (entry.ulFirstChunk - 1 + ulSamplesInSubsets); ulOffset++)
        {
          // ulOffset is the 0-based chunk index and ulSampleOffset is that chunk's first sample;
          // both carry over between runs. Example: entries (1, 10) and (3, 8) with 4 chunks put
          // sample 25 in chunk 2 at index 5, because chunks 0 and 1 hold samples 0-19.
          if (ulSampleOffset + entry.ulSamplesPerChunk > ulSampleIndex)
          {
            m_ulCurSampleInChunk = ulSampleIndex - ulSampleOffset;
            m_ulCurChunk = ulOffset;
            m_cSamplesInCurChunk = entry.ulSamplesPerChunk;
            m_ulCurSample = ulSampleIndex;

            var chunkOffset = GetChunkOffset(m_ulCurChunk);
            InitAudioFrameInfo(chunkOffset);

            // Only a frame of known type has a meaningful offset to seek to.
            if (m_thisFrame.frameType != TAG.AUD_UNKNOWN_DATA.m_tag)
            {
              // This will set up so that the file pointing to read the next h/data.
              m_pFile.Seek(m_thisFrame.frameOffset, SeekOrigin.Begin);
            }
            return;
          }

          ulSampleOffset += entry.ulSamplesPerChunk;
        }
      }

      // This is reached when ulSampleIndex lies beyond the samples of all chunks.
      throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_AUDIO_SEEK_OUT_OF_RANGE);
    }
    // GetEncodedAudio - Retrieves the requested frames of encoded audio in the
    // form of successive packets.  The current sample is incremented by the
    // specificed number of samples.
    private int GetEncodedAudioMPEG4(ref byte[] pBuf)
    {
      int bufferSize = 0;

      // Make sure we aren't trying to get data from a file that has been
      // completely read already.
      if (m_ulCurChunk >= m_cChunks)
      {
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_AUDIO_END_OF_FILE_REACHED);
      }

      if (m_ulCurSample >= m_cSamples)
      {
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_AUDIO_END_OF_FILE_REACHED);
      }

      // The counters advance only after a successful read, so a failed read leaves the position on
      // the same frame.
      bufferSize = ReadNextAudioFrame(ref pBuf);

      // Get ready for the next sample

      m_ulCurSample++;
      m_ulCurSampleInChunk++;

      // Update the data in the frame structure if we are not crossing a chunk
      // boundary.
      if (m_ulCurSampleInChunk < m_cSamplesInCurChunk)
        UpdateFrameInfo();
      else
      {
        // Set up for the next chunk.
        m_ulCurSampleInChunk = 0;
        m_ulCurChunk++;

        // Read the next chunk in if there are more left
        if (m_ulCurChunk < m_cChunks)
        {
          try
          {
            ReadNextChunkHeader();
          }
          catch (AAXSDKException)
          {
            // This handles the case were there data left over from a stagnant past, for some reason.
            SeekToFrameMPEG4(m_ulCurSample);
          }
        }
      }

      return bufferSize;
    }

    /*
     * GetChunkIndex
     * Search chunk offset table for a chunk in a specified range.
     * If match found, an index to that chunk is returned for use
     * elsewhere.
     */
    private void GetChunkIndex(uint ulBytesOffset, uint ulStartChunkIndex, uint ulEndChunkIndex, out uint pulOffsetChunkIndex)
    {
      // pulOffsetChunkIndex ends as the first chunk from ulStartChunkIndex whose table offset is
      // greater than ulBytesOffset, or as ulEndChunkIndex if there is none. The stream is left
      // inside the chunk offset table.
      m_pFile.Seek(m_ulStcoTableOffset + (ulStartChunkIndex * sizeof(uint)), SeekOrigin.Begin);

      for (pulOffsetChunkIndex = ulStartChunkIndex; pulOffsetChunkIndex < ulEndChunkIndex; pulOffsetChunkIndex++)
      {
        uint ulBytesOffsetFromTable = Utilities.ReadULong(m_pFile);
        if (ulBytesOffsetFromTable > ulBytesOffset)
        {
          return;
        }
      }
    }

    private uint ByteOffsetToSampleIndexMPEG4(uint ulByteOffset)
    {
      Stream stream = m_pFile; //our simplified access steam 
      uint ulSamplesInSubsets;
      uint ulSampleIndex, ulChunkIndex;
      uint ulFirstChunk = 0;
      uint ulScanChunkIndex = 0;

      // must rewind scan since we don't know where our range we're looking for is in relation to the current file pos
      if (ulByteOffset < m_MaxAvailByteOffset)
      {
        m_MaxAvailSample = 0;
        m_MaxAvailByteOffset = 0;
        m_MaxAvailChunkIndex = 0;
      }

      // To decide where to start searching for bytes offset, look for
      // chunks near the bytes offset that has been search in the past.
      // M_MaxAvailChunkIndex is the max available chunk index being
      // determined so far. No needs to scan from pauiAAFile->getTotalChunks.

      // Search for the chunk index that m_ulOffsetChunkIndex chunk index
      // is the chunk having a byte offset smaller than ulByteOffset
      GetChunkIndex(ulByteOffset, m_MaxAvailChunkIndex, m_cChunks, out ulChunkIndex);

      // No match chunk index found that is smaller than the given byte offset.
      // So assume sample index is 0.
      if (ulChunkIndex == 0)
      {
        // A result of 0 means even the first chunk starts beyond the offset.
        m_MaxAvailSample = 0;
        m_MaxAvailByteOffset = 0;
        m_MaxAvailChunkIndex = 0;
        return 0;
      }
      // m_ulOffsetChunkIndex chunk index is found and its value is the one
      // before the last chunk index or lower.
      if (ulChunkIndex < m_cChunks - 1)
      {
        // Seek to the beginning of the first entry.
        m_pFile.Seek(m_ulStscTableOffset, SeekOrigin.Begin);

        // Get the first chunk of the first entry
        ulFirstChunk = Utilities.ReadULong(m_pFile);

        // Start searching from m_MaxAvailSample and add the number of samples in each
        // chunk from the sample to chunk table until find the chunk whose byte offset
        // matches ulOffsetChunkIndex.
        for (uint ulEntryIndex = 0; ulEntryIndex < m_cStscEntries; ulEntryIndex++)
        {
          // Read sample to chunk entry.
          CstscAtom.STSC_ENTRY entry;
          entry = default(CstscAtom.STSC_ENTRY);
          entry.ulFirstChunk = ulFirstChunk;
          entry.ulSamplesPerChunk = Utilities.ReadULong(stream);
          entry.ulSampleDescriptionIndex = Utilities.ReadULong(stream);

          // Get the first chunk of the next run to compute the number of
          // chunks in this entry that is to be looped through
          if (ulEntryIndex == m_cStscEntries - 1)
            ulFirstChunk = m_cChunks + 1;
          else
            ulFirstChunk = Utilities.ReadULong(stream);

          // Compute the total number of samples in this entry.
          //
          ulSamplesInSubsets = ulFirstChunk - entry.ulFirstChunk;

          // Loop to compute total samples from all chunks in this entry..
          for (; ulScanChunkIndex < entry.ulFirstChunk - 1 + ulSamplesInSubsets; ulScanChunkIndex++)
          {
            if (ulScanChunkIndex >= ulChunkIndex)
            {
              ulSampleIndex = m_MaxAvailSample;
              m_MaxAvailByteOffset = ulByteOffset;
              m_MaxAvailChunkIndex = ulScanChunkIndex;
              return ulSampleIndex;
            }

            // Keep track of the maximum available chunk index
            if (ulScanChunkIndex > m_MaxAvailChunkIndex)
            {
              // Only chunks past the cached chunk index add to m_MaxAvailSample, so a lookup
              // resuming from the cache does not count the same chunk twice.
              m_MaxAvailSample += entry.ulSamplesPerChunk;
            }
          }
        }
      }

        // No match chunk index found. Assume that the beginninng of the file is
        // already reached so assume that the sample index is the last one.
          ulSampleIndex = m_MaxAvailSample = m_cSamples - 1;
        // An index at or past the last chunk maps to the last sample, and the cache moves to the
        // last chunk.
        m_MaxAvailByteOffset = ulByteOffset;
        m_MaxAvailChunkIndex = m_cChunks - 1;
        return ulSampleIndex;

    }

    public override uint ByteOffsetToTimeOffset( uint ulBytesOffset)
    {
      uint ulTimeStampMs = 0;

      // The last sample maps to the full duration rather than its own start time, so an offset at
      // the end of the file reports the end of the audio.
      uint ulSampleIndex = ByteOffsetToSampleIndexMPEG4(ulBytesOffset);
      // Set the default value to the end of audio stream
      // because when Fast Forward, the smv never translate to size > fileSize == getTotalBytes
      if (ulSampleIndex >= m_cSamples - 1)
        ulTimeStampMs = m_ulDurationMS;
      else
        ulTimeStampMs = CalcAudioTimeStamp(ulSampleIndex);

      return ulTimeStampMs;
    }

    public override int GetEncodedAudio(ref byte[] pBuf)
    {
      lock(cs){
        int bufferSize=0;

        // A protected file must be authenticated before any audio is returned.
        if (m_fDRMProtected && !m_fDRMAuthenticated)
          throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_DEVICE_NOT_ACTIVATED_FOR_THIS_FILE);

        try
        {
          bufferSize = GetEncodedAudioMPEG4(ref pBuf);
        }
        catch (AAXSDKException ex)
        {
          // At end of file the position is rewound to sample 0 before a new end-of-file exception
          // is thrown. Any other error is rethrown unchanged.
          if (ex.GetError() == AAXSDKException.AudErrorCode.AUD_AUDIO_END_OF_FILE_REACHED)
          {
            SeekToFrameMPEG4(0); //reset current position, in case they call again. not great to get next frame without seeking if past end.

            // Notify caller.
            throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_AUDIO_END_OF_FILE_REACHED);
          }
          throw;
        }
        return bufferSize; //No error condition where we return bufferSize of 0 - we either return greater, or throw.
      }
    }


    //IEvtalorFormat
    private void AAXSeekInternal(uint ulTimeMs)
    {
      uint ulFrameIndex;

      // Get current sample index and subtract it by one.
      // Since the frame is based on the sample size, so one frame is like one sample

      if (m_ulSampleDuration == 0)
      {
        // This check is needed here because CalcAudioFrameNumber returns 0 for a zero duration,
        // which would quietly seek to the start.
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);
      }

      ulFrameIndex = CalcAudioFrameNumber(ulTimeMs);

      if (ulFrameIndex >= m_cSamples)
        throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_AUDIO_SEEK_OUT_OF_RANGE);

      // SeekToFrameMPEG4 will set the current frame pointer to
      // the frame we wish to access; Then we can read the frame either
      // first or last, as explained in the documentation.
      SeekToFrameMPEG4(ulFrameIndex);
    }

    protected void Seek(uint ulTimeMs)
    {
      lock (cs)
      {
        AAXSeekInternal(ulTimeMs);
      }
    }

    public override void SeekToChapter(uint ulChapter)
    {
      lock (cs)
      {
        uint cChapters = GetChapterCount();
        if (ulChapter >= cChapters)
          throw new IndexOutOfRangeException();

        // Each chapter maps to a sample, and the seek lands on the chunk frame holding that
        // sample.
        uint ulSampleIndex = Chapters[(int)ulChapter].ChapterSample;

        // Will set up file pointer to read the chunk containing this sample.
        SeekToFrameMPEG4(ulSampleIndex);

        m_ulCurSample = ulSampleIndex;
      }
    }

    /*
     * Given an index to the sample table entry
     * compute the frame number of the n'th sample
     * Formula:
     *   Assuming there is an entry n in the STTS
     *   for each chapter and that they are numbered
     *   starting at one.
     *   timestamp /= (m_ulTimeScale/25);
     *   frameno = ((timestamp/1024)*n)+(timestamp%1024)+(timestamp%1024*n)/1024
     */
    private uint CalcAudioFrameNumber(uint ulTimeStamp)
    {
      /* To convert Evtalor files timestamps into frame numbers -     */
      /* for Evtalor Format 1 and 2 files - m_ulTimeScale is normally */
      /* 2000000, each evtalor format 1 time stamp value represents a */
      /* multiple of 40 microseconds. With 32 bit timestamps and time */
      /* multiples of 40 microseconds, we can represent values which  */
      /* represent total run times of 47721 hours.                    */
      uint frameNumber;

      /* Scale m_ulTimeScale from 2.0M to 85K to work in 32-bit space */
      /* Since can't compute that tsMul will not overflow, compute    */
      /* timestamp / tsMul first, then apply Chinese remainder theorm */
      /* using modulus of tsMul and sampdur. No overflow accurs       */
      /* without multiplication by sdur.                              */

      uint tsMul = (m_ulTimeScale / 25);
      // tsMul divides the time scale by 25 and sdur multiplies the duration by 40. Together this
      // gives frame = ms × time scale / (1000 × sample duration), rounded down. Example: 10000 ms
      // at time scale 44100 with duration 1024 gives tsMul 1764, sdur 40960 and frame 430.
      uint sdur = m_ulSampleDuration * 40;
      frameNumber = 0;

      if (sdur != 0)
      {
        // The timestamp is split into 16-bit halves to keep each product with tsMul small. The
        // remainders of both halves are recombined, so the fraction lost by dividing each half
        // separately is recovered.
        uint scaledHigh = (ulTimeStamp >> 16) * tsMul;
        uint scaledLow = (ulTimeStamp & 0xffff) * tsMul;
        uint remainders = ((scaledHigh % sdur) << 16) + (scaledLow % sdur);

        frameNumber = ((scaledHigh / sdur) << 16) + (scaledLow / sdur) + (remainders / sdur);
      }

      return frameNumber;
    }


    public override bool EnableADTSHeaders { get
      {
        return m_ADTSHeaders;
      }
      set
      {
        // The change takes effect on the next ReadNextAudioFrame call.
        m_ADTSHeaders = value;
      }
    }

    public override bool SynchronizedImages {
          get{
              return AAXGetSynchronizedImages();
          }
         }
    public bool AAXGetSynchronizedImages()
    {
      // Only the presence of this metadata tag is tested; its value is not read.
      bool fSyncImages;
      uint ulLocale = 0;
      uint ulValueType = 0;
      uint ulValueOffset = 0;
      uint cbLength = 0;

      // Try looking for a syncImage tag which indivates whether the chapter
      // images should sync up with the audio or just play

      if (!CMetadata.GetMetadataByNameMPEG4(this, new TAG(0x61, 0x73, 0x79, 0x69), ref ulLocale, ref ulValueType, ref ulValueOffset, ref cbLength))
        fSyncImages = false;
      else
        fSyncImages = true;
      return fSyncImages;
    }

    public uint AAXGetCurrentChapter()
    {
      if(Chapters.Count == 0)
          throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_DATA_NOT_FOUND);
      uint ulChapter;
      uint ulPos = AAXGetPlaybackPosition();
      // The loop stops at 1 without testing chapter 0, so a position before chapter 1's start
      // returns 0. The stream position is saved here and restored after the search.
      long pos = m_pFile.Position;
      // start with the end of the list so we can find the chapter we're in more 
      // quickly.
      // decrement while we don't go too far (uint wraps around)
      for (ulChapter = (uint)(Chapters.Count-1); ulChapter != 0; ulChapter--)
      {
          // Go to the start of the chapter's sample
          uint ulStartTime = GetChapterStartTime((int)ulChapter); 

          // Now compare our ultimate time. When we find the chapter
          // that's just before us (which will happen eventually since
          // the first chapter has a starttime of zero) then that's
          // the chapter we want to return.
          if (ulPos >= ulStartTime)
          {
              break;
          }
      }
      m_pFile.Seek(pos, SeekOrigin.Begin);
      return ulChapter;
    }

    public override uint GetChapterCount()
    {
      return (uint)Chapters.Count;
    }

    public uint GetChapterStartTime(int ulChapter)
    {
      if (ulChapter < 0 || ulChapter >= Chapters.Count)
        throw new IndexOutOfRangeException();

      return Chapters[ulChapter].ChapterOffset;
    }

    public override AAXFile.ChapterInfo GetChapterInfo(int ulChapter)
    {
      if (ulChapter < 0 || ulChapter >= Chapters.Count)
        throw new IndexOutOfRangeException();


      return Chapters[ulChapter];
    }

    public override void GetCoverArtInfo(out uint pulOffset, out uint cbLength)
    {
      uint ulValueType = 0;
      // Save current position so we can restore at the end.
      Stream stream = m_pFile; //our simplified access steam 
      long curPos = stream.Position;

      uint ulLocale = 0;
      pulOffset = 0;
      cbLength = 0;
      // A file without cover art throws NotSupportedException. The stream position is restored on
      // both paths.
      if (!CMetadata.GetMetadataByNameMPEG4(this, CMetadata.AUD_TAG_COVER_ART, ref ulLocale, ref ulValueType, ref pulOffset, ref cbLength))
      {
        stream.Seek(curPos, SeekOrigin.Begin);
        throw new NotSupportedException();
      }
      stream.Seek(curPos, SeekOrigin.Begin);
    }
  

    public override uint SaveCoverArt( Stream pStream)
    {
      // The audio reader shares the stream, so its position is only moved under the lock.
      lock (cs)
      {
        uint ulOffset = 0;
        uint cbLength = 0;
        GetCoverArtInfo(out ulOffset, out cbLength);

        // A zero offset or length writes nothing and returns 0.
        if (ulOffset == 0 || cbLength == 0)
          return 0;

          byte[] bytes = new byte[cbLength];
          //we're not sure if we're at the right position in the file or not
          long audioPos = m_pFile.Position;
          m_pFile.Seek(ulOffset, SeekOrigin.Begin);
          Utilities.ReadFully(m_pFile, bytes, 0, (int)cbLength);
          pStream.Write(bytes, 0, (int)cbLength);

          //return audio position so we are back where we came from.
          m_pFile.Seek(audioPos, SeekOrigin.Begin);


        return cbLength;
      }
    }

    public override uint Position
    {
        get { return AAXGetPlaybackPosition(); }
        // The setter takes a time and seeks, under the lock, to the frame containing it.
        set { Seek(value); }
    }

    private uint AAXGetPlaybackPosition()
    {
      lock (cs)
      {
        return CalcAudioTimeStamp(m_ulCurSample);
      }
    }

    public override uint GetSynchronizedImageCount()
    {
      return m_cImages;
    }


    public override AAXFile.SynchronizedImageInfo GetSynchronizedImageInfo( int imageIndex)
    {
      return new CSynchronizedImageInfo(this, imageIndex);
    }

    private class CSynchronizedImageInfo : AAXFile.SynchronizedImageInfo
    {
      private readonly CEvtalorAudioFile _audioFile;
      private readonly int _imageIndex;
      private IEvtalorFrameInfo _frameInfo = default;
      private bool _frameInfoRead = false;
      public override uint StartTime
      {
        get { return GetFrameInfo().timeStamp; }
      }

      public override uint Offset
      {
        get { return GetFrameInfo().frameOffset; } 
      }

      public override uint Size
      {
        get { return GetFrameInfo().frameSize; }
      }

      public CSynchronizedImageInfo( CEvtalorAudioFile audioFile,  int imageIndex)
      {
        _audioFile = audioFile;
        _imageIndex = imageIndex;
      }

      private IEvtalorFrameInfo GetFrameInfo()
      {
        // The frame info is fetched on first use. Until a fetch succeeds, every property access
        // tries again.
        if (!_frameInfoRead)
        {
          _frameInfoRead = _audioFile.TryGetSyncImageFrameInfo(_imageIndex, ref _frameInfo);
        }
        return _frameInfo;
      }
    }

    private struct IFilePosition
    {
      public uint version;
      public uint checksum;
      public uint filePos;
      public uint playThroughFlag;

      public void Read(Stream stream)
      {
        // The on-disk order is version, filePos, playThroughFlag, checksum, which differs from the
        // declaration order; Read and Write must stay in step.
        version = Utilities.ReadULong(stream);
        filePos = Utilities.ReadULong(stream);
        playThroughFlag = Utilities.ReadULong(stream);
        checksum = Utilities.ReadULong(stream);
      }

      public void Write(Stream stream)
      {
        Utilities.WriteULong(stream, version);
        Utilities.WriteULong(stream, filePos);
        Utilities.WriteULong(stream, playThroughFlag);
        Utilities.WriteULong(stream, checksum);
      }

      public uint CalculateChecksum()
      {
        MemoryStream memoryStream = new MemoryStream();
        // BinaryWriter writes each uint as 4 little-endian bytes, 8 bytes in all.
        BinaryWriter writer = new BinaryWriter(memoryStream);
        writer.Write(filePos);
        writer.Write(playThroughFlag);
        byte[] bytes = memoryStream.ToArray();
        // add the 8 bytes from last to first
        for (int byteIndex = 8; byteIndex-- != 0;)
        {
          // The sum starts from the current checksum field and is stored back into it, so the
          // field should be 0 beforehand for a repeatable result. Example: filePos 0x102, flag 1
          // and checksum 0 sum to 4, and the method returns 0xFFFFFFFB.
          checksum += bytes[byteIndex];
        }
        return ~checksum;
      }
    }


    /* Similar to above but returns startTime and frame info */
    public uint AAXGetImageStartTime(uint ulImage)
    {
      return GetFrameInfoMPEG4(TAG.AUD_JPEG_IMAGE, ulImage).timeStamp;
    }
    /*
     * Given an index to a specific image, return its offset, size and
     * timestamp info
     */
    public IEvtalorFrameInfo AAXGetImageInfo(uint ulImageIndex)
    {
      return GetFrameInfoMPEG4(TAG.AUD_JPEG_IMAGE, ulImageIndex);
    }

    public uint AAXGetLinkCount()
    {
      return m_cLinks;
    }

    public IEvtalorFrameInfo AAXGetLinkInfo(uint ulLinkNum)
    {
      uint nlinks = AAXGetLinkCount();
      // Valid link numbers run from 0 to the link count minus one.
      if (ulLinkNum >= nlinks)
      {
        throw new IndexOutOfRangeException();
      }
      return GetFrameInfoMPEG4(TAG.AUD_LINK_DATA, ulLinkNum);
    }
    public void AAXEnableChapterText()
    {
      m_ChapterText = true;
    }
    public void AAXDisableChapterText()
    {
      m_ChapterText = false;
    }
    public void AAXEnableLinks()
    {
      m_ChapterLinks = true;
    }
    /*
     * Backwards compartibility.
     */
    public void AAXEnableChapterLinks()
    {
      AAXEnableLinks();
    }
    public void AAXDisableLinks()
    {
      m_ChapterLinks = false;
    }
    /*
     * Backwards compartibility.
     */
    public void AAXDisableChapterLinks()
    {
      AAXDisableLinks();
    }
    public void AAXEnableImages()
    {
      m_ChapterImages = true;
    }
    /*
     * Backwards compartibility.
     */
    public void AAXEnableChapterImages()
    {
      AAXEnableImages();
    }
    public void AAXDisableImages()
    {
      m_ChapterImages = false;
    }
    /*
     * Backwards compartibility.
     */
    public void AAXDisableChapterImages()
    {
      AAXDisableImages();
    }

    /*
     * AAXGetNextFrameInfo
     *
     * start: repeat: get frameinfo - skip frames - test frameinfo.type - end loop until
     * (find audio or user-found) frame: the told use that frame: rest: call GetEncodedAudio to
     * it wasn't next anymore and we have to recompute it - if frame type is audio it is not next,
     * and must be recomputed - unless user requests images, text, link - when load frame always.
     */
    public IEvtalorFrameInfo AAXGetNextFrameInfo()
    {
      // Frames of a disabled type are skipped one at a time, and audio frames are always
      // delivered. Images and zero-size frames are then looked up afresh by type and frame number;
      // any other frame is returned from the current frame state.
      IEvtalorFrameInfo rc;
      bool isFrameFound = false;

      do
      {
        // If no more left, return AAX_E_EOF
        if (m_ulCurSample >= m_cSamples)
        {
          throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_AUDIO_END_OF_FILE_REACHED);
        }

        // decide whether the frame is to be delivered to the user
        if (m_thisFrame.frameType == TAG.AUD_JPEG_IMAGE.m_tag)
        {
          isFrameFound = m_ChapterImages;
        }
        else if (m_thisFrame.frameType == TAG.AUD_TEXT_DATA.m_tag)
        {
          isFrameFound = m_ChapterText;
        }
        else if (m_thisFrame.frameType == TAG.AUD_LINK_DATA.m_tag)
        {
          isFrameFound = m_ChapterLinks;
        }
        else
        {
          isFrameFound = (m_thisFrame.frameType == m_ulAudioType);
        }

        if (!isFrameFound)
        {
          // this only skips the audio frames, as it should
          SkipNextFrameMPEG4();
        }
      }
      while (!isFrameFound);

      /*
       * Only non-audio frames will load data here; 
       * Audio frames will not. If we support
       * split MP4 files in the future: This will cause
       * us to read the next chunk which will be the audio data
       * chunk: we could fail by doing this. Only audio
       * chunks should load data and we know the frametype; 
       * so we're OK.
       */

      if (m_thisFrame.frameType == TAG.AUD_JPEG_IMAGE.m_tag || m_thisFrame.frameSize == 0)
      {
        /*
         *Normally, m_thisFrame will always have the needed data already;
         * but if the vbr chapter images constitute stream files; it may
         * be the case that we will have to do this.
         */
        rc = GetFrameInfoMPEG4(new TAG(m_thisFrame.frameType), m_thisFrame.frameNumber);
      }
      else
        rc = m_thisFrame;

      return rc;
    }

    public override byte[] AudioSpecificConfig { get { return m_AudioSpecificConfig; } }
  }
}
