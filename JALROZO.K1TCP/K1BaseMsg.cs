/*
 * Holds one protocol frame: a four-byte head marker, four single-byte fields, a sequence number, a
 * payload length and the payload bytes. K1Codec converts it to and from a 16-byte wire header plus
 * body.
 */
using System;

namespace JALROZO.K1TCP
{
    public class K1BaseMsg : IDisposable
    {
        internal const int HEAD_LEN = 16;
        internal static readonly byte[] HEAD_PREFIX = new Byte[] { K1Util.HEAD_FIRST, K1Util.HEAD_SECOND, K1Util.HEAD_FIRST, K1Util.HEAD_FIRST };
        public byte[] Head { get; set; } = HEAD_PREFIX;
        public byte Protocal { get; set; }
        public byte Flag { get; set; }
        public byte Compress { get; set; }
        public byte Encrypt { get; set; }
        public int Sequence { get; set; }
        public int Length { get; set; }
        public byte[] RawData { get; set; }

        public void Dispose()
        {
            //释放
        }
    }
}
