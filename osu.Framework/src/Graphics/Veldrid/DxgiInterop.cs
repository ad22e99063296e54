/*
 * Holds a single private GUID, iid_idxgidevice1, for DXGI interop.
 */
using System;
using System.Runtime.InteropServices;

namespace osu.Framework.Graphics.Veldrid
{
    internal static class DxgiInterop
    {
        private static readonly Guid iid_idxgidevice1 = new Guid("77db970f-6276-48ba-ba28-070143b4392c");
    }
}
