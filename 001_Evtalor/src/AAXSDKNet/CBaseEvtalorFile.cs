using System.Collections.Generic;
using System.IO;

namespace Evtalor.AAXSDKNet
{
    /// <summary>
    /// State shared by the reader classes and filled by the atom readers while a file is opened,
    /// and the AAXFile properties that come straight from that state.
    /// </summary>
    internal abstract class CBaseEvtalorFile : AAXFile
    {
        public enum AUD_FILE_TYPE
        {
            FILE_TYPE_UNIDENTIFIED,
            FILE_TYPE_EVTALOR_AUDIOBOOK,
            FILE_TYPE_MPEG4_AUDIOBOOK,
            FILE_TYPE_MPEG4_AUDIO
        }

        public enum AUD_AUDIO_ENCODING
        {
            AUD_ENCODING_UNKNOWN,
            AUD_ENCODING_AAC_LC,
            AUD_ENCODING_HE_AAC
        }

        public enum EvtalorDRM
        {
            DRM_TYPE_UNPROTECTED,
            DRM_TYPE_EVTALOR,
            DRM_TYPE_APPLE_FAIRPLAY
        }

        // Serialises playback calls (reads, seeks, position) on one file.
        protected readonly object cs = new object();

        public Stream m_pFile;
        // Where mdat ends; -1 until Open has found it.
        public long m_lTotalFileSize = -1;

        public AUD_FILE_TYPE m_ulFileType = AUD_FILE_TYPE.FILE_TYPE_UNIDENTIFIED;
        public AUD_AUDIO_ENCODING m_ulAudioEncoding;
        public EvtalorDRM m_ulDRMType;
        public bool m_fDRMProtected;

        // Audio track
        public uint m_AudioMainTrack;
        public uint m_ulAudioType;
        public uint m_ulTimeScale;
        public uint m_ulSampleDuration;
        public uint m_cSamples;
        public uint m_ulDurationMS;
        public uint m_ulAudioChannels;
        public uint m_ulMaxBitrate;
        public uint m_ulAvgBitrate;

        // Read cursor
        internal ChunkHeader m_thisChunk;
        internal IEvtalorFrameInfo m_thisFrame;
        public uint m_ulCurSample;

        // Chapters, links and synchronized images
        internal readonly List<CChapteInfo> Chapters = new List<CChapteInfo>();
        internal List<IEvtalorFrameInfo> _syncImages;
        public uint m_cImages;
        public uint m_cLinks;
        public bool m_ChapterText;
        public bool m_ChapterLinks;
        public bool m_ChapterImages;

        public override uint DurationMS { get { return m_ulDurationMS; } }

        public override uint AvgBitrate { get { return m_ulAvgBitrate; } }

        public override uint MaxBitrate { get { return m_ulMaxBitrate; } }

        public override uint AudioChannels { get { return m_ulAudioChannels; } }

        // The audio track's media time scale is its sample rate.
        public override uint SampleRate { get { return m_ulTimeScale; } }

        // The file's metadata has no parent ASIN tag.
        public override string ParentASIN { get { return null; } }
    }
}
