using System;
using System.IO;
using System.Linq;

using Org.BouncyCastle.Crypto.Parameters;
using BouncyArrayUtilities = Org.BouncyCastle.Utilities.Arrays;

namespace Evtalor.AAXSDKNet
{
    /// <summary>
    /// Abstract interface for an audiobook file. Callers get instances through CAAXFileFactory.
    /// </summary>
    public abstract class AAXFile
    {
        public abstract uint DurationMS { get; }

        public abstract uint AvgBitrate  { get; }
        
        public abstract uint MaxBitrate { get; }
        
        public abstract uint AudioChannels { get; }
        
        public abstract uint SampleRate { get; }
        
        public abstract bool DRMProtected { get; }
        
        public abstract bool EnableADTSHeaders  { get; set; }
        
        public abstract bool SynchronizedImages { get; }
        
        public abstract uint Position { get; set; }
        
        public abstract string Title { get; }
        
        public abstract string ShortTitle { get; }
        
        public abstract string Author  { get; }
        
        public abstract string Narrator { get; }
        
        public abstract string Provider { get; }
        
        public abstract string Copyright { get; }
        
        public abstract string Descripion { get; }
        
        public abstract string ShortDescripion { get; }
        
        public abstract string ParentShortTitle { get; }
        
        public abstract string ParentTitle { get; }
        
        public abstract string ProductID { get; }
        
        public abstract string ParentProductID { get; }
        
        public abstract string ASIN { get; }
        
        public abstract string ParentASIN { get; }
        
        public abstract DateTime PublishedDate { get; }
        
        public abstract byte[] AudioSpecificConfig { get; }
        
        //end of public properties
        //
        // public member functions
        //
        
        public abstract bool FullyDownloaded { get; }
        
        public abstract string GUID { get; }

        public abstract string Version { get; }
        
        public abstract string Type { get; }
        
        public abstract string CDEFormat { get; }

        /// <summary>
        /// Reports where the cover art lies in the file and how long it is, through the out
        /// parameters.
        /// </summary>
        public abstract void GetCoverArtInfo(out uint  pulOffset, out uint cbLength);

        public abstract uint SaveCoverArt(Stream pStream);

        public abstract uint GetChapterCount();

        public abstract class ChapterInfo
        {
            public abstract uint ChapterOffset { get; }
            
            public abstract string Title { get; }
            
            public abstract string Description { get; }
            
        }

        /// <summary>
        /// Takes a chapter index. GetChapterCount gives the range.
        /// </summary>
        public abstract ChapterInfo GetChapterInfo(int ulChapter);

        public abstract class SynchronizedImageInfo
        {
            public abstract uint StartTime { get; }
            
            public abstract uint Offset { get; }
            
            public abstract uint Size { get; }

        }

        public abstract uint  GetSynchronizedImageCount();
        
        public abstract SynchronizedImageInfo GetSynchronizedImageInfo(int imageIndex);

        /// <summary>
        /// Takes activation data, from signatures such as those returned by
        /// ParseActivationResponse, together with the device ID.
        /// </summary>
        public abstract void AAXAuthenticate(byte[] activationData, byte[] deviceID);
        
        public abstract void Open(Stream inputStream
                 );
        
		public abstract	void Close();
        
        public abstract void SeekToChapter(uint ulChapter);
        
        public abstract uint ByteOffsetToTimeOffset(uint ulBytesOffset);

        /// <summary>
        /// The buffer is passed by ref, so an implementation may replace it. The return value is an
        /// int, unlike the other counts.
        /// </summary>
        public abstract int GetEncodedAudio(ref byte[] pBuf);
    }

    /// <summary>
    /// This is the only construction point. It always returns the CEvtalorAudioFile
    /// implementation.
    /// </summary>
    public class CAAXFileFactory
    {
        public static AAXFile CreateAAXFile() { return new CEvtalorAudioFile(); }
    }

    /// <summary>
    /// Carries an AudErrorCode rather than a message. Use GetError to branch on the failure.
    /// </summary>
    public class AAXSDKException : Exception
    {
        /// <summary>
        /// Codes are negative, and zero means success. The gaps in the numbering are values that
        /// are not defined. Some entries are status markers rather than failures, as their own
        /// comments say.
        /// </summary>
        public enum AudErrorCode
        {
            AUD_NO_ERROR = 0,
            AUD_FILE_OPEN_FAIL = -1,
            AUD_BAD_FILE_HANDLE = -2,
            AUD_FILE_READ_FAIL = -3,
            AUD_FILE_WRITE_FAIL = -4,
            AUD_FILE_SEEK_FAIL = -5,
        
            AUD_FILE_BAD_FORMAT = -7,
            AUD_FILE_UNSUPPORTED_FORMAT = -8,
        
            AUD_MEM_ALLOC_FAILED = -10,
        
            AUD_INDEX_OUT_OF_RANGE = -17,
            AUD_INVALID_PARAM = -18,
        
            AUD_BUFFER_TOO_SMALL = -19,
        
            AUD_AUDIO_SEEK_OUT_OF_RANGE = -21,
            AUD_DECODER_NOT_SUPPORTED = -22,
            AUD_DECODER_FAILED = -23,
            AUD_AUDIO_END_OF_FILE_REACHED = -24,
            AUD_DATA_NOT_FOUND = -25,
        
            AUD_REGISTRY_OPER_FAILED = -27,
        
            /* Activation Library Error Codes */
            AUD_ACTIVATION_RECORDS_SIGNATURE_FAIL = -30,
            AUD_DEVICE_NOT_ACTIVATED_FOR_THIS_FILE = -31,
            AUD_DEVICE_NOT_ACTIVATED = -32,
            AUD_INVALID_INPUT_STREAM = -33,
            AUD_INVALID_PLAY_POS = -34,
        
            AUD_INVALID_BOOKMARK_FILE = -35,
            AUD_INVALID_BOOKMARK_LIST = -36,
            AUD_READ_ONLY_BOOKMARK_LIST = -37,
            AUD_PREVIOUS_BOOKMARK_FOUND = -38,
        
            AUD_ACTIVATION_BAD_USER_DATA = -40,
            AUD_ACTIVATION_BAD_PLAYER_DATA = -41,
            AUD_DEVICE_ID_MISMATCH = -42,
        
            AUD_ACTIVATION_SERVER_ERROR = -50,
        
            AUD_INTERNET_OPEN_FAIL = -70,
            AUD_INTERNET_OPEN_URL_FAIL = -71,
            AUD_INTERNET_READ_FILE_FAIL = -72,
            AUD_INTERNET_READ_CONNECT_FAIL = -73,
            AUD_INTERNET_OPEN_HTTP_REQ_FAIL = -74,
            AUD_INTERNET_SEND_HTTP_REQ_FAIL = -75,
        
            AUD_NO_MORE_SUBSCRIPTION_ISSUES = -101, /* This is not an error, but lets code determine if we've reached last subscription bit issue */
            AUD_VALUE_NOT_FOUND_FOR_THE_NAME = -102, /* This is not an error, but helps find the matching value for the given bit name using GetBitValueToObjectValueMap */
        
            AUD_INVALID_INPUT_PARAM = -1000,
        
            AUD_EVTALOR_FILE_INFO_SIZE_MISMATCH = -1001,	/* This is an error returned by CEvtalorEncryptedContent class while synhronizing with legacy CEvtalorAAXAudioFile */
        
            AUD_ASSEMBLY_PARAM_FILE_NOT_PARSED = -1002,
            AUD_ASSEMBLY_PARAM_SOME_MISSING = -1003,
            AUD_DIGITAL_SIGN_NOT_AUTHENTICATED = -1004,
            AUD_ASSEMBLY_SIGNING_FAILED = -1005,
            AUD_CANNOT_COMBINE_DIFF_AA_FILES = -1100,   /* This is not an error but CEvtalorAudioFile::Combine() should return this to signify combine cannot proceed */

            AUD_SOAP_RESPONSE_FAILED = -2001,
            AUD_SOAP_BAD_REQUEST = -2002,
            AUD_SOAP_FUNCTION_FAILED = -2003,
            AUD_SOAP_REQUEST_CREATE_FAILED = -2004,
            AUD_SOAP_BAD_XML = -2005,
            AUD_DEVICE_NOT_ACTIVATE = -2020,
        };
        protected AudErrorCode m_err;
        public AAXSDKException(AudErrorCode err)
        {
            m_err = err;
        }
        public AudErrorCode GetError()
        {
            return m_err;
        }
        /// <summary>
        /// Only a few codes have text. Every other code prints as "Unrecognized error: " followed
        /// by the enum name.
        /// </summary>
        public override string ToString()
        {
            if (m_err == AudErrorCode.AUD_DEVICE_NOT_ACTIVATED)
                return "Device is not activated";
            else if (m_err == AudErrorCode.AUD_DEVICE_NOT_ACTIVATED_FOR_THIS_FILE)
                return "Device is not activated for current file";
            else if (m_err == AudErrorCode.AUD_FILE_UNSUPPORTED_FORMAT)
                return "Unsupported format";
            else if (m_err == AudErrorCode.AUD_FILE_OPEN_FAIL)
                return "Failed to open the file";
            else if (m_err == AudErrorCode.AUD_FILE_READ_FAIL)
                return "Failed to read from the file";
            else if (m_err == AudErrorCode.AUD_AUDIO_SEEK_OUT_OF_RANGE)
                return "Seek is out of range";
            else if (m_err == AudErrorCode.AUD_FILE_BAD_FORMAT)
                return "Invalid format";
            else
                return "Unrecognized error: " + m_err;
            
        }

    }
    
}
