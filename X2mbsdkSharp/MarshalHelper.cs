using System;
using System.Runtime.InteropServices;
using System.Text;

namespace X2mbsdkSharp
{
  /// <summary>
  /// Copies between native memory and managed strings and byte arrays.
  /// </summary>
  internal static class MarshalHelper
  {
    internal static string IntPtrToStringAnsi(IntPtr ptr)
    {
      return ptr == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(ptr);
    }

    /// <summary>
    /// Decodes the bytes up to the NUL with the given encoding, the pair of SetRefValue(string,
    /// Encoding).
    /// </summary>
    internal static string IntPtrToString(IntPtr ptr, Encoding encoding)
    {
      if (ptr == IntPtr.Zero)
        return null;
      int length = 0;
      while (Marshal.ReadByte(ptr, length) != 0)
        ++length;
      return encoding.GetString(IntPtrToByte(ptr, length));
    }

    /// <summary>
    /// An unmanaged copy that the native call reads from; the native side keeps its own copy.
    /// </summary>
    internal static IntPtr ByteToIntPtr(byte[] data)
    {
      IntPtr ptr = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
      Marshal.Copy(data, 0, ptr, data.Length);
      return ptr;
    }

    internal static byte[] IntPtrToByte(IntPtr ptr, int length)
    {
      byte[] data = new byte[Math.Max(length, 0)];
      if (ptr != IntPtr.Zero && length > 0)
        Marshal.Copy(ptr, data, 0, length);
      return data;
    }
  }
}
