/*
 * Declares the native SDK entry points. A client handle from X2mbSdkCreateClient is passed to the
 * connection, option, callback and error calls and to message creation, and message handles then
 * go to the per-field getters and setters. Only X2mbSdkSetRefValue has managed code, which appends
 * a NUL before the native call. Strings go in as managed strings marshalled with
 * X2mbConstants.X2CharSet, while getters hand back IntPtr for the caller to read with
 * MarshalHelper. Byte payloads cross as unmanaged pointers with a separate length.
 */
using System;
using System.Runtime.InteropServices;

namespace X2mbsdkSharp
{
  /// <summary>
  /// P/Invoke declarations of the native SDK. String getters return a NUL-terminated ANSI string
  /// that the native side owns.
  /// </summary>
  internal static class NativeMethods
  {
    /// <summary>
    /// The returned handle is the client argument of the calls below, up to X2mbSdkDestroyClient.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkCreateClient();

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern void X2mbSdkDestroyClient(IntPtr client);

    /// <summary>
    /// Declared as IntPtr rather than string because a string return would make the marshaller free
    /// the native-owned text after copying it. MarshalHelper.IntPtrToStringAnsi copies the text out
    /// and gives null for IntPtr.Zero.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetVersion();

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetLocalAddr(IntPtr client);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetPeerAddr(IntPtr client);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetErrorInfo(IntPtr client, int errorCode);

    /// <summary>
    /// The option value is always a string, whatever the option. The marshaller copies it to a
    /// NUL-terminated native string that lives for the duration of this call only.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetOption(IntPtr client, X2mbClientOption option, string confValue);

    /// <summary>
    /// The delegate is marshalled to a native function pointer that does not keep it alive. The
    /// caller must hold a reference to the delegate for as long as the native side may call it, or
    /// the garbage collector can collect it.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkInit(IntPtr client, X2mbCallback callback, string pUserData);

    /// <summary>
    /// The same lifetime rule as for the X2mbSdkInit callback applies to this delegate.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetEventCallback(IntPtr client, X2MbEventCallback callback);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkGetLastError(IntPtr client);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetLastErrorInfo(IntPtr client);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkConnect(IntPtr client);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern void X2mbSdkDisConnect(IntPtr client);

    /// <summary>
    /// The enum crosses as its underlying integer, so its member values must match the native ones.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern X2mbSdkConnectionStatus X2mbSdkGetConnectionStatus(IntPtr client);

    /// <summary>
    /// Needs no client handle. The native side writes latency into the caller's int through the
    /// reference, while the int return carries the call's own result.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkPing(string ip, int port, ref int latency);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkPingRealBackend(string ip, int port, ref int latency);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkCreateEmptyMessage(IntPtr client);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern void X2mbSdkReleaseMessage(IntPtr client, IntPtr msg);

    /// <summary>
    /// data must point at length readable bytes, as MarshalHelper.ByteToIntPtr gives; a 40-byte
    /// array is passed as that pointer and 40u. That buffer is AllocHGlobal memory that the caller
    /// frees with Marshal.FreeHGlobal after the call.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkDeserializeMessage(IntPtr client, IntPtr data, uint length);

    /// <summary>
    /// The returned pointer and the count written into length together give the serialized bytes,
    /// which MarshalHelper.IntPtrToByte(ptr, (int)length) copies into a managed array. A length
    /// above int.MaxValue turns negative in that cast, and the helper then gives an empty array.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkSerializeMessage(IntPtr msg, ref uint length);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSendMsgAsync(IntPtr client, IntPtr msg);

    /// <summary>
    /// response is passed by reference so that the native side can store the answer's message
    /// handle in the caller's variable. The int return is separate from that handle.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSendMsg(IntPtr client, IntPtr msg, ref IntPtr response, int timeoutMs);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkChangeRequest2Answer(IntPtr msg);

    /// <summary>
    /// The pack type crosses as a plain int, and nothing on this side checks its value.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetPackType(IntPtr msg, int packType);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkGetPackType(IntPtr msg);

    /// <summary>
    /// Setters take managed strings, which the marshaller copies for the call only. Getters such as
    /// X2mbSdkGetTopic return IntPtr for the reason given at X2mbSdkGetVersion.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetTopic(IntPtr msg, string topic);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetTopic(IntPtr msg);

    /// <summary>
    /// PacketId is a C# long, so it crosses as a 64-bit integer both ways.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetPacketId(IntPtr msg, long packId);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern long X2mbSdkGetPacketId(IntPtr msg);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkGetPackLen(IntPtr msg);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetReturnCode(IntPtr msg, int returnCode);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkGetReturnCode(IntPtr msg);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetProtocol(IntPtr msg, int protocol);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkGetProtocol(IntPtr msg);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetService(IntPtr msg, string service);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetService(IntPtr msg);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetFnUrl(IntPtr msg, string fnUrl);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetFnUrl(IntPtr msg);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetToken(IntPtr msg, string token);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetToken(IntPtr msg);

    /// <summary>
    /// The native side reads the reference value up to its NUL, so the bytes cross with one
    /// appended.
    /// </summary>
    internal static int X2mbSdkSetRefValue(IntPtr msg, byte[] refValue)
    {
      // The array is one byte longer than the input, and new zero-fills it, so its last byte is
      // the NUL. For example, {0x61, 0x62} becomes {0x61, 0x62, 0x00} and an empty input becomes
      // {0x00}. A null input throws NullReferenceException here.
      byte[] terminated = new byte[refValue.Length + 1];
      Array.Copy(refValue, terminated, refValue.Length);
      // The byte[] is marshalled as a pointer to its first element for the call. Any zero byte
      // inside refValue ends the value at that point on the native side.
      return X2mbSdkSetRefValueNative(msg, terminated);
    }

    /// <summary>
    /// EntryPoint binds this private name to the native export X2mbSdkSetRefValue, which leaves
    /// that name free for the managed wrapper above.
    /// </summary>
    [DllImport(X2mbConstants.DllName, EntryPoint = "X2mbSdkSetRefValue", CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    private static extern int X2mbSdkSetRefValueNative(IntPtr msg, byte[] refValue);

    /// <summary>
    /// Read this with MarshalHelper.IntPtrToString and the encoding the bytes were written in. That
    /// helper scans to the NUL itself instead of assuming ANSI.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetRefValue(IntPtr msg);

    /// <summary>
    /// packData and length describe an unmanaged buffer such as the one ByteToIntPtr returns. For
    /// an empty array that helper still allocates one byte, so the call gets a valid pointer with
    /// length 0.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetPackData(IntPtr msg, IntPtr packData, int length);

    /// <summary>
    /// The native side writes the byte count into length. MarshalHelper.IntPtrToByte copies that
    /// many bytes, and it gives an empty array for a zero pointer or for a length of 0 or less.
    /// </summary>
    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetPackData(IntPtr msg, ref int length);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetTraceId(IntPtr msg);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern int X2mbSdkSetRoutingKey(IntPtr msg, string key);

    [DllImport(X2mbConstants.DllName, CallingConvention = X2mbConstants.X2CallingConvention, CharSet = X2mbConstants.X2CharSet)]
    internal static extern IntPtr X2mbSdkGetRoutingKey(IntPtr msg);
  }
}
