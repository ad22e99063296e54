// Stand-in of the framework's drawable: a named, positioned, coloured rectangle in a parent chain that makes a draw node.
#nullable enable
using System;
using System.Collections.Concurrent;
using osu.Framework.Graphics.Primitives;
using osu.Framework.Graphics.Shaders;
using osu.Framework.Layout;
using osuTK;
using osuTK.Graphics;

namespace osu.Framework.Graphics
{
    public class Drawable
    {
        private readonly ConcurrentQueue<Action> scheduled = new ConcurrentQueue<Action>();

        public string Name { get; set; } = string.Empty;

        public Drawable? Parent { get; internal set; }

        public Vector2 Position { get; set; }

        public float X
        {
            get => Position.X;
            set => Position = new Vector2(value, Position.Y);
        }

        public float Y
        {
            get => Position.Y;
            set => Position = new Vector2(Position.X, value);
        }

        public Vector2 Size { get; set; }

        public float Width
        {
            get => Size.X;
            set => Size = new Vector2(value, Size.Y);
        }

        public float DrawWidth => Size.X;

        public float DrawHeight => Size.Y;

        public Anchor Anchor { get; set; }

        public Anchor Origin { get; set; }

        public Axes RelativePositionAxes { get; set; }

        public MarginPadding Margin { get; set; }

        public double LifetimeEnd { get; set; } = double.MaxValue;

        public bool RemoveWhenNotAlive { get; set; }

        public float Alpha { get; set; } = 1;

        public Color4 Colour { get; set; } = Color4.White;

        /// <summary>Position is relative to the parent's top-left corner.</summary>
        public virtual Quad ScreenSpaceDrawQuad
        {
            get
            {
                // Unlike the framework, which builds the quad from the full draw matrix, this stub
                // ignores Anchor, Origin, relative axes, Margin, scale and rotation, so a child
                // sits at its parent's top-left plus Position.
                var parent = Parent?.ScreenSpaceDrawQuad;
                return new Quad((parent?.X ?? 0) + Position.X, (parent?.Y ?? 0) + Position.Y, Size.X, Size.Y);
            }
        }

        public virtual bool IsPresent => Alpha > 0;

        public virtual DrawColourInfo DrawColourInfo => new DrawColourInfo(Colour);

        public virtual DrawInfo DrawInfo => new DrawInfo();

        public void Invalidate(Invalidation invalidation, InvalidationSource source)
        {
        }

        /// <summary>Queues an action for the game's update thread; it runs on the host's next update pass.</summary>
        protected internal void Schedule(Action action) => scheduled.Enqueue(action);

        /// <summary>The host's update pass: runs what was scheduled on this drawable, in order.</summary>
        public virtual void RunScheduled()
        {
            while (scheduled.TryDequeue(out var action))
                action();
        }

        /// <summary>A drawable that is not present, or has no area, has nothing to draw.</summary>
        internal virtual DrawNode? GenerateDrawNodeSubtree(ulong frame, int treeIndex, bool forceNewDrawNode)
        {
            // frame, treeIndex and forceNewDrawNode are ignored: a new node is made on every call,
            // whereas the framework keeps one node per tree index and reuses it.
            if (!IsPresent || Size.X <= 0 || Size.Y <= 0)
                return null;

            var node = new DrawNode(this);
            node.ApplyState();
            return node;
        }

        protected virtual void Dispose(bool isDisposing)
        {
        }
    }

    public enum Anchor
    {
        TopLeft,
        CentreLeft = 10,
    }

    [Flags]
    public enum Axes
    {
        None = 0,
        X = 1,
        Y = 2,
        Both = X | Y,
    }

    public struct MarginPadding
    {
        public float Left { get; set; }
    }

    [Flags]
    public enum Invalidation
    {
        DrawNode = 1,
    }

    public readonly struct DrawColourInfo
    {
        public readonly Color4 Colour;

        public DrawColourInfo(Color4 colour)
        {
            Colour = colour;
        }
    }

    public readonly struct DrawInfo
    {
    }

    public interface ITexturedShaderDrawable
    {
        IShader TextureShader { get; }
    }

    public interface IBufferedDrawable : ITexturedShaderDrawable
    {
        Quad ScreenSpaceDrawQuad { get; }

        Color4 BackgroundColour { get; }

        DrawColourInfo? FrameBufferDrawColour { get; }

        Vector2 FrameBufferScale { get; }
    }
}

namespace osu.Framework.Layout
{
    public enum InvalidationSource
    {
        Self,
    }
}

namespace osu.Framework.Graphics.Shaders
{
    public interface IShader
    {
    }
}
