// Stand-in of the framework's draw nodes: a node draws its drawable's screen rectangle in its colour; a buffered node draws its child into a frame buffer first.
#nullable enable
using System;
using osu.Framework.Graphics.OpenGL;
using osu.Framework.Graphics.Primitives;
using osu.Framework.Graphics.Rendering;
using osu.Framework.Graphics.Rendering.Vertices;
using osuTK;
using osuTK.Graphics;

namespace osu.Framework.Graphics
{
    public class DrawNode
    {
        private readonly Drawable? source;
        private Quad screenSpaceDrawQuad;
        private Color4 colour;

        public DrawNode(Drawable? source)
        {
            this.source = source;
        }

        /// <summary>Takes the drawable's state, as the update thread hands it to the draw thread.</summary>
        public virtual void ApplyState()
        {
            if (source == null)
                return;

            screenSpaceDrawQuad = source.ScreenSpaceDrawQuad;
            colour = source.DrawColourInfo.Colour;
        }

        /// <summary>
        /// This stub draws the drawable's screen rectangle as one coloured quad, whereas the
        /// framework's base DrawNode draws no geometry of its own.
        /// </summary>
        public virtual void Draw(IRenderer renderer)
        {
            var q = screenSpaceDrawQuad;
            renderer.AddDefaultBatchQuad(
                new TexturedVertex2D { Position = new Vector2(q.X, q.Y), Colour = colour },
                new TexturedVertex2D { Position = new Vector2(q.X + q.Width, q.Y), Colour = colour },
                new TexturedVertex2D { Position = new Vector2(q.X + q.Width, q.Y + q.Height), Colour = colour },
                new TexturedVertex2D { Position = new Vector2(q.X, q.Y + q.Height), Colour = colour });
        }
    }

    public class BufferedDrawNode : DrawNode
    {
        private readonly IBufferedDrawable source;
        private readonly DrawNode child;

        protected BufferedDrawNodeSharedData SharedData { get; }

        public BufferedDrawNode(IBufferedDrawable source, DrawNode child, BufferedDrawNodeSharedData sharedData)
            : base(source as Drawable)
        {
            this.source = source;
            this.child = child;
            SharedData = sharedData;
        }

        protected virtual long GetDrawVersion() => 0;

        /// <summary>The child is drawn into the main buffer, sized to the source's screen area, only when the draw version changed.</summary>
        public override void Draw(IRenderer renderer)
        {
            long version = GetDrawVersion();

            if (version != SharedData.DrawVersion)
            {
                var quad = source.ScreenSpaceDrawQuad;
                SharedData.MainBuffer.Resize(new Vector2(quad.X, quad.Y), (int)quad.Width, (int)quad.Height);
                renderer.BindFrameBuffer(SharedData.MainBuffer);
                child.Draw(renderer);
                renderer.BindFrameBuffer(null);
                SharedData.DrawVersion = version;
            }

            DrawContents(renderer);
        }

        protected virtual void DrawContents(IRenderer renderer)
        {
        }
    }

    public class BufferedDrawNodeSharedData : IDisposable
    {
        /// <summary>
        /// This stub ignores all four arguments, whereas the framework's shared data uses its
        /// formats and flags when it sets up its frame buffers.
        /// </summary>
        public BufferedDrawNodeSharedData(TexturePixelFormat pixelFormat, RenderBufferFormat[] renderBufferFormats, bool pixelSnapping, bool clipToRootNode)
        {
        }

        public FrameBuffer MainBuffer { get; } = new FrameBuffer();

        internal long DrawVersion { get; set; } = -1;

        public void Dispose()
        {
            MainBuffer.Resize(default, 0, 0);
        }
    }
}

namespace osu.Framework.Graphics.OpenGL
{
    public enum TexturePixelFormat
    {
        R8G8B8A8Float,
    }
}
