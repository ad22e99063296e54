/*
 * Tests a screenshotter that captures a target drawable's pixels when its draw node is drawn, and
 * an SDL playback output that pulls PCM bytes from a BASS channel. A shared helper builds a
 * renderer, a 2×2 green target and the screenshotter, and returns a draw action. Capture requests
 * are completed by drawing a frame through that action. The audio tests pull bytes through
 * SDL3.PullDefaultPlayback and check whole-frame reads, the queued remainder, silence after the
 * data runs out or on a read error, and teardown.
 */
using ManagedBass;
using osu.Framework.Allocation;
using osu.Framework.Graphics;
using osu.Framework.Graphics.Containers;
using osu.Framework.Graphics.Shaders;
using osu.Framework.Graphics.Veldrid;
using osu.Framework.Graphics.Visualisation;
using osu.Framework.Platform;
using osu.Framework.Threading;
using osuTK;
using osuTK.Graphics;
using SDL;

namespace Tests
{
    public class Part001MediaTests
    {
        /// <summary>
        /// Empty shader handed to the screenshotter so it can be constructed without real shader
        /// code.
        /// </summary>
        private class Shader : IShader
        {
        }

        /// <summary>
        /// One RGBA pixel in the target's colour; four of them make the 16-byte buffer expected for
        /// the 2×2 target.
        /// </summary>
        private static readonly byte[] green = { 0, 255, 0, 255 };

        /// <summary>
        /// Wires the target and screenshotter into one container and injects a host and the
        /// renderer, so drawing needs no running game.
        /// </summary>
        private static (PersistentScreenshotter Screenshotter, Drawable Target, Action Draw) screenshotter()
        {
            var renderer = new VeldridRenderer();
            var screen = new Container<Drawable>();
            var target = new Drawable { Position = new Vector2(3, 4), Size = new Vector2(2, 2), Colour = new Color4(0, 1, 0, 1) };
            screen.Add(target);
            var shooter = new PersistentScreenshotter(target, new Shader());
            screen.Add(shooter);
            DependencyInjector.Inject(shooter, new GameHost(), renderer);
            ulong frame = 0;
            // Each call uses a fresh frame number; the null-conditional skips drawing when no
            // capture is pending and so no node is made.
            return (shooter, target, () => shooter.GenerateDrawNodeSubtree(++frame, 0, false)?.Draw(renderer));
        }

        [Fact]
        public void CaptureGivesTargetImage()
        {
            var (shooter, _, draw) = screenshotter();
            // The capture is requested before the frame, so the draw below completes the task and
            // Result does not block.
            var task = shooter.CaptureAsync();
            draw();
            using var image = task.Result;
            Assert.Equal((2, 2), (image.Width, image.Height));
            Assert.Equal(new SixLabors.ImageSharp.PixelFormats.Rgba32(0, 255, 0, 255), image[1, 1]);

            // an image asked for in the frame of a submitted capture is served too
            using var request = new PersistentScreenshotter.BufferedCaptureRequest { Buffer = new byte[16], ByteCount = 16 };
            task = shooter.CaptureAsync();
            var submitted = shooter.SubmitCaptureToBufferAsync(request);
            draw();
            Assert.True(submitted.IsCompleted && task.IsCompleted);
            using var sameFrame = task.Result;
            Assert.Equal(image[1, 1], sameFrame[1, 1]);
        }

        [Fact]
        public void BufferTwoPhaseAndEmptyCaptures()
        {
            var (shooter, target, draw) = screenshotter();
            byte[] expected = Enumerable.Repeat(green, 4).SelectMany(b => b).ToArray();

            var bufferTask = shooter.CaptureToBufferAsync(16);
            draw();
            // Compares only the first ByteCount bytes of the returned buffer, here 16: 2×2 pixels
            // at 4 bytes each.
            Assert.Equal(expected, bufferTask.Result.Buffer.AsSpan(0, bufferTask.Result.ByteCount).ToArray());

            using var request = new PersistentScreenshotter.BufferedCaptureRequest { Buffer = new byte[16], ByteCount = 16 };
            var submitted = shooter.SubmitCaptureToBufferAsync(request);
            draw();
            // Submitting only schedules the capture; the caller's buffer is still zero after the
            // draw until the completion step copies the pixels in.
            Assert.All(request.Buffer, b => Assert.Equal(0, b));
            var completed = shooter.CompleteCaptureToBufferAsync(submitted.Result).Result;
            // Completion writes into the request's own array rather than a new one.
            Assert.Same(request.Buffer, completed.Buffer);
            Assert.Equal(expected, completed.Buffer);

            // with no capture asked for, no node is made
            Assert.Null(shooter.GenerateDrawNodeSubtree(99, 0, false));
            // A zero-sized target gives a null image and a buffer result with no bytes, rather
            // than an error.
            target.Size = default;
            var imageTask = shooter.CaptureAsync();
            bufferTask = shooter.CaptureToBufferAsync(16);
            draw();
            Assert.Null(imageTask.Result);
            Assert.Equal(0, bufferTask.Result.ByteCount);
        }

        [Fact]
        public void SdlOutputPullsMixerSamplesInWholeFrames()
        {
            // Bytes 1 to 64, so each pulled byte shows its offset in the stream.
            byte[] pcm = Enumerable.Range(1, 64).Select(i => (byte)i).ToArray();
            using (new LinuxSdlAudioOutput(Bass.CreatePcmChannel(pcm)))
            {
                Assert.Equal(pcm.AsSpan(0, 40).ToArray(), SDL3.PullDefaultPlayback(40));
                // 10 bytes ask for two whole frames (16 bytes), 6 of which stay queued
                Assert.Equal(pcm.AsSpan(40, 10).ToArray(), SDL3.PullDefaultPlayback(10));
                Assert.Equal(6, SDL3.DefaultPlaybackQueuedBytes);
                // The 6 queued bytes plus the last 8 of the channel give 14 real bytes; the other
                // 18 of the 32 requested are silence once the channel runs dry.
                Assert.Equal(pcm.Skip(50).Concat(new byte[18]).ToArray(), SDL3.PullDefaultPlayback(32));
            }

            // Disposing the output leaves the SDL audio subsystem uninitialised.
            Assert.Equal((SDL_InitFlags)0, SDL3.SDL_WasInit(SDL_InitFlags.SDL_INIT_AUDIO));
        }

        [Fact]
        public void SdlOutputGivesSilenceOnReadErrorAndNothingWhenSuspended()
        {
            // -5 is not a channel the mixer made, so every read from it fails.
            var output = new LinuxSdlAudioOutput(-5);
            // A failed read still fills the whole request with zeros.
            Assert.Equal(new byte[24], SDL3.PullDefaultPlayback(24));
            output.Suspend();
            // Once suspended, and again after disposal, the output supplies no bytes at all.
            Assert.Empty(SDL3.PullDefaultPlayback(8));
            output.Dispose();
            Assert.Empty(SDL3.PullDefaultPlayback(8));
        }
    }
}
