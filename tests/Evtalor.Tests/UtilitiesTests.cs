using System.IO;
using Evtalor.AAXSDKNet;
using Xunit;

namespace Evtalor.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void BigEndianReadersAndShaServeTheOtherParts()
        {
            var stream = new MemoryStream();
            Utilities.WriteULong(stream, 0x01020304);
            stream.Write(new byte[] { 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 }, 0, 14);
            stream.Position = 0;
            Assert.Equal(0x01020304u, Utilities.ReadULong(stream));
            Assert.Equal((ushort)0x0506, Utilities.ReadUShort(stream));
            Assert.Equal(0x0708090A0B0C0D0EUL, Utilities.ReadULongLong(stream));
            Assert.Equal(0x0F1011u, Utilities.ReadBE24(stream));
            Assert.Equal((byte)18, Utilities.ReadByte(stream));
            var ex = Assert.Throws<AAXSDKException>(() => Utilities.ReadULong(stream));
            Assert.Equal(AAXSDKException.AudErrorCode.AUD_FILE_READ_FAIL, ex.GetError());

            var abc = System.Text.Encoding.ASCII.GetBytes("xabc");
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", System.BitConverter.ToString(Utilities.sha(abc, 1, 3)).Replace("-", ""));
            Assert.Equal(new byte[] { 1, 2, 0 }, Utilities.Realloc(new byte[] { 1, 2 }, 3));
        }
    }
}
