/*
 * Converts between K1BaseMsg, whose RawData holds a text header followed by a binary body, and
 * K1X2Msg, which holds the header as typed properties plus the body bytes. K1X2MsgToK1BaseMsg
 * writes twelve UTF-8 fields separated by byte 2, ends the header with byte 1, then appends
 * PackData. K1BaseMsgToK1X2Msg does the reverse: it finds the first byte 1, splits the header with
 * ByteArraySplit and parses the fields by position. The field order is fixed in both directions,
 * so a change to one method must be mirrored in the other. The Request and Response methods are
 * thin aliases over these two converters.
 */
using System;
using System.IO;
using System.Collections.Generic;
using X2mbsdkSharp;
using System.Text;

namespace JALROZO.K1TCP
{
    public class K1X2Msg : IDisposable
    {
        public int PackType { get; set; }
        public int Sequence { get; set; }
        public String DestUrl { get; set; }
        public String SrcUrl { get; set; }
        public long PackId { get; set; }
        public int PackLen { get; set; }
        public int ReturnCode { get; set; }
        public int Protocol { get; set; }
        public String Service { get; set; }
        public String FnUrl { get; set; }
        public int Zone { get; set; }
        public String Token { get; set; }
        public string Reference { get; set; }
        public byte[] PackData { get; set; }

        /// <summary>
        /// Strings start empty rather than null, so the encoder writes an empty field for each of
        /// them. ReturnCode stays at its default 0 and PackData at null.
        /// </summary>
        public K1X2Msg()
        {
            this.Sequence = 0;
            this.DestUrl = "";
            this.SrcUrl = "";
            this.PackType = 0;
            this.PackId = 0;
            this.PackLen = 0;
            this.Protocol = 0;
            this.Service = "";
            this.FnUrl = "";
            this.Zone = 0;
            this.Token = "";
            this.Reference = "";
        }

        /// <summary>
        /// Splits on every occurrence of the split byte and decodes each piece as UTF-8. Adjacent
        /// or leading separators give empty strings, but a trailing separator adds nothing. For
        /// example, bytes 61 02 02 62 02 split on 2 give "a", "", "b".
        /// </summary>
        public static List<string> ByteArraySplit(byte[] srcArray, byte split)
        {
            List<string> dataList = new List<string>();
            int index = -1;
            int lastIndex = 0;
            for (int i = 0; i < srcArray.Length; i++)
            {
                if (srcArray[i] == split)
                {
                    index = i;
                    int len = index - lastIndex;
                    // len is 0 when the separator is the first byte or directly follows another
                    // separator, so an empty entry keeps later positions aligned.
                    if (len > 0)
                    {
                        byte[] item = new byte[len];
                        Array.Copy(srcArray, lastIndex, item, 0, len);
                        dataList.Add(Encoding.UTF8.GetString(item));
                    }
                    else
                    {
                        dataList.Add("");
                    }
                    lastIndex = i + 1;
                }
            }
            // This branch only picks up text after the last separator. When the array ends in a
            // separator, lastIndex equals the length and no empty tail is added.
            if (srcArray.Length > lastIndex)
            {
                int len = srcArray.Length - lastIndex;
                if (len > 0)
                {
                    byte[] itemEnd = new byte[len];
                    Array.Copy(srcArray, lastIndex, itemEnd, 0, len);
                    dataList.Add(Encoding.UTF8.GetString(itemEnd));
                }
                else
                {
                    dataList.Add("");
                }
            }
            return dataList;
        }

        /// <summary>
        /// Starts a request with the PB protocol and the request packet type. All other header
        /// fields keep the constructor defaults.
        /// </summary>
        static public K1X2Msg MakeRequestMsg()
        {
            K1X2Msg msg = new K1X2Msg();
            msg.Protocol = K1Util.X2_PROTOCOL_PB;
            msg.PackType = K1Util.X2_PACKET_REQUEST;
            return msg;
        }

        static public K1X2Msg K1BaseMsgToResponse(K1BaseMsg msg)
        {
            return K1BaseMsgToK1X2Msg(msg);
        }

        /// <summary>
        /// Sequence is copied unconditionally. The header is everything before the first byte 1,
        /// and the body is everything after it.
        /// </summary>
        static public K1X2Msg K1BaseMsgToK1X2Msg(K1BaseMsg msg)
        {
            K1X2Msg k1msg = new K1X2Msg();
            k1msg.Sequence = msg.Sequence;
            int index = -1;
            for (int i = 0; i < msg.RawData.Length; i++)
            {
                if (1 == msg.RawData[i])
                {
                    index = i;
                    break;
                }
            }
            // If byte 1 is missing or is the very first byte, index is not positive and the result
            // carries only Sequence, with every other field at its default and PackData null.
            if (index > 0)
            {
                byte[] headBytes = new byte[index];
                Array.Copy(msg.RawData, headBytes, index);
                List<string> headStrings = ByteArraySplit(headBytes, 2);
                // At least eleven fields (through Token) are required, or the header properties
                // keep their defaults while the body is still copied. int.Parse and long.Parse
                // throw on non-numeric text.
                if (headStrings.Count > 10)
                {
                    k1msg.PackType = int.Parse(headStrings[0]);
                    k1msg.DestUrl = headStrings[1];
                    k1msg.SrcUrl = headStrings[2];
                    k1msg.PackId = long.Parse(headStrings[3]);
                    k1msg.PackLen = int.Parse(headStrings[4]);
                    k1msg.ReturnCode = int.Parse(headStrings[5]);
                    k1msg.Protocol = int.Parse(headStrings[6]);
                    k1msg.Service = headStrings[7];
                    k1msg.FnUrl = headStrings[8];
                    k1msg.Zone = int.Parse(headStrings[9]);
                    k1msg.Token = headStrings[10];
                    // The encoder ends the header with Token, a separator, then Reference. When
                    // Reference is empty, the head ends in a separator and splits into exactly 11
                    // fields, so Reference stays "".
                    if (headStrings.Count > 11)
                    {
                        k1msg.Reference = headStrings[11];
                    }
                }

                // The body length comes from the bytes actually present, not from the PackLen
                // field parsed from the header.
                int packDataLen = msg.RawData.Length - (index + 1);
                if (packDataLen > 0)
                {
                    k1msg.PackData = new byte[packDataLen];
                    Array.Copy(msg.RawData, index + 1, k1msg.PackData, 0, packDataLen);
                }
                else
                {
                    // PackLen is forced to 0 so that re-encoding with K1X2MsgToK1BaseMsg writes no
                    // body.
                    k1msg.PackData = null;
                    k1msg.PackLen = 0;
                }
            }
            return k1msg;
        }

        static public K1BaseMsg RequestToK1BaseMsg(K1X2Msg msg)
        {
            return K1X2MsgToK1BaseMsg(msg);
        }

        /// <summary>
        /// The outer K1BaseMsg is marked as the K1 X2 protocol with normal flag, no compression and
        /// no encryption. Only RawData, Length and Sequence depend on the input.
        /// </summary>
        static public K1BaseMsg K1X2MsgToK1BaseMsg(K1X2Msg msg)
        {
            K1BaseMsg k1msg = new K1BaseMsg();
            k1msg.Protocal = K1Util.PROTOCAL_K1_X2;
            k1msg.Flag = K1Util.FLAG_NORMAL;
            k1msg.Compress = K1Util.COMPRESS_NONE;
            k1msg.Encrypt = K1Util.ENCRYPT_NONE;
            k1msg.Sequence = msg.Sequence;
            MemoryStream bodyData = new MemoryStream();

            BinaryWriter bw = new BinaryWriter(bodyData, new UTF8Encoding());
            // Byte 1 ends the header and byte 2 separates fields, matching the bytes searched for
            // and split on in K1BaseMsgToK1X2Msg.
            byte headEnd = 1;
            byte separator = 2;
            String field = msg.PackType.ToString();
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);


            field = msg.DestUrl;
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);

            field = msg.SrcUrl;
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);


            field = msg.PackId.ToString();
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);


            field = msg.PackLen.ToString();
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);

            field = msg.ReturnCode.ToString();
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);

            field = msg.Protocol.ToString();
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);

            field = msg.Service;
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);

            field = msg.FnUrl;
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);

            field = msg.Zone.ToString();
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);

            field = msg.Token;
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            bw.Write(separator);

            field = msg.Reference;
            if (!String.IsNullOrEmpty(field))
            {
                bw.Write(Encoding.UTF8.GetBytes(field));
            }
            // Reference is the last field, so it is followed by the header terminator instead of a
            // separator.
            bw.Write(headEnd);

            // The body is written only when PackLen is positive. A message with PackData but
            // PackLen 0 is sent without its body.
            if (msg.PackLen > 0)
            {
                bw.Write(msg.PackData);
            }
            bw.Close();
            bodyData.Close();
            bw.Dispose();
            bodyData.Dispose();

            // MemoryStream.ToArray still returns the written bytes after the stream is closed,
            // which is why it can be read after disposal.
            k1msg.RawData = bodyData.ToArray();
            k1msg.Length = k1msg.RawData.Length;
            return k1msg;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This is an empty hook for subclasses. The class itself holds nothing that needs
        /// releasing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

        }
    }
}
