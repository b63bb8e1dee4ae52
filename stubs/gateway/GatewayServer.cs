// Stand-in for the K1 gateway server, which can't be had here: it speaks the K1 frame protocol on
// loopback so that the K1 TCP clients and the native SDK stand-in have a peer. It answers
// heartbeats, market requests and X2 requests, and relays X2 publishes to every client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace K1Gateway
{
    public sealed class GatewayServer
    {
        private static readonly byte[] Prefix = { 0xFD, 0xD7, 0xFD, 0xFD };
        private static readonly byte[] AesKey = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY1");
        private static readonly byte[] AesIv = Encoding.UTF8.GetBytes("0103050204060709");
        private const int HeadLen = 16;

        private readonly TcpListener listener;
        private readonly List<Socket> clients = new List<Socket>();

        public GatewayServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The port listened on, known once Start has run (port 0 picks a free one).</summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public int Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return Port;
        }

        /// <summary>Closes the listener and every connection, as a server that goes down.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (var client in clients)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var socket = listener.AcceptSocket();
                    lock (clients)
                    {
                        clients.Add(socket);
                    }
                    new Thread(() => ReceiveLoop(socket)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The listener was stopped; Mono throws InvalidOperationException for an accept after Stop.
            }
        }

        private void ReceiveLoop(Socket socket)
        {
            var buffer = new List<byte>();
            var chunk = new byte[65536];
            try
            {
                int read;
                while ((read = socket.Receive(chunk)) > 0)
                {
                    buffer.AddRange(chunk.Take(read));
                    Frame frame;
                    while ((frame = NextFrame(buffer)) != null)
                    {
                        Answer(socket, frame);
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (clients)
            {
                clients.Remove(socket);
            }
            socket.Close();
        }

        private sealed class Frame
        {
            public byte Protocol, Flag, Compress, Encrypt;
            public int Sequence;
            public byte[] Body;
        }

        /// <summary>Takes one whole frame off the front of the buffer, dropping bytes before a prefix.</summary>
        private static Frame NextFrame(List<byte> buffer)
        {
            int start = 0;
            while (start + Prefix.Length <= buffer.Count && !Prefix.SequenceEqual(buffer.Skip(start).Take(Prefix.Length)))
            {
                start++;
            }
            buffer.RemoveRange(0, Math.Min(start, buffer.Count));
            if (buffer.Count < HeadLen)
            {
                return null;
            }
            int length = ReadInt(buffer, 12);
            if (buffer.Count < HeadLen + length)
            {
                return null;
            }
            var frame = new Frame
            {
                Protocol = buffer[4],
                Flag = buffer[5],
                Compress = buffer[6],
                Encrypt = buffer[7],
                Sequence = ReadInt(buffer, 8),
                Body = buffer.Skip(HeadLen).Take(length).ToArray()
            };
            buffer.RemoveRange(0, HeadLen + length);
            if (frame.Encrypt == 1 && frame.Body.Length > 0)
            {
                frame.Body = Crypt(frame.Body, false);
            }
            return frame;
        }

        private static int ReadInt(List<byte> buffer, int offset)
        {
            return buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3];
        }

        private static byte[] Crypt(byte[] data, bool encrypt)
        {
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (var transform = encrypt ? aes.CreateEncryptor(AesKey, AesIv) : aes.CreateDecryptor(AesKey, AesIv))
                {
                    return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        private void Answer(Socket socket, Frame frame)
        {
            if (frame.Flag == 11)
            {
                var request = JObject.Parse(Encoding.UTF8.GetString(frame.Body));
                var response = new JObject
                {
                    ["Sequence"] = request["Sequence"],
                    ["ErrorNo"] = 0,
                    ["ErrorInfo"] = "",
                    ["ResponseResult"] = request["Params"]
                };
                frame.Protocol = 3;
                frame.Flag = 12;
                frame.Body = Encoding.UTF8.GetBytes(response.ToString(Newtonsoft.Json.Formatting.None));
                Send(socket, frame);
            }
            else if (frame.Protocol == 4 && frame.Flag == 0)
            {
                int end = Array.IndexOf(frame.Body, (byte)1);
                var fields = Encoding.UTF8.GetString(frame.Body, 0, Math.Max(end, 0)).Split('\u0002');
                var payload = frame.Body.Skip(end + 1).ToArray();
                string packType = fields[0];
                if (packType == "0" || packType == "9")
                {
                    fields[0] = "1";
                    frame.Body = X2Body(fields, payload);
                    Send(socket, frame);
                }
                if (packType == "9")
                {
                    fields[0] = "9";
                    fields[3] = "0";
                    frame.Sequence = 0;
                    frame.Body = X2Body(fields, payload);
                    Socket[] all;
                    lock (clients)
                    {
                        all = clients.ToArray();
                    }
                    foreach (var client in all)
                    {
                        Send(client, frame);
                    }
                }
            }
            else
            {
                // Heartbeats and any other frame go back as they came.
                Send(socket, frame);
            }
        }

        private static byte[] X2Body(string[] fields, byte[] payload)
        {
            var head = Encoding.UTF8.GetBytes(string.Join("\u0002", fields));
            return head.Concat(new byte[] { 1 }).Concat(payload).ToArray();
        }

        private static void Send(Socket socket, Frame frame)
        {
            var body = frame.Encrypt == 1 && frame.Body.Length > 0 ? Crypt(frame.Body, true) : frame.Body;
            var stream = new MemoryStream();
            stream.Write(Prefix, 0, Prefix.Length);
            stream.Write(new[] { frame.Protocol, frame.Flag, frame.Compress, frame.Encrypt }, 0, 4);
            stream.Write(BigEndian(frame.Sequence), 0, 4);
            stream.Write(BigEndian(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
            try
            {
                lock (socket)
                {
                    socket.Send(stream.ToArray());
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static byte[] BigEndian(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
