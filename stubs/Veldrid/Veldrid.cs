// Stand-in of the Veldrid graphics library: the pixel formats and the device-lost exception that the framework reads.
using System;

namespace Veldrid
{
    public enum PixelFormat
    {
        R8_G8_B8_A8_UNorm,
        B8_G8_R8_A8_UNorm,
        R8_G8_B8_A8_UNorm_SRgb,
        B8_G8_R8_A8_UNorm_SRgb,
        R16_G16_B16_A16_Float,
    }

    public class GraphicsDeviceLostException : Exception
    {
    }
}
