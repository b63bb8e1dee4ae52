/*
 * Holds shared helpers for the K1 TCP code: big-endian int conversion, the byte and int constants
 * that fill message header fields, and local IPv4 discovery. GetLocalIp tries a UDP route lookup
 * first and falls back to DNS when that yields nothing.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net.Security;
using System.Net;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Caching;
namespace JALROZO.K1TCP
{
	public class K1Util
	{
		/// <summary>
		/// Reverses the caller's array in place and then reads its first four bytes, so on a
		/// little-endian host four bytes are taken as big-endian: {0,0,1,0} becomes {0,1,0,0},
		/// which reads as 256.
		/// </summary>
		public static int Bytes2Int(byte[] bytes)
		{
			Array.Reverse(bytes);
			return BitConverter.ToInt32(bytes, 0);
		}

		/// <summary>
		/// Inverse of Bytes2Int on a little-endian host, where 256 yields {0,0,1,0}.
		/// </summary>
		public static byte[] Int2Bytes(int num)
		{
			byte[] bytes = BitConverter.GetBytes(num);
			Array.Reverse(bytes);
			return bytes;
		}

		/// <summary>
		/// These values are assigned to the Protocal, Flag, Compress and Encrypt header fields, as
		/// in the market request and response converters.
		/// </summary>
		public static byte PROTOCAL_K1_JSON = 1;
		public static byte PROTOCAL_K1_FILE = 2;
		public static byte PROTOCAL_K1_PB = 3;
		public static byte PROTOCAL_K1_X2 = 4;

		public static byte FLAG_NORMAL = 0;
		public static byte FLAG_HEARTBEAT = 1;
		public static byte FLAG_HANDSHAKE = 2;
		public static byte FLAG_RESTFUL_REQUEST = 3;
		public static byte FLAG_RESTFUL_RESPONSE = 4;
		public static byte FLAG_HTTP_UPLOAD_REQUEST = 5;
		public static byte FLAG_HTTP_UPLOAD_RESPONSE = 6;
		public static byte FLAG_HTTP_DOWNLOAD_REQUEST = 7;
		public static byte FLAG_HTTP_DOWNLOAD_RESPONSE = 8;
		public static byte FLAG_WEBSOCKET_REQUEST = 9;
		public static byte FLAG_WEBSOCKET_RESPONSE = 10;
		public static byte FLAG_MARKET_REQUEST = 11;
		public static byte FLAG_MARKET_RESPONSE = 12;

		public static byte COMPRESS_NONE = 0;
		public static byte COMPRESS_GZIP = 1;

		public static byte ENCRYPT_NONE = 0;
		public static byte ENCRYPT_JALRADEX = 1;
		public static byte ENCRYPT_SSL = 2;

		public static byte HEAD_FIRST = 0xFD;
		public static byte HEAD_SECOND = 0xD7;

		public static int X2_PACKET_REQUEST = 0;
		public static int X2_PACKET_ANSWER = 1;
		public static int X2_PACKET_PUBLISH = 9;

		public static int X2_PROTOCOL_PB = 0;
		public static int X2_PROTOCOL_STRUCT = 1;
		public static int X2_PROTOCOL_FIX = 2;

		public static string GetLocalIp()
		{
			string ip = string.Empty;

			try
			{
				// Connecting a UDP socket sends no packet; it only makes the OS choose a route and
				// bind a local endpoint, whose address is the interface used for outbound traffic.
				using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
				{
					socket.Connect("8.8.8.8", 65530);
					IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
					ip = endPoint.Address.ToString();
				}
			}
			catch (SocketException)
			{
			}
			finally
			{
				// Runs when the socket step threw or left the address empty, and returns the
				// host's first IPv4 DNS address, or empty if there is none. Exceptions from Dns
				// are not caught here.
				if (string.IsNullOrEmpty(ip))
				{
					string hostName = Dns.GetHostName();
					IPHostEntry host = Dns.GetHostEntry(hostName);
					var address = host.AddressList.FirstOrDefault(q => q.AddressFamily == AddressFamily.InterNetwork);
					ip = address?.ToString() ?? string.Empty;
				}
			}

			return ip;
		}
	}
}
