// Stand-in of the SDL3 bindings: the audio subsystem and one default playback device whose stream is fed through its get callback, as a device would pull it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SDL
{
    public struct SDL_AudioStream
    {
    }

    public enum SDL_AudioFormat
    {
        SDL_AUDIO_F32,
    }

    public struct SDL_AudioSpec
    {
        public SDL_AudioFormat format;
        public int channels;
        public int freq;
    }

    public enum SDL_ThreadPriority
    {
        SDL_THREAD_PRIORITY_TIME_CRITICAL,
    }

    [Flags]
    public enum SDL_InitFlags : uint
    {
        SDL_INIT_AUDIO = 0x10,
    }

    public static unsafe class SDL3
    {
        public const uint SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK = 1;

        private static SDL_InitFlags initialised;
        private static SDL_AudioStream* deviceStream;
        private static delegate* unmanaged[Cdecl]<IntPtr, SDL_AudioStream*, int, int, void> getCallback;
        private static IntPtr getCallbackUserdata;
        private static bool devicePaused;
        private static readonly List<byte> queued = new List<byte>();

        public static SDL_InitFlags SDL_WasInit(SDL_InitFlags flags) => initialised & flags;

        public static bool SDL_InitSubSystem(SDL_InitFlags flags)
        {
            initialised |= flags;
            return true;
        }

        public static void SDL_QuitSubSystem(SDL_InitFlags flags)
        {
            initialised &= ~flags;
        }

        /// <summary>Binds a new stream to the default playback device; the device starts paused.</summary>
        public static SDL_AudioStream* SDL_OpenAudioDeviceStream(uint devid, SDL_AudioSpec* spec, delegate* unmanaged[Cdecl]<IntPtr, SDL_AudioStream*, int, int, void> callback, IntPtr userdata)
        {
            if ((initialised & SDL_InitFlags.SDL_INIT_AUDIO) == 0 || devid != SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK)
                return null;

            deviceStream = (SDL_AudioStream*)NativeMemory.AllocZeroed((nuint)sizeof(SDL_AudioStream));
            getCallback = callback;
            getCallbackUserdata = userdata;
            devicePaused = true;
            queued.Clear();
            return deviceStream;
        }

        public static bool SDL_ResumeAudioStreamDevice(SDL_AudioStream* stream)
        {
            devicePaused = stream != deviceStream;
            return stream == deviceStream;
        }

        public static bool SDL_PauseAudioStreamDevice(SDL_AudioStream* stream)
        {
            devicePaused = true;
            return stream == deviceStream;
        }

        /// <summary>The thread's priority is left as it is here.</summary>
        public static bool SDL_SetCurrentThreadPriority(SDL_ThreadPriority priority) => true;

        public static bool SDL_PutAudioStreamData(SDL_AudioStream* stream, IntPtr buf, int len)
        {
            if (stream != deviceStream || len < 0)
                return false;

            queued.AddRange(new ReadOnlySpan<byte>((void*)buf, len).ToArray());
            return true;
        }

        public static bool SDL_SetAudioStreamGetCallback(SDL_AudioStream* stream, delegate* unmanaged[Cdecl]<IntPtr, SDL_AudioStream*, int, int, void> callback, IntPtr userdata)
        {
            if (stream != deviceStream)
                return false;

            getCallback = callback;
            getCallbackUserdata = userdata;
            return true;
        }

        public static void SDL_DestroyAudioStream(SDL_AudioStream* stream)
        {
            if (stream != deviceStream)
                return;

            NativeMemory.Free(stream);
            deviceStream = null;
            getCallback = null;
            queued.Clear();
        }

        /// <summary>Bytes put into the device's stream and not yet pulled.</summary>
        public static int DefaultPlaybackQueuedBytes => queued.Count;

        /// <summary>
        /// Pulls up to length bytes from the default playback device's stream, as the device would: the get callback
        /// is asked for the bytes the stream lacks first. A paused device, or one with no stream, pulls nothing.
        /// </summary>
        public static byte[] PullDefaultPlayback(int length)
        {
            if (deviceStream == null || devicePaused)
                return Array.Empty<byte>();

            if (queued.Count < length && getCallback != null)
                getCallback(getCallbackUserdata, deviceStream, length - queued.Count, length);

            int count = Math.Min(length, queued.Count);
            byte[] pulled = queued.GetRange(0, count).ToArray();
            queued.RemoveRange(0, count);
            return pulled;
        }
    }
}
