/*
 * Captures what a target drawable renders, on demand, as an image, a pooled byte buffer or a
 * caller-supplied buffer. Each request stores a TaskCompletionSource, sets a pending flag, bumps a
 * version and invalidates the draw node. On the next frame, GenerateDrawNodeSubtree wraps the
 * target's draw node in a buffered draw node that, instead of drawing, passes its main frame
 * buffer to onRendered, which completes and clears the stored sources. On Veldrid, submitted
 * requests start an asynchronous readback that CompleteCaptureToBufferAsync finishes later; on
 * other renderers the pixels are copied at once.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using osu.Framework.Allocation;
using osu.Framework.Graphics.OpenGL;
using osu.Framework.Graphics.Primitives;
using osu.Framework.Graphics.Rendering;
using osu.Framework.Graphics.Shaders;
using osu.Framework.Graphics.Veldrid;
using osu.Framework.Input;
using osu.Framework.Layout;
using osu.Framework.Platform;
using osu.Framework.Statistics;
using osuTK;
using osuTK.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace osu.Framework.Graphics.Visualisation
{
    public class PersistentScreenshotter : Drawable, IBufferedDrawable
    {
        public readonly Drawable Target;
        private readonly IShader textureShader;

        /// <summary>
        /// Holds at most one pending source per kind: a repeated call before the next render
        /// replaces the stored one, and only the latest is completed.
        /// </summary>
        private TaskCompletionSource<Image<Rgba32>>? captureTcs;
        private TaskCompletionSource<(byte[] Buffer, int ByteCount)>? captureToBufferTcs;
        private TaskCompletionSource<BufferedCaptureRequest>? submitCaptureToBufferTcs;
        private BufferedCaptureRequest? submittedCaptureRequest;
        /// <summary>
        /// Set by each request and cleared when a draw node is generated, so only frames after a
        /// request produce a capture.
        /// </summary>
        private bool isCaptureRequested;
        /// <summary>
        /// Incremented on each request and used as the draw node's draw version, so consecutive
        /// captures carry distinct versions.
        /// </summary>
        private ulong captureVersion;

        private readonly BufferedDrawNodeSharedData sharedData = new BufferedDrawNodeSharedData(TexturePixelFormat.R8G8B8A8Float, new RenderBufferFormat[1], true, true);

        public PersistentScreenshotter(Drawable target, IShader textureShader)
        {
            Target = target;
            this.textureShader = textureShader;
        }

        public Task<Image<Rgba32>> CaptureAsync()
        {
            // Continuations run asynchronously, so completing the task from the draw side does not
            // run the caller's code inline.
            var tcs = new TaskCompletionSource<Image<Rgba32>>(TaskCreationOptions.RunContinuationsAsynchronously);
            captureTcs = tcs;
            isCaptureRequested = true;
            ++captureVersion;
            Invalidate(Invalidation.DrawNode, InvalidationSource.Self);
            return tcs.Task;
        }

        /// <summary>
        /// On Veldrid, the result buffer is rented from ArrayPool and may be longer than ByteCount.
        /// On other renderers, or if extraction fails, the result is an empty array with count 0.
        /// </summary>
        public Task<(byte[] Buffer, int ByteCount)> CaptureToBufferAsync(int requiredBytes)
        {
            var tcs = new TaskCompletionSource<(byte[], int)>(TaskCreationOptions.RunContinuationsAsynchronously);
            captureToBufferTcs = tcs;
            isCaptureRequested = true;
            ++captureVersion;
            Invalidate(Invalidation.DrawNode, InvalidationSource.Self);
            return tcs.Task;
        }

        /// <summary>
        /// The request's Buffer must hold at least ByteCount bytes. The task completes with the
        /// request itself, which must then be passed to CompleteCaptureToBufferAsync to get the
        /// pixels.
        /// </summary>
        public Task<BufferedCaptureRequest> SubmitCaptureToBufferAsync(BufferedCaptureRequest request)
        {
            var tcs = new TaskCompletionSource<BufferedCaptureRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
            submittedCaptureRequest = request;
            submitCaptureToBufferTcs = tcs;
            isCaptureRequested = true;
            ++captureVersion;
            Invalidate(Invalidation.DrawNode, InvalidationSource.Self);
            return tcs.Task;
        }

        public Task<(byte[] Buffer, int ByteCount)> CompleteCaptureToBufferAsync(BufferedCaptureRequest request)
        {
            // Immediate means onRendered already copied the pixels synchronously, so the buffer is
            // returned as is.
            if (request.Immediate)
                return Task.FromResult((request.Buffer, request.ByteCount));

            VeldridRenderer? veldridRenderer = renderer as VeldridRenderer;

            // Waits up to 5000 for the readback; with no readback, on timeout or on a non-Veldrid
            // renderer an empty buffer with zero count is returned.
            if (veldridRenderer != null && request.VeldridReadback != null && veldridRenderer.CompleteExtractFrameBufferDataToBuffer(request.VeldridReadback, request.Buffer.AsSpan(0, request.ByteCount), 5000))
                return Task.FromResult((request.Buffer, request.ByteCount));

            return Task.FromResult((Array.Empty<byte>(), 0));
        }

        /// <summary>
        /// A request can be reused: its previous readback is passed back to
        /// BeginExtractFrameBufferDataToBuffer on the next submission, and Dispose releases it.
        /// </summary>
        public sealed class BufferedCaptureRequest : IDisposable
        {
            public byte[] Buffer { get; set; } = Array.Empty<byte>();
            public int ByteCount { get; set; }
            public bool Immediate { get; set; }
            internal VeldridDevice.PendingTextureReadback? VeldridReadback;

            public void Dispose()
            {
                VeldridReadback?.Dispose();
                VeldridReadback = null;
            }
        }

        #region Drawable implementation

        /// <summary>
        /// Draw quad and draw info come from the target, so the buffered node covers the target's
        /// area.
        /// </summary>
        public override Quad ScreenSpaceDrawQuad => Target.ScreenSpaceDrawQuad;

        public override bool IsPresent => true;

        IShader ITexturedShaderDrawable.TextureShader => textureShader;

        Color4 IBufferedDrawable.BackgroundColour => new Color4(0, 0, 0, 0);

        DrawColourInfo? IBufferedDrawable.FrameBufferDrawColour => new DrawColourInfo(Color4.White);

        Vector2 IBufferedDrawable.FrameBufferScale => Vector2.One;

        public override DrawColourInfo DrawColourInfo => new DrawColourInfo(Color4.White);

        public override DrawInfo DrawInfo => Target.DrawInfo;

        [Resolved]
        private GameHost host { get; set; } = null!;

        [Resolved]
        private IRenderer renderer { get; set; } = null!;

        /// <summary>
        /// Reads the sources into locals and clears the fields first, so requests made in the
        /// meantime wait for a later frame.
        /// </summary>
        private void onRendered(IFrameBuffer frameBuffer)
        {
            TaskCompletionSource<Image<Rgba32>>? tcs = captureTcs;
            TaskCompletionSource<(byte[], int)>? bufferTcs = captureToBufferTcs;
            TaskCompletionSource<BufferedCaptureRequest>? submitBufferTcs = submitCaptureToBufferTcs;
            BufferedCaptureRequest? submitRequest = submittedCaptureRequest;

            if (tcs == null && bufferTcs == null && submitBufferTcs == null)
                return;

            captureTcs = null;
            captureToBufferTcs = null;
            submitCaptureToBufferTcs = null;
            submittedCaptureRequest = null;

            // Image and buffer requests pending in the same frame as a submitted request are
            // served first, from the same frame buffer.
            if (submitBufferTcs != null && submitRequest != null)
            {
                // Restores the image and buffer sources and recurses. With the submit fields now
                // null, the recursive call takes the other paths and completes them from this
                // frame buffer.
                captureTcs = tcs;
                captureToBufferTcs = bufferTcs;
                onRendered(frameBuffer);

                if (renderer is VeldridRenderer submitVeldridRenderer)
                {
                    // Only starts the readback, reusing the request's previous readback object,
                    // and completes without Immediate, leaving the wait to
                    // CompleteCaptureToBufferAsync.
                    submitRequest.VeldridReadback = submitVeldridRenderer.BeginExtractFrameBufferDataToBuffer(frameBuffer, submitRequest.VeldridReadback);
                    submitBufferTcs.TrySetResult(submitRequest);
                    return;
                }

                using var image = renderer.ExtractFrameBufferData(frameBuffer);

                if (image != null)
                {
                    // Contiguous pixels are copied in one go, which needs ByteCount to be at least
                    // width × height × 4; for example, 1920×1080 needs 8,294,400 bytes.
                    if (image.DangerousTryGetSinglePixelMemory(out var pixelMemory))
                        MemoryMarshal.AsBytes(pixelMemory.Span).CopyTo(submitRequest.Buffer.AsSpan(0, submitRequest.ByteCount));
                    else
                    {
                        // Otherwise each row of 4-byte Rgba32 pixels is copied to offset y × width
                        // × 4 in the request buffer.
                        int imgWidth = image.Width;
                        int imgHeight = image.Height;
                        image.ProcessPixelRows(accessor =>
                        {
                            for (int y = 0; y < imgHeight; y++)
                                MemoryMarshal.AsBytes(accessor.GetRowSpan(y)).CopyTo(submitRequest.Buffer.AsSpan(y * imgWidth * 4, imgWidth * 4));
                        });
                    }

                    submitRequest.Immediate = true;
                    submitBufferTcs.TrySetResult(submitRequest);
                    return;
                }

                // No image was extracted, so the request completes without Immediate, and
                // CompleteCaptureToBufferAsync then returns an empty buffer on this renderer.
                submitBufferTcs.TrySetResult(submitRequest);
                return;
            }

            if (bufferTcs != null && renderer is VeldridRenderer veldridRenderer)
            {
                int imgWidth = frameBuffer.Texture.Width;
                int imgHeight = frameBuffer.Texture.Height;
                // Uses four bytes per pixel; the pooled array can be longer, so its valid length
                // travels with it as ByteCount.
                int requiredBytes = imgWidth * imgHeight * 4;
                byte[] buffer = ArrayPool<byte>.Shared.Rent(requiredBytes);

                if (veldridRenderer.ExtractFrameBufferDataToBuffer(frameBuffer, buffer.AsSpan(0, requiredBytes)))
                {
                    bufferTcs.TrySetResult((buffer, requiredBytes));
                    // An image request pending in the same frame gets null when the buffer capture
                    // succeeds.
                    tcs?.TrySetResult(null!);
                    return;
                }

                // On failure the array goes back to the pool and the code falls through, so the
                // buffer request completes empty.
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // Fallback path: image capture, or buffer capture on renderers other than Veldrid,
            // which gets an empty result. An image is extracted only when one was asked for.
            var img = tcs != null ? renderer.ExtractFrameBufferData(frameBuffer) : null;

            tcs?.TrySetResult(img);
            bufferTcs?.TrySetResult((Array.Empty<byte>(), 0));
        }

        private class PersistentScreenshotterDrawNode : BufferedDrawNode
        {
            private readonly Action<IFrameBuffer> onRendered;
            private readonly ulong captureVersion;

            public PersistentScreenshotterDrawNode(IBufferedDrawable source, DrawNode child, BufferedDrawNodeSharedData sharedData, Action<IFrameBuffer> onRendered, ulong captureVersion)
                : base(source, child, sharedData)
            {
                this.onRendered = onRendered;
                this.captureVersion = captureVersion;
            }

            protected override long GetDrawVersion() => (long)captureVersion;

            protected override void DrawContents(IRenderer renderer)
            {
                // Instead of drawing the buffer, hands the shared main frame buffer to the capture
                // callback.
                onRendered(SharedData.MainBuffer);
            }
        }

        /// <summary>
        /// Returns null on frames without a pending capture, so the screenshotter adds nothing to
        /// the draw tree then.
        /// </summary>
        internal override DrawNode? GenerateDrawNodeSubtree(ulong frame, int treeIndex, bool forceNewDrawNode)
        {
            if (!isCaptureRequested)
                return null;

            isCaptureRequested = false;

            DrawNode? childNode = Target.GenerateDrawNodeSubtree(frame, treeIndex, forceNewDrawNode);
            // If the target produces no draw node, every pending request completes at once with
            // null or an empty buffer.
            if (childNode == null)
            {
                captureTcs?.TrySetResult(null!);
                captureTcs = null;
                captureToBufferTcs?.TrySetResult((Array.Empty<byte>(), 0));
                captureToBufferTcs = null;
                submitCaptureToBufferTcs?.TrySetResult(null!);
                submitCaptureToBufferTcs = null;
                return null;
            }

            Target.GenerateDrawNodeSubtree(frame, treeIndex, true);

            var drawNode = new PersistentScreenshotterDrawNode(this, childNode, sharedData, onRendered, captureVersion);
            // The node is built fresh for each capture, so its state is applied here before it is
            // returned.
            drawNode.ApplyState();

            return drawNode;
        }

        #endregion

        /// <summary>
        /// Releases the shared frame buffer data after the base disposal.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            base.Dispose(isDisposing);
            sharedData.Dispose();
        }
    }
}
