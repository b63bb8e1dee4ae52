/*
 * Wraps a SocketException with its own settable ErrorCode and Message. SocketErrorCode always
 * reads the wrapped exception, which the (int, string) constructor builds without arguments, so
 * there it does not follow ErrorCode.
 */
using System.Net.Sockets;

namespace JALROZO.K1TCP
{
	public class K1SocketException
	{
		private SocketException _exception;
		public K1SocketException()
		{
			this._exception = new SocketException();
		}

		public K1SocketException(int errorCode,string message)
		{
			this.ErrorCode = errorCode;
			this.Message = message;
			this._exception = new SocketException();
		}

		public K1SocketException(SocketException ex)
		{
			this._exception = ex;
			this.ErrorCode = ex.ErrorCode;
			this.Message = ex.Message;
		}

		public static K1SocketException GenMaxReConnException()
		{
			// The text says the reconnect limit was passed and reconnecting stops.
			return new K1SocketException(10888, $"超过最大重连次数，将停止重连");
		}

		public int ErrorCode { get; set; }
		public string Message { get; set; }
		public SocketError SocketErrorCode
		{
			get
			{
				return this._exception.SocketErrorCode;
			}
		}
	}
}
