/*
 * Reports whether a readback in the given pixel format needs red and blue swapped to become RGBA.
 * It returns true for both BGRA formats and false for both RGBA formats, and throws
 * NotSupportedException for any other format.
 */
using System;
using Veldrid;

namespace osu.Framework.Graphics.Veldrid
{
    internal static class VeldridReadbackFormat
    {
        public static bool RequiresBgraToRgbaSwizzle(PixelFormat format)
        {
            return format switch
            {
                PixelFormat.B8_G8_R8_A8_UNorm => true,
                PixelFormat.B8_G8_R8_A8_UNorm_SRgb => true,
                PixelFormat.R8_G8_B8_A8_UNorm => false,
                PixelFormat.R8_G8_B8_A8_UNorm_SRgb => false,
                _ => throw new NotSupportedException($"Unsupported backbuffer readback format: {format}.")
            };
        }
    }
}
