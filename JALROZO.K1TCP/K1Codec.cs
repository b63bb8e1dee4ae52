/*
 * Converts K1BaseMsg to and from bytes. Encode writes a 16-byte header, then the body: the four
 * head bytes, the Protocal, Flag, Compress and Encrypt bytes, and the sequence and body length
 * with their BitConverter bytes reversed. Decode scans a receive buffer with IsHeader and
 * GetNextStart and builds messages through ToK1BaseMsg. It reports through proced how many bytes
 * it consumed, so the caller can keep the unconsumed tail for the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JALROZO.K1TCP
{
    public sealed class K1Codec
    {
        public static byte[] Encode(K1BaseMsg buffMsg)
        {
            using (var ms = new MemoryStream())
            {
                using (var bw = new BinaryWriter(ms, new UTF8Encoding()))
                {
                    // Only the first four Head bytes are written, whatever the array's length.
                    bw.Write(buffMsg.Head[0]);
                    bw.Write(buffMsg.Head[1]);
                    bw.Write(buffMsg.Head[2]);
                    bw.Write(buffMsg.Head[3]);

                    bw.Write(buffMsg.Protocal);
                    bw.Write(buffMsg.Flag);
                    bw.Write(buffMsg.Compress);
                    bw.Write(buffMsg.Encrypt);

                    // BitConverter gives machine order, and reversing makes the field big-endian
                    // on little-endian hosts; for example, sequence 1 goes out as 00 00 00 01.
                    var seqBytes = BitConverter.GetBytes(buffMsg.Sequence);
                    Array.Reverse(seqBytes);
                    bw.Write(seqBytes);

                    if (buffMsg.RawData == null)
                    {
                        // BinaryWriter writes int 0 as four zero bytes, so a null body yields a
                        // 16-byte frame with length 0.
                        bw.Write(0);
                    }
                    else if (buffMsg.Encrypt == K1Util.ENCRYPT_JALRADEX)
                    {
                        // The length field comes from the bytes AesEncrypt returns; the message's
                        // Length property is not read by Encode.
                        var encodeData = K1AESHelper.AesEncrypt(buffMsg.RawData);
                        var dataLenBytes = BitConverter.GetBytes(encodeData.Length);
                        Array.Reverse(dataLenBytes);
                        bw.Write(dataLenBytes);

                        bw.Write(encodeData);
                    }
                    else // ENCRYPT_NONE and any other value: the payload goes as it is
                    {
                        var dataLenBytes = BitConverter.GetBytes(buffMsg.RawData.Length);
                        Array.Reverse(dataLenBytes);
                        bw.Write(dataLenBytes);
                        bw.Write(buffMsg.RawData);
                    }

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// 返回已处理的字节数
        /// </summary>
        /// <param name="data"></param>
        /// <param name="proced"></param>
        /// <returns></returns>
        public static List<K1BaseMsg> Decode(byte[] data, int dataLen, out int proced)
        {
            // Null or empty data, or a dataLen past the array's end, consumes nothing.
            if (data == null || data.Length == 0 || dataLen > data.Length)
            {
                proced = 0;
                return new List<K1BaseMsg>();
            }
            var baseMsgList = new List<K1BaseMsg>();//保证回调的时候是卡顿的一批数据处理，提高批量处理的速度，但是增加批量等待时间的包

            // The stream stops at dataLen, so the remaining-length checks in ToK1BaseMsg count
            // only valid bytes.
            using (var ms = new MemoryStream(data, 0, dataLen))
            {
                using (var br = new BinaryReader(ms, new UTF8Encoding()))
                {

                    while (ms.Position < dataLen)
                    {
                        if (IsHeader(data, (int)ms.Position, dataLen))
                        {
                            var baseMsg = ToK1BaseMsg(br);
                            // null means an incomplete frame, and ToK1BaseMsg has left the
                            // position at its header. proced therefore stops before the frame, and
                            // it is decoded again when more bytes arrive.
                            if (baseMsg == null)
                            {
                                break;//数据包不完整；// !!!!注意：出现1、丢包，长度译码错误都会一场循环。
                            }
                            // The header, and any body read, is already consumed, so skipping
                            // moves on; a negative length, for example, consumes only the 16
                            // header bytes.
                            if (baseMsg.Sequence < 0 || baseMsg.Length < 0 || baseMsg.Length > 100000000)
                            {//兼容错误的包和业务包。
                                continue;//异常的包直接跳过，优先保证后面的包可以正确译码到
                            }

                            baseMsgList.Add(baseMsg);
                        }
                        else
                        {
                            //当前位置不是包头，继续匹配下一个包头
                            int nextStart = GetNextStart(data, (int)ms.Position, dataLen);
                            // 0 means no marker lies ahead. Breaking leaves proced at the current
                            // position, so the unmatched bytes stay for the next call, where a
                            // marker split across reads can complete.
                            if (nextStart <= 0)
                            {
                                break;//继续接收和匹配后面数据
                            }

                            //包头错乱.丢掉一段数据，继续解析下一个包头
                            K1TcpLoggerFactory.Logger.LogError($"unpack drop dirty data:{(nextStart - ms.Position)}");
                            // The skipped bytes count as processed.
                            ms.Position = nextStart;

                        }

                    }
                    // Every byte before this position was decoded, skipped or dropped; the bytes
                    // after it are a partial frame or unmatched data.
                    proced = (int)ms.Position;
                    return baseMsgList;
                }
            }
        }

        //返回null表示拆包失败
        private static K1BaseMsg ToK1BaseMsg(BinaryReader br)
        {
            // Reads from the current position, which Decode has checked starts with the marker.
            var stream = br.BaseStream;
            // With fewer than 16 bytes left it returns null without moving, so Decode stops there.
            if ((stream.Length - stream.Position) < K1BaseMsg.HEAD_LEN)
            {
                return null;
            }

            var baseMsg = new K1BaseMsg();

            //前面已经判断包头，这里直接跳过
            br.BaseStream.Position += K1BaseMsg.HEAD_PREFIX.Length;

            baseMsg.Protocal = br.ReadByte();
            baseMsg.Flag = br.ReadByte();
            baseMsg.Compress = br.ReadByte();
            baseMsg.Encrypt = br.ReadByte();
            var seqBytes = new byte[4];
            // Bytes are stored from index 3 down, which reverses the wire order into
            // BitConverter's order; e.g. 00 00 01 00 gives 256 on a little-endian host.
            for (int i = 3; i >= 0; i--)
            {
                seqBytes[i] = br.ReadByte();
            }
            baseMsg.Sequence = BitConverter.ToInt32(seqBytes, 0);
            var dataLenBytes = new byte[4];
            for (int i = 3; i >= 0; i--)
            {
                dataLenBytes[i] = br.ReadByte();
            }
            var dataLen = BitConverter.ToInt32(dataLenBytes, 0);
            // A zero, negative or oversized length has no body read; such lengths are later dropped
            // by Decode's range check instead of waiting for a body that never comes.
            if (dataLen <= 0 || dataLen > 100000000)
            {
                baseMsg.Length = dataLen;
                baseMsg.RawData = new byte[0];
                return baseMsg;
            }

            // For an incomplete body, rewinds the 16 header bytes so the whole frame is read again
            // once more data arrives.
            if ((stream.Length - stream.Position) < dataLen)
            {
                br.BaseStream.Position -= K1BaseMsg.HEAD_LEN;//重新读取
                return null;
            }

            byte[] byteData = br.ReadBytes(dataLen);

            // Any other Encrypt value leaves Length 0 and RawData null. That passes Decode's range
            // check, so such a message is passed on with no body.
            if (baseMsg.Encrypt == K1Util.ENCRYPT_JALRADEX)
            {
                try
                {
                    var deData = K1AESHelper.AesDecrypt(byteData);
                    baseMsg.Length = deData.Length;
                    baseMsg.RawData = deData;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // A body that does not decrypt is dropped by Decode's range check.
                    baseMsg.Length = -1;
                }
            }
            else if (baseMsg.Encrypt == K1Util.ENCRYPT_NONE)//不处理或者其他加密
            {
                baseMsg.Length = dataLen;
                baseMsg.RawData = byteData;
            }

            return baseMsg;

        }

        private static bool IsHeader(byte[] data, int startIdx, int dataLen)
        {
            // Needs four bytes left before dataLen; with fewer it returns false, which sends
            // Decode to GetNextStart.
            if (dataLen > data.Length || startIdx < 0 || (dataLen - startIdx) < K1BaseMsg.HEAD_PREFIX.Length)
            {
                return false;
            }
            if (data[startIdx] != K1BaseMsg.HEAD_PREFIX[0]
                || data[startIdx + 1] != K1BaseMsg.HEAD_PREFIX[1]
                || data[startIdx + 2] != K1BaseMsg.HEAD_PREFIX[2]
                || data[startIdx + 3] != K1BaseMsg.HEAD_PREFIX[3]
                )
            {
                return false;
            }
            return true;
        }

        //从startIdx开始,第一个包头的位置
        private static int GetNextStart(byte[] data, int startIdx, int dataLen)
        {

            if (dataLen > data.Length || startIdx < 0)
            {
                return 0;//当前字节数组长度小于不合法，不返回起始idx
            }

            // Returns the first index from startIdx whose four bytes match the marker; the last
            // three positions can never hold one.
            for (int i = startIdx; i < dataLen; i++)
            {
                if (IsHeader(data, i, dataLen))
                {
                    return i;
                }
            }

            return 0;

        }
    }

}
