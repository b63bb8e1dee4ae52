/*
 * Converts market requests and responses to and from K1BaseMsg frames. The whole object is
 * serialized to JSON, UTF-8 encoded and stored as RawData, and the reverse path decodes RawData
 * back into the object. The outgoing header bytes are fixed constants from K1Util, and only the
 * flag differs between the two directions.
 */
using System;
using System.Text;

namespace JALROZO.K1TCP
{
	public class K1MarketRequest : IDisposable
	{
		public int Sequence { get; set; }
		public string Method { get; set; }
		public string Headers { get; set; }
		public byte[] Params { get; set; }

		/// <summary>
		/// The whole object, Sequence included, is rebuilt from the JSON payload, and msg.Sequence
		/// is not consulted.
		/// </summary>
		public static K1MarketRequest K1BaseMsgToRequest(K1BaseMsg msg)
		{
			var jsonStr = UTF8Encoding.UTF8.GetString(msg.RawData);
			return Newtonsoft.Json.JsonConvert.DeserializeObject<K1MarketRequest>(jsonStr);
		}

		public static K1BaseMsg RequestToK1BaseMsg(K1MarketRequest req)
		{
			K1BaseMsg msg = new K1BaseMsg();
			msg.Protocal = K1Util.PROTOCAL_K1_PB;
			msg.Flag = K1Util.FLAG_MARKET_REQUEST;
			msg.Compress = K1Util.COMPRESS_NONE;
			msg.Encrypt = K1Util.ENCRYPT_JALRADEX;
			msg.Sequence = req.Sequence;
			// Json.NET writes the Params byte array as a base64 string inside the JSON.
			string jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(req);
			msg.RawData = UTF8Encoding.UTF8.GetBytes(jsonStr);
			// Length counts UTF-8 bytes, not characters, so "é" adds 2.
			msg.Length = msg.RawData.Length;
			return msg;
		}


		#region Support nested using
		public void Dispose()
		{
		}
		#endregion
	}

	public class K1MarketResponse : IDisposable
	{
		public int Sequence { get; set; }
		public int ErrorNo { get; set; }
		public string ErrorInfo { get; set; }
		public byte[] ResponseResult { get; set; }

		/// <summary>
		/// As with requests, Sequence is read from the JSON payload, not from the frame header.
		/// </summary>
		public static K1MarketResponse K1BaseMsgToResponse(K1BaseMsg msg)
		{
			var jsonStr = UTF8Encoding.UTF8.GetString(msg.RawData);
			return Newtonsoft.Json.JsonConvert.DeserializeObject<K1MarketResponse>(jsonStr);
		}

		public static K1BaseMsg ResponseToK1BaseMsg(K1MarketResponse res)
		{
			K1BaseMsg msg = new K1BaseMsg();
			msg.Protocal = K1Util.PROTOCAL_K1_PB;
			msg.Flag = K1Util.FLAG_MARKET_RESPONSE;
			msg.Compress = K1Util.COMPRESS_NONE;
			msg.Encrypt = K1Util.ENCRYPT_JALRADEX;
			msg.Sequence = res.Sequence;
			string jsonStr = Newtonsoft.Json.JsonConvert.SerializeObject(res);
			msg.RawData = UTF8Encoding.UTF8.GetBytes(jsonStr);
			msg.Length = msg.RawData.Length;
			return msg;
		}

		#region Support nested using
		public void Dispose()
		{
		}
		#endregion
	}
}
