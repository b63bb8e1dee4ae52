/*
 * Checks K1Codec and the message converters against fixed expectations. These cover the 16-byte
 * frame header, encrypted bodies, decoding of concatenated frames from one buffer with junk before
 * them and a partial frame after, the header-only heartbeat, and field-by-field round trips of X2
 * messages and market requests and responses. Decode reports in proced how many bytes it consumed.
 * The tests feed the unconsumed tail back in, as the next read from a stream would.
 */
using System.Linq;
using System.Text;
using JALROZO.K1TCP;
using Xunit;

namespace K1Tests
{
    public class CodecTests
    {
        /// <summary>
        /// Length is set to the UTF-8 byte count of body, so the header length matches RawData.
        /// </summary>
        private static K1BaseMsg Frame(byte encrypt, int sequence, string body)
        {
            var raw = Encoding.UTF8.GetBytes(body);
            return new K1BaseMsg { Protocal = K1Util.PROTOCAL_K1_X2, Flag = K1Util.FLAG_NORMAL, Encrypt = encrypt, Sequence = sequence, RawData = raw, Length = raw.Length };
        }

        [Fact]
        public void RoundTripPlainAndEncrypted()
        {
            byte[] plain = K1Codec.Encode(Frame(K1Util.ENCRYPT_NONE, 258, "hello"));
            // The header is the prefix FD D7 FD FD, then protocol 4, flag 0, compress 0 and
            // encrypt 0. Then come sequence 258 = 0x0102 as 00 00 01 02 and body length 5 as 00 00
            // 00 05, both big-endian.
            Assert.Equal(new byte[] { 0xFD, 0xD7, 0xFD, 0xFD, 4, 0, 0, 0, 0, 0, 1, 2, 0, 0, 0, 5 }, plain.Take(16));
            byte[] aes = K1Codec.Encode(Frame(K1Util.ENCRYPT_JALRADEX, 7, "hello"));
            // The 32 bytes are 16 header bytes plus one 16-byte block, because the 5-byte body is
            // padded up to a whole block when encrypted. The next assertion checks that the body
            // no longer reads as the plain text.
            Assert.Equal(32, aes.Length);
            Assert.False(aes.Skip(16).SequenceEqual(Encoding.UTF8.GetBytes("hello")));

            var both = plain.Concat(aes).ToArray();
            var msgs = K1Codec.Decode(both, both.Length, out int proced);
            Assert.Equal(both.Length, proced);
            Assert.Equal(new[] { 258, 7 }, msgs.Select(m => m.Sequence));
            Assert.All(msgs, m => Assert.Equal("hello", Encoding.UTF8.GetString(m.RawData)));
            // Length after decoding is the plain 5 bytes, not the 16 on the wire.
            Assert.Equal(5, msgs[1].Length);
        }

        [Fact]
        public void PartialFrameIsKeptAndDirtyBytesAreSkipped()
        {
            byte[] first = K1Codec.Encode(Frame(K1Util.ENCRYPT_NONE, 1, "one"));
            byte[] second = K1Codec.Encode(Frame(K1Util.ENCRYPT_NONE, 2, "two"));
            // The data is 3 junk bytes, a whole 19-byte frame, then 18 bytes of the next frame:
            // its 16-byte header and 2 of its 3 body bytes.
            var data = new byte[] { 1, 2, 3 }.Concat(first).Concat(second.Take(18)).ToArray();

            var msgs = K1Codec.Decode(data, data.Length, out int proced);
            Assert.Equal(new[] { 1 }, msgs.Select(m => m.Sequence));
            // proced = 3 + 19 = 22, so the junk counts as consumed and the partial frame does not.
            Assert.Equal(3 + first.Length, proced);

            // The 18 kept bytes plus the final 1 make the second frame whole.
            var rest = data.Skip(proced).Concat(second.Skip(18)).ToArray();
            msgs = K1Codec.Decode(rest, rest.Length, out proced);
            Assert.Equal("two", Encoding.UTF8.GetString(msgs.Single().RawData));
            Assert.Equal(rest.Length, proced);
        }

        [Fact]
        public void HeartbeatIsHeaderOnly()
        {
            byte[] data = K1Codec.Encode(K1HeartbeatMsg.getSingleton());
            Assert.Equal(16, data.Length);
            Assert.True(K1HeartbeatMsg.IsHeartbeatMsg(K1Codec.Decode(data, data.Length, out _).Single()));
        }

        [Fact]
        public void X2MsgRoundTripWithAndWithoutPayload()
        {
            // PackData includes a 0 byte, and the comparison below checks that it survives intact.
            var msg = new K1X2Msg { PackType = 9, Sequence = 12, DestUrl = "topic/a", PackId = 34, ReturnCode = -2, Protocol = 1, Service = "svc", FnUrl = "fn", Zone = 3, Token = "tk", Reference = "ref", PackData = new byte[] { 1, 2, 0, 9 }, PackLen = 4 };
            var back = K1X2Msg.K1BaseMsgToK1X2Msg(K1X2Msg.K1X2MsgToK1BaseMsg(msg));
            // PackId is compared as 34L because it is a long, and a boxed int 34 would not equal a
            // boxed long.
            Assert.Equal(new object[] { 9, 12, "topic/a", 34L, 4, -2, 1, "svc", "fn", 3, "tk", "ref" },
                new object[] { back.PackType, back.Sequence, back.DestUrl, back.PackId, back.PackLen, back.ReturnCode, back.Protocol, back.Service, back.FnUrl, back.Zone, back.Token, back.Reference });
            Assert.Equal(msg.PackData, back.PackData);

            var empty = K1X2Msg.MakeRequestMsg();
            empty.Service = "svc";
            empty.PackData = new byte[] { 5 };
            var emptyBack = K1X2Msg.K1BaseMsgToK1X2Msg(K1X2Msg.K1X2MsgToK1BaseMsg(empty));
            Assert.Equal("svc", emptyBack.Service);
            // PackLen was left as MakeRequestMsg made it. The round trip gives null data and
            // PackLen 0, so the one-byte PackData was not carried.
            Assert.Null(emptyBack.PackData);
            Assert.Equal(0, emptyBack.PackLen);
        }

        [Fact]
        public void MarketRequestAndResponseThroughEncryptedFrames()
        {
            var req = new K1MarketRequest { Sequence = 5, Method = "quote", Headers = "h", Params = new byte[] { 1, 2, 3 } };
            byte[] wire = K1Codec.Encode(K1MarketRequest.RequestToK1BaseMsg(req));
            var frame = K1Codec.Decode(wire, wire.Length, out _).Single();
            Assert.Equal(K1Util.FLAG_MARKET_REQUEST, frame.Flag);
            Assert.Equal(K1Util.ENCRYPT_JALRADEX, frame.Encrypt);
            var reqBack = K1MarketRequest.K1BaseMsgToRequest(frame);
            Assert.Equal(new object[] { 5, "quote", "h" }, new object[] { reqBack.Sequence, reqBack.Method, reqBack.Headers });
            Assert.Equal(req.Params, reqBack.Params);

            var res = new K1MarketResponse { Sequence = 5, ErrorNo = 3, ErrorInfo = "e", ResponseResult = new byte[] { 9 } };
            // The response is checked through K1BaseMsg only, without Encode and Decode.
            var resFrame = K1MarketResponse.ResponseToK1BaseMsg(res);
            Assert.Equal(K1Util.FLAG_MARKET_RESPONSE, resFrame.Flag);
            var resBack = K1MarketResponse.K1BaseMsgToResponse(resFrame);
            Assert.Equal(new object[] { 5, 3, "e" }, new object[] { resBack.Sequence, resBack.ErrorNo, resBack.ErrorInfo });
            Assert.Equal(res.ResponseResult, resBack.ResponseResult);
        }
    }
}
