/*
 * Decodes MPEG-4 descriptor headers from a stream and the AudioSpecificConfig bits from a byte
 * array into public fields. mp4_read_descr reads a tag and its length, and
 * ff_mpeg4audio_get_config uses GetBitContext to fill object type, sample rate, channels and SBR
 * state, with the ext_ fields describing the SBR layer.
 */
using System.IO;

namespace Evtalor.AAXSDKNet
{
    internal class MPEG4AudioConfig
    {
        public static int[] ff_mpeg4audio_sample_rates = {
            96000, 88200, 64000, 48000, 44100, 32000,
            24000, 22050, 16000, 12000, 11025, 8000, 7350
        };

        public static byte[] ff_mpeg4audio_channels = {
            0, 1, 2, 3, 4, 5, 6, 8
        };

        public static ushort[] ff_mpa_freq_tab = { 44100, 48000, 32000 };

        public int object_type;
        public int sampling_index;
        public int sample_rate;
        public int chan_config;
        /// <summary>
        /// Stays -1 until SBR is known, then becomes 1 through explicit type 5 signalling or takes
        /// the sync extension's flag bit.
        /// </summary>
        public int sbr;
        public int ext_object_type;
        public int ext_sampling_index;
        public int ext_sample_rate;
        public int ext_chan_config;
        public int wFrameLengthFlag;
        public int dependsOnCoreOrder;
        public int extensionflag;

        static int ff_mp4_read_descr_len(Stream pInputFile)
        {
            int len = 0;
            int count = 4;


            // Each byte adds 7 bits, and a set high bit means another byte follows, for at most 5
            // bytes, so 0x81 0x05 gives (1 << 7) | 5 = 133.
            while (count-- >= 0)
            {
                byte c = (byte)pInputFile.ReadByte();
                len = (len << 7) | (c & 0x7f);
                if ((c & 0x80) == 0)
                    break;
            }
            return len;
        }

        /**
 * Parse MPEG-4 AudioSpecificConfig.
 *
 * @param[in] buf pointer to AudioSpecificConfig
 * @param[in] buf_size size of AudioSpecificConfig bit sequence
 * @return Returns number of bits read.
 *
 * @see comments in libavcodec/mpeg4audio.c
 */
        public int ff_mpeg4audio_get_config(byte[] buf, int buf_size)
        {
            GetBitContext gb = new GetBitContext();
            gb.init_get_bits(buf, buf_size * 8);

            this.object_type = gb.get_object_type();
            this.sample_rate = gb.get_sample_rate(out this.sampling_index);
            this.chan_config = (int)gb.get_bits(4);
            this.sbr = -1;

            // Object type 5 signals SBR explicitly, so the extension sample rate and then the core
            // object type follow, and type 22 adds its own 4-bit channel configuration.
            if (this.object_type == 5)
            {
                this.ext_object_type = this.object_type;
                this.sbr = 1;
                this.ext_sample_rate = gb.get_sample_rate(out this.ext_sampling_index);
                this.object_type = gb.get_object_type();
                if (this.object_type == (22))
                    this.ext_chan_config = (int)gb.get_bits(4);

            }
            else
            {
                this.ext_object_type = 0; // MP4A

            }

            this.wFrameLengthFlag = (int)gb.get_bits(1);
            this.dependsOnCoreOrder = (int)gb.get_bits(1);
            this.extensionflag = (int)gb.get_bits(1);

            int bits_to_go = gb.get_bits_count();

            if (this.ext_object_type != 5)
            {
                // While more than 15 bits remain, the scan peeks 11 bits for the sync word 0x2b7
                // and slides one bit on each miss.
                for (int sync_extension = (buf_size * 8) - bits_to_go; sync_extension > 15; sync_extension--)
                {
                    if (gb.show_bits(11) == 0x2b7)
                    {
                        gb.get_bits(11);

                        this.ext_object_type = gb.get_object_type();
                        if (this.ext_object_type == 5)
                        {
                            this.sbr = (int)gb.get_bits1();
                        }
                        if (this.sbr == 1)
                        {
                            this.ext_sample_rate = gb.get_sample_rate(out this.ext_sampling_index);
                        }

                        break;
                    }
                    else
                    {
                        // No sync extension pattern found.
                        gb.get_bits1();
                    }
                }
            }

            // The count was taken before the sync extension scan, so bits consumed there are not
            // included.
            return bits_to_go;
        }

        public static int mp4_read_descr(Stream pInputFile, out int tag)
        {
            // The tag is a single byte, and the returned length counts only the descriptor's
            // payload.
            tag = (byte)pInputFile.ReadByte();
            return ff_mp4_read_descr_len(pInputFile);
        }
    }
}
