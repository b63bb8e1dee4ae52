/*
 * Wraps one native message pointer and forwards each getter and setter to the native SDK with that
 * pointer, with setters returning the native int status. Returned strings are read as ANSI through
 * MarshalHelper, except in GetRefValue(Encoding), and byte data is copied using a length obtained
 * from native code. Neither constructor is public, so callers get messages from X2MBClient, which
 * also sets DisposedValue when it releases the native message. Only Serialize checks the pointer
 * for zero. The file also holds the LoadLibraryFlags values that X2MBClient's constructor passes
 * when loading the helper libraries.
 */
using System;
using System.Text;

namespace X2mbsdkSharp
{
  /// <summary>
  /// The members are bit flags with the values of the Windows LoadLibraryEx flags, so they can be
  /// combined with the | operator.
  /// </summary>
  internal enum LoadLibraryFlags : uint
  {
    DONT_RESOLVE_DLL_REFERENCES = 1,
    LOAD_LIBRARY_AS_DATAFILE = 2,
    LOAD_WITH_ALTERED_SEARCH_PATH = 8,
    LOAD_IGNORE_CODE_AUTHZ_LEVEL = 16,
    LOAD_LIBRARY_AS_IMAGE_RESOURCE = 32,
    LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE = 64,
    LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 256,
    LOAD_LIBRARY_SEARCH_APPLICATION_DIR = 512,
    LOAD_LIBRARY_SEARCH_USER_DIRS = 1024,
    LOAD_LIBRARY_SEARCH_SYSTEM32 = 2048,
    LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 4096,
  }

  public class X2Message
  {
    private IntPtr _msgPtr;

    internal IntPtr X2MessagePtr => this._msgPtr;

    /// <summary>
    /// X2MBClient.ReleaseMessage sets this flag, and the accessors in this class do not read it.
    /// </summary>
    internal bool DisposedValue { get; set; }

    internal X2Message(IntPtr msgPtr)
    {
      this._msgPtr = msgPtr;
      this.DisposedValue = false;
    }

    private X2Message()
    {
    }

    public int ChangeRequest2Answer()
    {
      return NativeMethods.X2mbSdkChangeRequest2Answer(this._msgPtr);
    }

    public int SetPackType(int packType)
    {
      return NativeMethods.X2mbSdkSetPackType(this._msgPtr, packType);
    }

    public int GetPackType()
    {
      return NativeMethods.X2mbSdkGetPackType(this._msgPtr);
    }

    public int SetTopic(string topic)
    {
      return NativeMethods.X2mbSdkSetTopic(this._msgPtr, topic);
    }

    public string GetTopic()
    {
      IntPtr topic = NativeMethods.X2mbSdkGetTopic(this._msgPtr);
      return MarshalHelper.IntPtrToStringAnsi(topic);
    }

    public int SetPackId(long packId)
    {
      return NativeMethods.X2mbSdkSetPacketId(this._msgPtr, packId);
    }

    public long GetPackId()
    {
      return NativeMethods.X2mbSdkGetPacketId(this._msgPtr);
    }

    public int GetPackLen()
    {
      return NativeMethods.X2mbSdkGetPackLen(this._msgPtr);
    }

    public int SetReturnCode(int returnCode)
    {
      return NativeMethods.X2mbSdkSetReturnCode(this._msgPtr, returnCode);
    }

    public int GetReturnCode()
    {
      return NativeMethods.X2mbSdkGetReturnCode(this._msgPtr);
    }

    public int SetProtocol(int protocol)
    {
      return NativeMethods.X2mbSdkSetProtocol(this._msgPtr, protocol);
    }

    public int GetProtocol()
    {
      return NativeMethods.X2mbSdkGetProtocol(this._msgPtr);
    }

    public int SetService(string service)
    {
      return NativeMethods.X2mbSdkSetService(this._msgPtr, service);
    }

    public string GetService()
    {
      IntPtr service = NativeMethods.X2mbSdkGetService(this._msgPtr);
      return MarshalHelper.IntPtrToStringAnsi(service);
    }

    public int SetFnUrl(string fnUrl)
    {
      return NativeMethods.X2mbSdkSetFnUrl(this._msgPtr, fnUrl);
    }

    public string GetFnUrl()
    {
      IntPtr fnUrl = NativeMethods.X2mbSdkGetFnUrl(this._msgPtr);
      return MarshalHelper.IntPtrToStringAnsi(fnUrl);
    }

    public int SetToken(string token)
    {
      return NativeMethods.X2mbSdkSetToken(this._msgPtr, token);
    }

    public string GetToken()
    {
      IntPtr token = NativeMethods.X2mbSdkGetToken(this._msgPtr);
      return MarshalHelper.IntPtrToStringAnsi(token);
    }

    public int SetRefValue(string refValue)
    {
      // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on .NET Core and
      // later. A null value is sent as an empty byte array.
      byte[] refValueByte = Encoding.Default.GetBytes(refValue ?? string.Empty);
      return NativeMethods.X2mbSdkSetRefValue(this._msgPtr, refValueByte);
    }

    public string GetRefValue()
    {
      IntPtr refValue = NativeMethods.X2mbSdkGetRefValue(this._msgPtr);
      return MarshalHelper.IntPtrToStringAnsi(refValue);
    }

    /// <summary>
    /// Pair this with GetRefValue(Encoding) using the same encoding. Under UTF-8, é becomes the two
    /// bytes C3 A9, which the ANSI GetRefValue would read back as two characters on a single-byte
    /// code page.
    /// </summary>
    public int SetRefValue(string refValue, Encoding encoding)
    {
      byte[] refValueByte = encoding.GetBytes(refValue ?? string.Empty);
      return NativeMethods.X2mbSdkSetRefValue(this._msgPtr, refValueByte);
    }

    public string GetRefValue(Encoding encoding)
    {
      IntPtr refValue = NativeMethods.X2mbSdkGetRefValue(this._msgPtr);
      return MarshalHelper.IntPtrToString(refValue, encoding);
    }

    public int SetPackData(byte[] packData)
    {
      IntPtr packDataPtr = MarshalHelper.ByteToIntPtr(packData);
      return NativeMethods.X2mbSdkSetPackData(this._msgPtr, packDataPtr, packData.Length);
    }

    public byte[] GetPackData()
    {
      // The current length seeds packLen, which native code can update through the ref before that
      // many bytes are copied.
      int packLen = this.GetPackLen();
      IntPtr packDataPtr = NativeMethods.X2mbSdkGetPackData(this._msgPtr, ref packLen);
      return MarshalHelper.IntPtrToByte(packDataPtr, packLen);
    }

    public string GetTraceId()
    {
      IntPtr traceId = NativeMethods.X2mbSdkGetTraceId(this._msgPtr);
      return MarshalHelper.IntPtrToStringAnsi(traceId);
    }

    public int SetRoutingKey(string key)
    {
      return NativeMethods.X2mbSdkSetRoutingKey(this._msgPtr, key);
    }

    public string GetRoutingKey()
    {
      IntPtr key = NativeMethods.X2mbSdkGetRoutingKey(this._msgPtr);
      return MarshalHelper.IntPtrToStringAnsi(key);
    }

    public byte[] Serialize()
    {
      if (this._msgPtr == IntPtr.Zero)
        return null;
      // Native code writes the serialized length into out_buf_len, and that many bytes are copied
      // from the returned pointer.
      uint out_buf_len = 0;
      IntPtr serializedPtr = NativeMethods.X2mbSdkSerializeMessage(this._msgPtr, ref out_buf_len);
      return MarshalHelper.IntPtrToByte(serializedPtr, (int) out_buf_len);
    }
  }
}
