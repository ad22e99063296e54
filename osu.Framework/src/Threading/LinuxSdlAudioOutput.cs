using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ManagedBass;

namespace osu.Framework.Threading
{
    /// <summary>
    /// Linux-only pull output for the BASS mixer, fed through an SDL audio stream callback.
    /// </summary>
    internal sealed partial class LinuxSdlAudioOutput : IDisposable
    {
        private unsafe SDL.SDL_AudioStream* stream;
        private int mixer;
        private bool ownsAudioSubsystem;
        private GCHandle callbackHandle;
        private bool priorityRequested;
        private IntPtr nativeContext;
        private IntPtr nativeBridge;
        private IntPtr nativeBass;
        private IntPtr nativeSdl;

        private const int bytes_per_frame = 2 * sizeof(float);
        private const int frames_per_chunk = 128;
        internal bool NativeCallbackActive => nativeContext != IntPtr.Zero;

        /// <summary>
        /// Pauses the device bound to the stream, so callbacks stop until it is resumed; the stream
        /// and callback stay registered.
        /// </summary>
        public unsafe void Suspend()
        {
            if (stream != null)
                SDL.SDL3.SDL_PauseAudioStreamDevice(stream);
        }

        /// <summary>
        /// Called by SDL from native code. Exceptions must not escape, so any failure just drops
        /// this request.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe void onAudioRequested(IntPtr userdata, SDL.SDL_AudioStream* audioStream, int additionalAmount, int totalAmount)
        {
            try
            {
                ((LinuxSdlAudioOutput)GCHandle.FromIntPtr(userdata).Target!).supplyAudio(audioStream, additionalAmount);
            }
            catch
            {
                // Never unwind through SDL's C callback. The next callback can safely retry.
            }
        }

        /// <summary>
        /// Runs on SDL's audio thread. Only whole chunks are written, so slightly more than
        /// additionalAmount bytes can be queued.
        /// </summary>
        private unsafe void supplyAudio(SDL.SDL_AudioStream* audioStream, int additionalAmount)
        {
            // A mixer of 0 means there is no source yet (or it was disposed), so SDL gets no data
            // for this request.
            if (additionalAmount <= 0 || mixer == 0)
                return;

            // SDL requests audio from this callback thread, so raise only this thread.
            if (!priorityRequested)
            {
                // Set before the call so the priority change is attempted only once, even if it
                // fails.
                priorityRequested = true;
                SDL.SDL3.SDL_SetCurrentThreadPriority(SDL.SDL_ThreadPriority.SDL_THREAD_PRIORITY_TIME_CRITICAL);
            }

            // BASS keeps the current device per thread, so this callback thread selects device 0
            // before reading.
            Bass.CurrentDevice = 0;

            // Keep each chunk aligned to complete stereo frames while bounding the native stack buffer
            // independently of the size chosen by SDL.
            Span<byte> buffer = stackalloc byte[frames_per_chunk * bytes_per_frame];
            while (additionalAmount > 0)
            {
                int requested = Math.Min(additionalAmount, buffer.Length);
                // Rounds up to whole stereo float frames: a request of 10 bytes becomes 16. This
                // never exceeds the buffer because 1024 is already a multiple of 8.
                requested = (requested + bytes_per_frame - 1) / bytes_per_frame * bytes_per_frame;

                int read = Bass.ChannelGetData(mixer, (IntPtr)Unsafe.AsPointer(ref buffer[0]), requested);
                // ChannelGetData returns -1 on error; treat it as nothing read so the whole chunk
                // becomes silence.
                if (read < 0)
                    read = 0;

                // Pull backends must not underrun if BASS has no data immediately. Output silence for
                // the part that could not be read.
                if (read < requested)
                    buffer.Slice(read).Clear();

                // If SDL rejects the data, stop for this callback rather than retry in a loop.
                if (!SDL.SDL3.SDL_PutAudioStreamData(audioStream, (IntPtr)Unsafe.AsPointer(ref buffer[0]), requested))
                    break;

                // Can go below zero after rounding up, which ends the loop.
                additionalAmount -= requested;
            }
        }

        public unsafe void Dispose()
        {
            if (stream != null)
            {
                // Clears the callback before destroying the stream and before freeing the handle
                // below, so no late callback resolves a freed GCHandle.
                SDL.SDL3.SDL_SetAudioStreamGetCallback(stream, null, IntPtr.Zero);
                SDL.SDL3.SDL_DestroyAudioStream(stream);
                stream = null;
            }
            freeNativeCallback();

            if (callbackHandle.IsAllocated)
                callbackHandle.Free();

            // Zero mixer makes any later supplyAudio return early.
            mixer = 0;
            priorityRequested = false;

            // The audio subsystem is quit only if this instance initialised it, and only once.
            if (ownsAudioSubsystem)
            {
                SDL.SDL3.SDL_QuitSubSystem(SDL.SDL_InitFlags.SDL_INIT_AUDIO);
                ownsAudioSubsystem = false;
            }
        }
    }
}
