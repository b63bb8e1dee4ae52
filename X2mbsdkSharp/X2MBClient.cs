/*
 * Wraps one native client handle, which is created in the constructor after two helper libraries
 * are loaded and destroyed once by Dispose or the finalizer. Most calls first check the handle and
 * return X2MBClientCreateErrorCode, null, an empty string or a default value when it is zero, so a
 * failed creation shows up as a code rather than an exception. Init and SetEventCallback store
 * structs of delegates bound to this instance and hand them to native code, which then calls the
 * private X2On handlers. Those handlers wrap message pointers in X2Message objects and raise the
 * public events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace X2mbsdkSharp
{
  public class X2MBClient : IDisposable
  {
    private readonly IntPtr clientPtr;
    private string version;
    private X2mbCallback x2mbCallback;
    private X2MbEventCallback x2MbEventCallback;
    private bool disposedValue;

    public event OnX2mbPush OnPush;
    public event OnX2mbMsg OnMsg;
    public event OnX2mbConnect OnConnect;
    public event OnX2mbDisConnect OnDisConnect;
    public event OnX2EventHandler OnEventHandler;
    public event OnX2mbDiscardPackets OnDiscardPackets;

    public X2MBClient()
    {
      // Both helper libraries sit in the X2MBSDK folder under the application base directory and
      // are loaded before the client is created. With LOAD_WITH_ALTERED_SEARCH_PATH, Windows
      // resolves a library's dependencies from that library's own folder.
      string path1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "X2MBSDK", "x2sdklog.dll");
      string path2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "X2MBSDK", "x2mbcrypto.dll");
      new NativeLibraryHandle(path1, LoadLibraryFlags.LOAD_WITH_ALTERED_SEARCH_PATH);
      new NativeLibraryHandle(path2, LoadLibraryFlags.LOAD_WITH_ALTERED_SEARCH_PATH);
      this.clientPtr = NativeMethods.X2mbSdkCreateClient();
    }

    public string GetX2mbSdkVersion()
    {
      // The version is cached, but a null, empty or whitespace result is queried again on the next
      // call.
      if (string.IsNullOrWhiteSpace(this.version))
      {
        IntPtr pResponseMessage = NativeMethods.X2mbSdkGetVersion();
        this.version = MarshalHelper.IntPtrToStringAnsi(pResponseMessage);
      }
      return this.version;
    }
    public string X2mbSdkGetLocalAddr()
    {
      if (this.clientPtr == IntPtr.Zero)
        return null;
      IntPtr conPtr = NativeMethods.X2mbSdkGetLocalAddr(this.clientPtr);
      return MarshalHelper.IntPtrToStringAnsi(conPtr);
    }

    public string X2mbSdkGetPeerAddr()
    {
      if (this.clientPtr == IntPtr.Zero)
        return null;
      IntPtr conPtr = NativeMethods.X2mbSdkGetPeerAddr(this.clientPtr);
      return MarshalHelper.IntPtrToStringAnsi(conPtr);
    }

    public string X2mbSdkGetErrorInfo(int errorCode)
    {
      // A code of 0 yields null, and the creation sentinel yields the fixed message with no native
      // call. Any other code goes to the native lookup.
      if (errorCode == 0)
        return null;
      if (errorCode == X2mbConstants.X2MBClientCreateErrorCode)
        return X2mbConstants.X2MBClientCreateErrorMsg;
      IntPtr clientErrPtr = NativeMethods.X2mbSdkGetErrorInfo(this.clientPtr, errorCode);
      return MarshalHelper.IntPtrToStringAnsi(clientErrPtr);
    }

    public int X2mbSdkSetOption(X2mbClientOption option, string confValue)
    {
      return this.clientPtr == IntPtr.Zero ? X2mbConstants.X2MBClientCreateErrorCode : NativeMethods.X2mbSdkSetOption(this.clientPtr, option, confValue);
    }

    public int X2mbSdkInit()
    {
      if (this.clientPtr == IntPtr.Zero)
        return X2mbConstants.X2MBClientCreateErrorCode;
      // Each call builds a new struct that binds the four native callbacks to this instance's
      // handlers. Keeping the struct in a field keeps those delegates referenced by this client,
      // and Dispose later detaches them from the same field.
      this.x2mbCallback = new X2mbCallback();
      this.x2mbCallback.X2mbOnConnect += new OnConnect(this.X2OnConnect);
      this.x2mbCallback.X2mbOnDisConnect += new OnDisConnect(this.X2OnDisConnect);
      this.x2mbCallback.X2mbOnMsg += new OnMsg(this.X2OnMsg);
      this.x2mbCallback.X2mbOnPush += new OnPush(this.X2OnPush);
      GC.KeepAlive(this.x2mbCallback);
      return NativeMethods.X2mbSdkInit(this.clientPtr, this.x2mbCallback, null);
    }

    public int X2mbSdkSetEventCallback()
    {
      if (this.clientPtr == IntPtr.Zero)
        return X2mbConstants.X2MBClientCreateErrorCode;
      // Follows the same pattern as X2mbSdkInit, this time for the event and discarded-packet
      // callbacks.
      this.x2MbEventCallback = new X2MbEventCallback();
      this.x2MbEventCallback.X2mbOnEvent += new OnEventHandler(this.X2OnEvent);
      this.x2MbEventCallback.X2mbOnDiscardPackets += new OnDiscardPackets(this.X2OnDiscardPackets);
      GC.KeepAlive(this.x2MbEventCallback);
      return NativeMethods.X2mbSdkSetEventCallback(this.clientPtr, this.x2MbEventCallback);
    }

    /// <summary>
    /// BeginInvoke runs each handler on a thread pool thread, so native code gets 0 back without
    /// waiting for the handlers. Only the event id is forwarded.
    /// </summary>
    private int X2OnEvent(X2mbEventType eventId, IntPtr pEventData, IntPtr pUserData)
    {
      OnX2EventHandler eventHandler = this.OnEventHandler;
      if (eventHandler != null)
      {
        // BeginInvoke takes one target at a time.
        foreach (OnX2EventHandler handler in eventHandler.GetInvocationList())
          handler.BeginInvoke(eventId, null, null);
      }
      return 0;
    }

    private void X2OnDiscardPackets(IntPtr packetIdArray, uint arraySize)
    {
      OnX2mbDiscardPackets onDiscardPackets = this.OnDiscardPackets;
      if (onDiscardPackets == null)
        return;
      // The native array is valid only during this callback, so it is read into a list before the
      // handler is called.
      onDiscardPackets(new List<X2Message>(this.IntPtrToX2MessageArray(packetIdArray, (int) arraySize)));
    }

    /// <summary>
    /// arraySize counts pointers, not bytes. For example, with 8-byte pointers, i = 3 reads offset
    /// 24. Null entries yield null.
    /// </summary>
    public IEnumerable<X2Message> IntPtrToX2MessageArray(IntPtr pointerArray, int arraySize)
    {
      for (int i = 0; i < arraySize; ++i)
        yield return this.CreateMessage(Marshal.ReadIntPtr(pointerArray, i * IntPtr.Size));
    }

    public int X2mbSdkGetLastError()
    {
      return this.clientPtr == IntPtr.Zero ? X2mbConstants.X2MBClientCreateErrorCode : NativeMethods.X2mbSdkGetLastError(this.clientPtr);
    }

    public string X2mbSdkGetLastErrorInfo()
    {
      // An empty string, not null, marks either a missing client or a zero pointer from native
      // code, unlike the address getters, which return null.
      if (this.clientPtr == IntPtr.Zero)
        return string.Empty;
      IntPtr lastError = NativeMethods.X2mbSdkGetLastErrorInfo(this.clientPtr);
      return lastError == IntPtr.Zero ? string.Empty : MarshalHelper.IntPtrToStringAnsi(lastError);
    }

    public int X2mbSdkConnect()
    {
      return this.clientPtr == IntPtr.Zero ? X2mbConstants.X2MBClientCreateErrorCode : NativeMethods.X2mbSdkConnect(this.clientPtr);
    }

    public void X2mbSdkDisConnect()
    {
      if (this.clientPtr == IntPtr.Zero)
        return;
      NativeMethods.X2mbSdkDisConnect(this.clientPtr);
    }

    public X2mbSdkConnectionStatus X2mbSdkGetConnectionStatus()
    {
      // The default value is 0, which is none of the named statuses, so callers can tell a missing
      // client from a real status.
      return this.clientPtr == IntPtr.Zero ? default(X2mbSdkConnectionStatus) : NativeMethods.X2mbSdkGetConnectionStatus(this.clientPtr);
    }

    public int X2mbSdkPing(string ip, int port, ref int latency)
    {
      // The ping calls do not use the client handle, but a missing client returns the creation
      // error code without pinging, as the other calls do.
      if (this.clientPtr == IntPtr.Zero)
        return X2mbConstants.X2MBClientCreateErrorCode;
      return NativeMethods.X2mbSdkPing(ip, port, ref latency);
    }

    public int X2mbSdkPingRealBackend(string ip, int port, ref int latency)
    {
      if (this.clientPtr == IntPtr.Zero)
        return X2mbConstants.X2MBClientCreateErrorCode;
      return NativeMethods.X2mbSdkPingRealBackend(ip, port, ref latency);
    }

    private X2Message CreateMessage(IntPtr msgPtr)
    {
      // A zero pointer becomes null, so event handlers and SendMsg responses can receive null.
      return msgPtr == IntPtr.Zero ? null : new X2Message(msgPtr);
    }

    public X2Message CreateEmptyMessage()
    {
      // The returned message holds native memory that is freed through ReleaseMessage, since
      // X2Message does not free it.
      return this.clientPtr == IntPtr.Zero ? null : new X2Message(NativeMethods.X2mbSdkCreateEmptyMessage(this.clientPtr));
    }

    public void ReleaseMessage(X2Message x2Message)
    {
      // Null messages, zero pointers and messages already released return without a native call.
      if (this.clientPtr == IntPtr.Zero || x2Message == null || (x2Message.X2MessagePtr == IntPtr.Zero || x2Message.DisposedValue))
        return;
      // The flag is set before the native release, so a second call for the same message stops at
      // the check above.
      x2Message.DisposedValue = true;
      NativeMethods.X2mbSdkReleaseMessage(this.clientPtr, x2Message.X2MessagePtr);
    }

    public X2Message X2mbSdkDeserializeMessage(byte[] data)
    {
      if (data == null || this.clientPtr == IntPtr.Zero)
        return null;
      // The bytes go to native code as a pointer plus the array length, and a zero result from
      // deserialization gives null.
      IntPtr pData = MarshalHelper.ByteToIntPtr(data);
      uint byteLength = (uint) data.Length;
      IntPtr messagePtr = NativeMethods.X2mbSdkDeserializeMessage(this.clientPtr, pData, byteLength);
      return this.CreateMessage(messagePtr);
    }

    public int X2mbSdkSendMsgAsync(X2Message requestMessage)
    {
      return NativeMethods.X2mbSdkSendMsgAsync(this.clientPtr, requestMessage.X2MessagePtr);
    }

    public int X2mbSdkSendMsg(X2Message requestMessage, ref X2Message reponseMessage, int timeoutMs)
    {
      // The response pointer starts at zero. If native code leaves it unset, reponseMessage
      // becomes null while the status code is still returned.
      IntPtr reponseMessagePtr = IntPtr.Zero;
      int num = NativeMethods.X2mbSdkSendMsg(this.clientPtr, requestMessage.X2MessagePtr, ref reponseMessagePtr, timeoutMs);
      reponseMessage = this.CreateMessage(reponseMessagePtr);
      return num;
    }

    private void X2OnPush(IntPtr messagePtr, IntPtr userDataPtr)
    {
      // The event is copied to a local first, so a handler removed between the null check and the
      // call cannot cause a null reference. The user-data pointer is ignored.
      OnX2mbPush onPush = this.OnPush;
      if (onPush == null)
        return;
      onPush(this.CreateMessage(messagePtr));
    }

    private void X2OnMsg(IntPtr messagePtr, IntPtr userDataPtr)
    {
      OnX2mbMsg onMsg = this.OnMsg;
      if (onMsg == null)
        return;
      onMsg(this.CreateMessage(messagePtr));
    }

    private void X2OnDisConnect(IntPtr userDataPtr)
    {
      // Connection events carry no data, and the user-data pointer is ignored.
      OnX2mbDisConnect onDisConnect = this.OnDisConnect;
      if (onDisConnect == null)
        return;
      onDisConnect();
    }

    private void X2OnConnect(IntPtr userDataPtr)
    {
      OnX2mbConnect onConnect = this.OnConnect;
      if (onConnect == null)
        return;
      onConnect();
    }
    protected virtual void Dispose(bool disposing)
    {
      // The disposedValue flag makes this body run once, so the native client is destroyed a
      // single time.
      if (!this.disposedValue)
      {
        // Managed cleanup runs only from Dispose(), and the finalizer skips it. Removing freshly
        // created delegates works because delegates with the same target and method compare equal.
        if (disposing)
        {
          this.version = null;
          this.x2mbCallback.X2mbOnConnect -= new OnConnect(this.X2OnConnect);
          this.x2mbCallback.X2mbOnDisConnect -= new OnDisConnect(this.X2OnDisConnect);
          this.x2mbCallback.X2mbOnMsg -= new OnMsg(this.X2OnMsg);
          this.x2mbCallback.X2mbOnPush -= new OnPush(this.X2OnPush);
          GC.SuppressFinalize(this.x2mbCallback);
          this.x2MbEventCallback.X2mbOnEvent -= new OnEventHandler(this.X2OnEvent);
          this.x2MbEventCallback.X2mbOnDiscardPackets -= new OnDiscardPackets(this.X2OnDiscardPackets);
          GC.SuppressFinalize(this.x2MbEventCallback);
        }
        // The native client is destroyed on both paths, after the callbacks have been detached
        // when disposing.
        NativeMethods.X2mbSdkDestroyClient(this.clientPtr);
        this.disposedValue = true;
      }
    }

    ~X2MBClient()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      this.Dispose(true);
      // The finalizer is suppressed because the native client has already been destroyed.
      GC.SuppressFinalize(this);
    }
  }
}
