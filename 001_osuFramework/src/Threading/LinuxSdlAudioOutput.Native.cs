using System;
using System.Runtime.InteropServices;

namespace osu.Framework.Threading
{
    internal sealed partial class LinuxSdlAudioOutput
    {
        /// <summary>
        /// Releases the native callback's context block and the native libraries it loaded, if any, and clears the
        /// fields, so the managed callback is the only one left.
        /// </summary>
        private void freeNativeCallback()
        {
            if (nativeContext != IntPtr.Zero)
                Marshal.FreeHGlobal(nativeContext);

            foreach (var library in new[] { nativeBridge, nativeBass, nativeSdl })
            {
                if (library != IntPtr.Zero)
                    NativeLibrary.Free(library);
            }

            nativeContext = nativeBridge = nativeBass = nativeSdl = IntPtr.Zero;
        }
    }
}
