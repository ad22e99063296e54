// Stand-in of the framework's container: a drawable that holds children and is their parent.
using System.Collections.Generic;
using osuTK;

namespace osu.Framework.Graphics.Containers
{
    public class Container<T> : Drawable
        where T : Drawable
    {
        private readonly List<T> children = new List<T>();

        public IReadOnlyList<T> Children => children;

        public Vector2 ChildSize { get; set; }

        public Axes AutoSizeAxes { get; set; }

        public void Add(T drawable)
        {
            drawable.Parent = this;
            children.Add(drawable);
        }

        /// <summary>Runs this container's scheduled actions, then its children's.</summary>
        public override void RunScheduled()
        {
            base.RunScheduled();
            for (int i = 0; i < children.Count; i++)
                children[i].RunScheduled();
        }
    }
}
