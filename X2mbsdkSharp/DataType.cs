/*
 * Declares the types shared between the managed wrapper and the native SDK. These are the raw
 * callback delegates that take native pointers, the public delegates X2MBClient raises with
 * wrapped X2Message objects, the enums passed to native code as plain numbers, and the two
 * callback structs. X2MBClient binds its private handlers into those structs, and the handlers
 * convert pointers before raising the public events.
 */
using System;
using System.Runtime.InteropServices;

namespace X2mbsdkSharp
{
  internal delegate void OnConnect(IntPtr pUserData);

  internal delegate void OnDisConnect(IntPtr pUserData);

  internal delegate void OnPush(IntPtr msg, IntPtr pUserData);

  /// <summary>
  /// Receives a native array of arraySize message pointers, which X2MBClient turns into X2Message
  /// objects for OnX2mbDiscardPackets.
  /// </summary>
  public delegate void OnDiscardPackets(IntPtr packetIdArray, uint arraySize);

  internal delegate void OnMsg(IntPtr msg, IntPtr pUserData);

  public delegate void OnX2EventHandler(X2mbEventType eventId);

  /// <summary>
  /// The int result goes back to native code, and X2MBClient's handler always returns 0.
  /// </summary>
  public delegate int OnEventHandler(
    X2mbEventType eventId,
    IntPtr pEventData,
    IntPtr pUserData);

  public delegate void OnX2mbPush(X2Message msg);

  public delegate void OnX2mbMsg(X2Message msg);

  public delegate void OnX2mbConnect();

  public delegate void OnX2mbDisConnect();

  public delegate void OnX2mbDiscardPackets(System.Collections.Generic.IEnumerable<X2Message> packets);

  internal static class X2mbConstants
  {
    public const string DllName = "./X2MBSDK/x2mbsdk.dll";
    public const CallingConvention X2CallingConvention = CallingConvention.StdCall;
    public const CharSet X2CharSet = CharSet.Ansi;
    public const string X2MBClientCreateErrorMsg = "X2MBClient[X2mbsdkSharp] IntPtr Create Error";
    /// <summary>
    /// X2MBClient returns this code when its native handle is zero, and X2mbSdkGetErrorInfo maps it
    /// to the message above without a native call.
    /// </summary>
    public const int X2MBClientCreateErrorCode = -10000000;
  }

  public enum X2mbMsgType
  {
    X2MB_PACKTYPE_REQUEST,
    X2MB_PACKTYPE_ANSWER = 1,
    X2MB_PACKTYPE_PUBLISH = 9,
  }

  public enum X2mbEventType
  {
    X2_EVENT_RECONNECT_OUT_OF_LIMIT = 1,
  }

  /// <summary>
  /// No member has an explicit value, so each is numbered by position from 0. Inserting or
  /// reordering members changes the number that X2mbSdkSetOption passes on.
  /// </summary>
  public enum X2mbClientOption
  {
    CLIENT_OPTION_SERVER_HOST,
    CLIENT_OPTION_SERVER_PORT,
    CLIENT_OPTION_COMM_COMPRESS,
    CLIENT_OPTION_COMM_ENCRYPT,
    CLIENT_OPTION_AUTO_RECONNECT,
    CLIENT_OPTION_HEART_BEAT_INTVAL,
    CLIENT_OPTION_RECONNECT_MAX_COUNT,
    CLIENT_OPTION_RECONNECT_INTVAL,
    CLIENT_OPTION_LOG_DIR,
    CLIENT_OPTION_LOG_LEVEL,
    CLIENT_OPTION_ENABLE_TRACEID,
    CLIENT_OPTION_COMM_CERT_FILE,
    CLIENT_OPTION_ACCESS_AUTH_EANBLE,
    CLIENT_OPTION_ACCESS_ENC_CER_FILE,
    CLIENT_OPTION_RESRVED_1,
    CLIENT_OPTION_MAX_LOST_HEART_BEAT,
    CLIENT_OPTION_TCP_SENDBUF_SIZE,
    CLIENT_OPTION_TCP_RECVBUF_SIZE,
    CLIENT_OPTION_TCP_SEND_TIMEOUT,
    CLIENT_OPTION_TCP_RECV_TIMEOUT,
    CLIENT_OPTION_TCP_ENABLE_KEEPALIVE,
    CLIENT_OPTION_TCP_KEEPALIVE_IDLE,
    CLIENT_OPTION_TCP_KEEPALIVE_INTERVAL,
    CLIENT_OPTION_TCP_KEEPALVE_COUNT,
    CLIENT_OPTION_LOG_RESERVE_PERIOD,
  }

  /// <summary>
  /// Numbering starts at 1, so default(X2mbSdkConnectionStatus), which X2MBClient returns when it
  /// has no native handle, is 0 and matches no member.
  /// </summary>
  public enum X2mbSdkConnectionStatus
  {
    CONN_STATUS_CONNECTING = 1,
    CONN_STATUS_ESTABLISHED = 2,
    CONN_STATUS_DISCONNETED = 3,
  }

  public enum X2mbProtocolType
  {
    X2_PROTOCAL_PB,
    X2_PROTOCAL_STRUCT,
    X2_PROTOCAL_FIX,
  }

  /// <summary>
  /// C# structs use sequential layout by default, so the field order here is the order native code
  /// sees, and the same holds for X2mbCallback below.
  /// </summary>
  public struct X2MbEventCallback
  {
    public IntPtr X2mbUserData;
    public OnEventHandler X2mbOnEvent;
    public OnDiscardPackets X2mbOnDiscardPackets;
  }

  internal struct X2mbCallback
  {
    internal IntPtr X2mbUserData;
    internal OnConnect X2mbOnConnect;
    internal OnDisConnect X2mbOnDisConnect;
    internal OnPush X2mbOnPush;
    internal OnMsg X2mbOnMsg;
  }
}
