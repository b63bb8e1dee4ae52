using System;
using System.IO;
using System.Runtime.InteropServices;

namespace X2mbsdkSharp
{
  /// <summary>
  /// Loads a helper library ahead of the SDK so that the SDK finds it already in the process. A
  /// file that is not there is skipped.
  /// </summary>
  internal sealed class NativeLibraryHandle
  {
    private const int RTLD_NOW = 2;
    private const int RTLD_GLOBAL = 0x100;

    internal NativeLibraryHandle(string path, LoadLibraryFlags flags)
    {
      if (!File.Exists(path))
        return;
      // Under Mono on Linux kernel32.dll is the runtime itself and has no LoadLibraryEx.
      if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        LoadLibraryEx(path, IntPtr.Zero, flags);
      else
        dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, LoadLibraryFlags flags);

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string fileName, int flags);
  }
}
