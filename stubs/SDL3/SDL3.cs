// Stand-in of the SDL3 bindings: the audio stream calls that the SDL audio output makes.
using System;

namespace SDL
{
    public struct SDL_AudioStream
    {
    }

    public enum SDL_ThreadPriority
    {
        SDL_THREAD_PRIORITY_LOW,
        SDL_THREAD_PRIORITY_NORMAL,
        SDL_THREAD_PRIORITY_HIGH,
        SDL_THREAD_PRIORITY_TIME_CRITICAL,
    }

    [Flags]
    public enum SDL_InitFlags : uint
    {
        SDL_INIT_AUDIO = 0x10,
    }

    public static unsafe class SDL3
    {
        public static bool SDL_PauseAudioStreamDevice(SDL_AudioStream* stream) => true;

        public static bool SDL_SetCurrentThreadPriority(SDL_ThreadPriority priority) => true;

        public static bool SDL_PutAudioStreamData(SDL_AudioStream* stream, IntPtr buf, int len) => true;

        public static bool SDL_SetAudioStreamGetCallback(SDL_AudioStream* stream, delegate* unmanaged[Cdecl]<IntPtr, SDL_AudioStream*, int, int, void> callback, IntPtr userdata) => true;

        public static void SDL_DestroyAudioStream(SDL_AudioStream* stream)
        {
        }

        public static void SDL_QuitSubSystem(SDL_InitFlags flags)
        {
        }
    }
}
