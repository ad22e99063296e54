// Stand-in of the BASS audio library's managed binding: the current device, and channels over PCM bytes that are read with ChannelGetData.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ManagedBass
{
    public static class Bass
    {
        private sealed class Channel
        {
            public byte[] Data = Array.Empty<byte>();
            public int Position;
        }

        private static readonly Dictionary<int, Channel> channels = new Dictionary<int, Channel>();

        [ThreadStatic]
        private static int currentDevice;

        /// <summary>Per thread, as in BASS.</summary>
        public static int CurrentDevice
        {
            get => currentDevice;
            set => currentDevice = value;
        }

        /// <summary>Makes a channel that plays the given PCM bytes once; returns its handle.</summary>
        public static int CreatePcmChannel(byte[] data)
        {
            lock (channels)
            {
                int handle = channels.Count + 1;
                channels.Add(handle, new Channel { Data = data });
                return handle;
            }
        }

        /// <summary>Copies up to length bytes from the channel's position and moves it on; -1 for an unknown handle.</summary>
        public static int ChannelGetData(int handle, IntPtr buffer, int length)
        {
            lock (channels)
            {
                if (!channels.TryGetValue(handle, out var channel))
                    return -1;

                int count = Math.Min(length, channel.Data.Length - channel.Position);
                Marshal.Copy(channel.Data, channel.Position, buffer, count);
                channel.Position += count;
                return count;
            }
        }
    }
}
