/*
 * Reads MSB-first bit fields from a private copy of a byte buffer, keeping the position as a bit
 * index. Each read loads a big-endian 32-bit window at the byte holding the index, shifts off the
 * bits already consumed in that byte and keeps the top n bits. get_bits advances the index and
 * show_bits does not. The last two helpers read the escape-coded object type and sample rate.
 */
namespace Evtalor.AAXSDKNet
{
    internal class GetBitContext
    {
        private byte[] buffer;
        private int index;
        private int size_in_bits;

        private const int MIN_CACHE_BITS = 25;

        private uint AV_RB32(int buffer_offset)
        {
            // Bytes past the end of the buffer read as zero, so with AB CD left the result is
            // 0xABCD0000.
            int len = buffer.Length - buffer_offset;

            if (len >= 4)
            {
                return
                    (((uint)(buffer[buffer_offset + 0])) << 24) |
                    (((uint)(buffer[buffer_offset + 1])) << 16) |
                    (((uint)(buffer[buffer_offset + 2])) << 8) |
                    (((uint)(buffer[buffer_offset + 3])));
            }
            else if (len == 3)
            {
                return
                    (((uint)(buffer[buffer_offset + 0])) << 24) |
                    (((uint)(buffer[buffer_offset + 1])) << 16) |
                    (((uint)(buffer[buffer_offset + 2])) << 8);
            }
            else if (len == 2)
            {
                return
                    (((uint)(buffer[buffer_offset + 0])) << 24) |
                    (((uint)(buffer[buffer_offset + 1])) << 16);
            }
            else
            {
                return (((uint)(buffer[buffer_offset + 0])) << 24);
            }
        }

        private static uint NEG_SSR32(uint a, int s)
        {
            return (uint)(((uint)a) >> (32 - s));
        }

        /// <summary>
        /// Returns the top s bits of a as an unsigned value, for s from 1 to 32.
        /// </summary>
        private static uint NEG_USR32(uint a, int s)
        {
            return (uint)(((uint)a) >> (32 - s));
        }

        public void init_get_bits(byte[] buffer, int bit_size)
        {
            // Rounds the bit count up to whole bytes, so 13 bits copy 2 bytes, and the caller's
            // buffer must hold at least that many.
            int buf_size = (bit_size + 7) >> 3;

            if (buf_size < 0 || bit_size < 0)
            {
                buf_size = bit_size = 0;
                buffer = null;
            }


            this.buffer = new byte[buf_size];

            for (int i = 0; i < buf_size; i++)
            {
                this.buffer[i] = buffer[i];
            }

            this.size_in_bits = bit_size;
            this.index = 0;
        }

        public int get_bits_count()
        {
            return this.index;
        }

        public void skip_bits_long(int n)
        {
            this.index += n;
        }

        public uint get_bits(int n)
        {
            int ret;
            int re_index = (int)this.index;
            int re_cache = 0;

            // Shifting off up to 7 of the 32 loaded bits leaves 25 valid ones, so n stays within 1
            // to 25. With index 3 and first byte 0xB4, n = 5 gives binary 10100, which is 20.
            int tmp = ((int)AV_RB32((int)re_index >> 3));
            re_cache = (int)(tmp << ((int)re_index & 7));

            ret = (int)NEG_USR32((uint)re_cache, n);

            re_index += n;

            this.index = re_index;

            return (uint)ret;
        }

        public uint get_bits1()
        {
            return this.get_bits(1);
        }

        public uint show_bits(int n)
        {
            int ret;
            int re_index = (int)index;
            int re_cache = 0;

            re_cache = (int)(AV_RB32(((((int)re_index) >> 3)))) << ((int)re_index & 7);

            ret = (int)NEG_USR32((uint)re_cache, n);
            return (uint)ret;
        }

        public int get_object_type()
        {
            // A 5-bit value of 31 escapes to 32 plus the next 6 bits, so 31 followed by 000010
            // yields 34.
            int object_type = (int)this.get_bits(5);
            if (object_type == 31)
                object_type = 32 + (int)this.get_bits(6);

            return object_type;
        }

        public int get_sample_rate(out int index)
        {
            // Index 15 means an explicit 24-bit rate follows, and any other index looks up the
            // table, so 4 gives 44100.
            index = (int)this.get_bits(4);
            return (index == 0x0f)
                ? (int)this.get_bits(24)
                : MPEG4AudioConfig.ff_mpeg4audio_sample_rates[index];
        }
    }
}
