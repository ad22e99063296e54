// Stand-in of the framework's renderer interface, frame buffers, vertex batch and vertex type.
#nullable enable
using System;
using osu.Framework.Graphics.Rendering.Vertices;
using osu.Framework.Graphics.Textures;
using osuTK;
using osuTK.Graphics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace osu.Framework.Graphics.Rendering
{
    public interface IRenderer
    {
        VertexBatch<TexturedVertex2D> DefaultQuadBatch { get; }

        /// <summary>Later quads are drawn into this frame buffer; null draws to the screen.</summary>
        void BindFrameBuffer(IFrameBuffer? frameBuffer);

        Image<Rgba32>? ExtractFrameBufferData(IFrameBuffer frameBuffer);
    }

    public interface IFrameBuffer
    {
        Texture Texture { get; }
    }

    /// <summary>RGBA bytes, row by row, of a screen area that starts at Origin.</summary>
    public class FrameBuffer : IFrameBuffer
    {
        public Texture Texture { get; private set; } = new Texture(0, 0);

        public Vector2 Origin { get; private set; }

        public byte[] Pixels { get; private set; } = Array.Empty<byte>();

        public void Resize(Vector2 origin, int width, int height)
        {
            Origin = origin;
            Texture = new Texture(width, height);
            Pixels = new byte[width * height * 4];
        }
    }

    public enum RenderBufferFormat
    {
        D16,
    }

    public class VertexBatch<T>
    {
        public VertexBatch(Action<T> add)
        {
            AddAction = vertex =>
            {
                Count++;
                add(vertex);
            };
        }

        public Action<T> AddAction { get; }

        /// <summary>The vertices added so far.</summary>
        public int Count { get; private set; }
    }
}

namespace osu.Framework.Graphics.Rendering.Vertices
{
    public struct TexturedVertex2D
    {
        public Vector2 Position;
        public Color4 Colour;
    }
}

namespace osu.Framework.Graphics.Textures
{
    public class Texture
    {
        public Texture(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }
}
