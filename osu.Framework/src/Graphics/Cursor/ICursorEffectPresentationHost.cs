/*
 * Declares three drawable layers, a way to register a drawable with an activity check and a hide
 * callback that returns a disposable handle, and a way to bring a drawable to the front.
 */
using System;
using osu.Framework.Graphics.Containers;

namespace osu.Framework.Graphics.Cursor
{
    public interface ICursorEffectPresentationHost
    {
        Container<Drawable> ContextMenuLayer { get; }
        Container<Drawable> PopoverLayer { get; }
        Container<Drawable> DropdownLayer { get; }

        IDisposable Register(Drawable drawable, Func<bool> ownerIsActive, Action hide);

        void BringToFront(Drawable drawable);
    }
}
