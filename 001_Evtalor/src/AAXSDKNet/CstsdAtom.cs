using System;
using System.IO;

namespace Evtalor.AAXSDKNet
{
    internal class CstsdAtom : CAtom
    {
        public CstsdAtom(long offset, uint size, uint type) : base(offset, size, type) { }

        /// <summary>
        /// Parses the esds descriptors with tags 3, 4 and 5. It stores the decoder config range,
        /// the bitrates, the raw AudioSpecificConfig, the channel count, the ADTS header and the
        /// encoding.
        /// </summary>
        private void ReadesdsAtom(Stream pInputFile, uint ulAtomSize, CEvtalorFile evtalorFile)
        {
            uint ulFlags;
            byte ucVersion;
            uint max_bitrate, aver_bitrate;
            int object_type, tag, len, sbr = 0;
            byte flags;
            ushort wFrameLengthFlag;
            byte dependsOnCoreOrder;
            byte extensionflag;
            MPEG4AudioConfig c = new MPEG4AudioConfig();
            byte[] audio_specific_config;
            uint avg_framesize;
            uint time_scale;
            // The position is already past the esds header, hence -8.
            long lEsdsEnd = pInputFile.Position + (long)ulAtomSize - 4 - 4;
            
            // Read verson/flags
            ReadVersionAndFlags(pInputFile, out ucVersion, out ulFlags);

            // Read the mp4 descriptor tag
            MPEG4AudioConfig.mp4_read_descr(pInputFile, out tag);
            // Tag 3 skips 3 bytes and any other tag skips 1 before the tag-4 descriptor.
            if (tag == 3)
            {
                // Read the indication prof level
                pInputFile.Seek(3, System.IO.SeekOrigin.Current);
            }
            else
                pInputFile.Seek(1, System.IO.SeekOrigin.Current);

                

            // Decoder config descriptor
            evtalorFile.m_ulDecoderConfigDescriptorOffset = (uint)pInputFile.Position;
            

            // The recorded offset is the start of the tag-4 descriptor header.
            MPEG4AudioConfig.mp4_read_descr(pInputFile, out tag);
            if (tag != 4)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);

            // This byte is replaced by the AudioSpecificConfig object type when one is present.
            object_type = (int)pInputFile.ReadByte();
            flags = (byte)pInputFile.ReadByte();

            // Average frame rate
            avg_framesize = Utilities.ReadBE24(pInputFile);

            // Max bitrate
            max_bitrate = Utilities.ReadULong(pInputFile);

            // average bit rate
            aver_bitrate = Utilities.ReadULong(pInputFile);

            len = MPEG4AudioConfig.mp4_read_descr(pInputFile, out tag);
            if (tag != 5)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);

            // The length must fit inside the esds, so a corrupt length cannot allocate or read
            // past the atom.
            if (len < 0 || len > lEsdsEnd - pInputFile.Position)
                throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);

            // With len 0, c keeps all-zero fields, so the ADTS header uses 0 for type, index and
            // channels. sbr also stays 0, which gives AAC LC.
            if (len != 0)
            {
                audio_specific_config = new byte[len];
                pInputFile.Read(audio_specific_config, 0, len);
                // Found an AAC file. Set the data for the iPod, 
                // and adjust for any SBR that may be in the file.

                // Use the utility functions to pull information out of the file's binary
                // specific-configuration parameter.

                evtalorFile.m_AudioSpecificConfig = new byte[len];
                Buffer.BlockCopy(audio_specific_config, 0, evtalorFile.m_AudioSpecificConfig, 0, len);
                c.ff_mpeg4audio_get_config(audio_specific_config, len);
                // chan_config indexes ff_mpeg4audio_channels, which has 8 entries (0-7).
                if (c.chan_config > 7)
                    throw new AAXSDKException(AAXSDKException.AudErrorCode.AUD_FILE_BAD_FORMAT);


                // The config sets sbr to -1 when SBR is not signalled, so only a positive value
                // selects HE-AAC. A non-zero ext_chan_config takes precedence in the ADTS header.
                sbr = c.sbr;
                object_type = c.object_type;
                int ext_object_type = c.ext_object_type;
                wFrameLengthFlag = (ushort)c.wFrameLengthFlag;
                dependsOnCoreOrder = (byte)c.dependsOnCoreOrder;
                extensionflag = (byte)c.extensionflag;

                // Get the number of audio channels based on the information garnered from the parsing above.
                evtalorFile.m_ulAudioChannels = MPEG4AudioConfig.ff_mpeg4audio_channels[c.chan_config];

                // Get the true sample rate
                if (c.object_type == 29 && c.sampling_index < 3) // old mp3on4
                {
                    // ff_mpa_freq_tab has 3 entries, hence the index limit.
                    time_scale = MPEG4AudioConfig.ff_mpa_freq_tab[c.sampling_index];
                }
                else
                {
                    time_scale = (uint)c.sample_rate;
                }
            }

            uint currFilePosition = (uint)pInputFile.Position;
            // Runs from the tag-4 header to just past the AudioSpecificConfig. For example, offset
            // 1200 and position 1230 give 30 bytes.
            evtalorFile.m_ulDecoderConfigDescriptorLen = currFilePosition - evtalorFile.m_ulDecoderConfigDescriptorOffset;

            // Capture the max and avg bitrate
            evtalorFile.m_ulMaxBitrate = max_bitrate;
            evtalorFile.m_ulAvgBitrate = aver_bitrate;

            // Generate the ADTS header
            // adts_fixed_header(112-units)+adts_variable_header(28-units)= 7bytes(56-bits)
            // OFFSET 0 xFFF: ADTS SYNC WORD
            CEvtalorFile.FillADTSHeader(out evtalorFile.m_ADTSHeader, (uint)c.object_type, (uint)c.sampling_index, (uint)(c.ext_chan_config > 0 ? c.ext_chan_config : c.chan_config));


            // Figure out the encoding scheme based on the SBR flag and object type
            if (sbr > 0)
                evtalorFile.m_ulAudioEncoding = CBaseEvtalorFile.AUD_AUDIO_ENCODING.AUD_ENCODING_HE_AAC;
            else
                evtalorFile.m_ulAudioEncoding = CBaseEvtalorFile.AUD_AUDIO_ENCODING.AUD_ENCODING_AAC_LC;
        }


        /// <summary>
        /// Parses an 'mp4a', 'drms' or 'aavd' sample entry: fixed fields, then child atoms.
        /// startOfAtom is past the 8-byte header, so the children end at startOfAtom + size - 8.
        /// </summary>
        private void Readmp4aOrdrmsAtom(Stream pInputFile, uint ulAtomSize, CEvtalorFile evtalorFile)
        {
            byte[] reserved = new byte[6];
            ushort type;
            uint[] reserved2 = new uint[2];
            ushort numAudioChannels, wBitsPerSample;
            ushort wCompressPacketId, wPacketSize;
            uint ulTimeScale;
            long startOfAtom = pInputFile.Position;

            // Read 6 bytes of reserved must be zero
            pInputFile.Read(reserved, 0, 6);

            // Read type
            type = Utilities.ReadUShort(pInputFile);

            // Skip past the 2 32-bit reserved fields (must be zero)
            pInputFile.Seek(8, System.IO.SeekOrigin.Current);

            numAudioChannels = Utilities.ReadUShort(pInputFile);
            wBitsPerSample = Utilities.ReadUShort(pInputFile);
            wCompressPacketId = Utilities.ReadUShort(pInputFile);
            wPacketSize = Utilities.ReadUShort(pInputFile);

            ulTimeScale = Utilities.ReadULong(pInputFile);

            // While there is still stuff in the ESDS container ('esds') atom
            while (pInputFile.Position < (startOfAtom + (long)(ulAtomSize - 4 - 4)))
            {
                uint ulName, ulAtomType;
                // Each child is skipped by its declared size, however much its handler consumed.
                long atomStart = pInputFile.Position;

                // Read the next item type
                CAtom.ReadAtomHeader(pInputFile, out ulName, out ulAtomType);
                // A size smaller than its own header would never move the position forward.
                if (ulName < CAtom.SizeOfAtomTypeAndSize)
                    break;

                // Check to see whats it is
                // Audio description container
                if (CAtom.CompareAtomType("esds", ulAtomType))
                {
                    ReadesdsAtom(pInputFile, ulName, evtalorFile);
                }
                // DRM container
                else if(CAtom.CompareAtomType("adrm", ulAtomType))
                {
                    // Save the offset
                    evtalorFile.m_adrmDataOffset = (uint)(atomStart + 4 + 4); 
                    
                    // Size of the container
                    evtalorFile.m_adrmDataSize = ulName - 4 - 4; 

                    // ADRM Unknown
                    uint ulADRMUnknown = Utilities.ReadULong(pInputFile);

                    // A non-zero value means that the AAX file is encrypted
                    // and needs the decrypt function to be called to decrypt it
                    uint ulAAXUnprotected = Utilities.ReadULong(pInputFile);
                    // Any non-zero second word sets the flag that Read turns into the Evtalor DRM
                    // type for 'aavd'.
                    evtalorFile.m_fDRMProtected  = ulAAXUnprotected > 0;
                }

                // Skip to the next atom that should be here
                pInputFile.Seek((long)(atomStart + ulName), System.IO.SeekOrigin.Begin);			
            }
        }

        /// <summary>
        /// The DRM type is reset for each matching sample entry, so with several entries the last
        /// one decides it.
        /// </summary>
        public override bool Read(Stream pInputFile, CEvtalorFile evtalorFile)
        {
            uint ulFlags;
            byte ucVersion;

            // Read the version flag
            ReadVersionAndFlags(pInputFile, out ucVersion, out ulFlags);
            uint ulCount = Utilities.ReadULong(pInputFile);
            for(uint i = 0; i < ulCount; i++)
            {
                uint ulAtomSize, ulMetaDataType;

                CAtom.ReadAtomHeader(pInputFile, out ulAtomSize, out ulMetaDataType);

                // Handle the MP4A, DRMS, or AAVD (Evtalor DRMS Atom)
                if (CAtom.CompareAtomType("mp4a", ulMetaDataType) ||
                    CAtom.CompareAtomType("drms", ulMetaDataType) ||
                    CAtom.CompareAtomType("aavd", ulMetaDataType))
                {
                    Readmp4aOrdrmsAtom(pInputFile, ulAtomSize, evtalorFile);
                    // Stays unprotected unless the entry is 'aavd' with the flag set, or is
                    // 'drms'.
                    evtalorFile.m_ulDRMType = CBaseEvtalorFile.EvtalorDRM.DRM_TYPE_UNPROTECTED;

                    if (CompareAtomType("aavd", ulMetaDataType))
                    {
                        if (evtalorFile.m_fDRMProtected) 
                            evtalorFile.m_ulDRMType = CBaseEvtalorFile.EvtalorDRM.DRM_TYPE_EVTALOR;
                    }
                    else if (CompareAtomType("drms", ulMetaDataType))
                    {
                        evtalorFile.m_ulDRMType = CBaseEvtalorFile.EvtalorDRM.DRM_TYPE_APPLE_FAIRPLAY;
                    }
                }
                else
                {
                    // skip to start of next mp4a
                    pInputFile.Seek(ulAtomSize - 4 - 4, System.IO.SeekOrigin.Current);
                }
            }
            return true;
        }
    }
}
