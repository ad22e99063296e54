// Stand-in of the BASS audio library's managed binding: the current device and reading a channel's data.
using System;

namespace ManagedBass
{
    public static class Bass
    {
        [ThreadStatic]
        private static int currentDevice;

        /// <summary>Per thread, as in BASS.</summary>
        public static int CurrentDevice
        {
            get => currentDevice;
            set => currentDevice = value;
        }

        public static int ChannelGetData(int handle, IntPtr buffer, int length)
        {
            return -1;
        }
    }
}
