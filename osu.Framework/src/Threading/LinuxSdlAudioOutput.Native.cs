using System;
using System.Runtime.InteropServices;
using SDL;

namespace osu.Framework.Threading
{
    internal sealed partial class LinuxSdlAudioOutput
    {
        private const int sample_rate = 44100;

        /// <summary>
        /// Opens the default playback device for 32-bit float stereo, pulled through onAudioRequested from the given
        /// BASS mixer, and starts it. SDL's audio subsystem is initialised here when nothing else did, and is then
        /// owned, and quit, by this instance.
        /// </summary>
        public unsafe LinuxSdlAudioOutput(int mixer)
        {
            this.mixer = mixer;

            if (SDL3.SDL_WasInit(SDL_InitFlags.SDL_INIT_AUDIO) == 0)
            {
                if (!SDL3.SDL_InitSubSystem(SDL_InitFlags.SDL_INIT_AUDIO))
                    throw new InvalidOperationException("SDL's audio subsystem could not be initialised.");

                ownsAudioSubsystem = true;
            }

            callbackHandle = GCHandle.Alloc(this);
            var spec = new SDL_AudioSpec { format = SDL_AudioFormat.SDL_AUDIO_F32, channels = 2, freq = sample_rate };
            stream = SDL3.SDL_OpenAudioDeviceStream(SDL3.SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK, &spec, &onAudioRequested, GCHandle.ToIntPtr(callbackHandle));

            if (stream == null)
            {
                Dispose();
                throw new InvalidOperationException("The default playback device could not be opened.");
            }

            SDL3.SDL_ResumeAudioStreamDevice(stream);
        }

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
