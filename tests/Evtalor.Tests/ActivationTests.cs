using System;
using System.Linq;
using System.Text;
using Evtalor.Activation;
using Xunit;

namespace Evtalor.Tests
{
    public class ActivationTests
    {
        public static byte[] Reply(params byte[][] records)
        {
            var text = "(version=1)\n(filled_slot_count=" + records.Length + ")\n(signature_size=70)\n" +
                string.Concat(records.Select((r, i) => $"(slot={i})\n(group_id={100 + i})\n"));
            return AaxBuilder.Concat(Encoding.ASCII.GetBytes(text), AaxBuilder.Concat(records.Select(r => AaxBuilder.Concat(r, new byte[] { (byte)'\n' })).ToArray()));
        }

        [Fact]
        public void RequestUrlCarriesTheEscapedAccountAndDevice()
        {
            var url = new CEvtalorActivation().CreateActivationRequest("me&you", "p+w", new byte[] { 1, 2, 3 }, "Model X", true);
            Assert.StartsWith("https://www.evtalor.com/cgi-bin/licensemgr.cgi?action=register&player_id=AQID&user_alias=me%26you&password=p%2Bw", url);
            Assert.EndsWith("&player_model=Model%20X", url);
            Assert.Contains("action=de-register", new CEvtalorActivation().CreateActivationRequest("a", "b", new byte[1], "m", false));
        }

        [Fact]
        public void ReplyIsParsedIntoItsRecords()
        {
            var first = AaxBuilder.ActivationRecord(new byte[] { 1, 2, 3, 4 });
            var second = AaxBuilder.ActivationRecord(AaxBuilder.ActivationBytes);
            Assert.Equal(AaxBuilder.Concat(first, second), new CEvtalorActivation().ParseActivationResponse(Reply(first, second)));
        }

        [Fact]
        public void ServerErrorBecomesTheResourceText()
        {
            var ex = Assert.Throws<CActivationException>(() => new CEvtalorActivation().ParseActivationResponse(Encoding.ASCII.GetBytes("(evtalor_error=BAD_LOGIN_ERROR)")));
            Assert.Equal("Incorrect username and/or password.", ex.Message);
            ex = Assert.Throws<CActivationException>(() => new CEvtalorActivation().ParseActivationResponse(Encoding.ASCII.GetBytes("(evtalor_error=SOMETHING_NEW)")));
            Assert.Equal("SOMETHING_NEW", ex.Message);
        }

        [Fact]
        public void MalformedRepliesGiveNull()
        {
            var parser = new CEvtalorActivation();
            Assert.Null(parser.ParseActivationResponse(Encoding.ASCII.GetBytes("(version=1)(filled_slot_count=1)(signature_size=64)")));
            Assert.Null(parser.ParseActivationResponse(Encoding.ASCII.GetBytes("(version=1)(filled_slot_count=1)(signature_size=70)(slot=0)(group_id=1)short")));
            Assert.Null(parser.ParseActivationResponse(Encoding.ASCII.GetBytes("(filled_slot_count=1)")));
        }
    }
}
