/*
 * Decides whether a failure on one of the three Vulkan renderer types should trigger a fallback.
 * It does when a GraphicsDeviceLostException appears anywhere in the exception, its inner
 * exception chain or an AggregateException's inner exceptions, searched recursively. Any other
 * renderer returns false at once.
 */
using System;
using osu.Framework.Configuration;
using Veldrid;

namespace osu.Framework.Graphics.Veldrid
{
    internal static class VulkanDeviceLossRecovery
    {
        public static bool ShouldFallback(RendererType renderer, Exception exception)
        {
            if (renderer != RendererType.Mora_Vulkan
                && renderer != RendererType.Deferred_Vulkan
                && renderer != RendererType.Vulkan)
            {
                return false;
            }

            if (exception is GraphicsDeviceLostException)
                return true;

            // For example, an AggregateException holding an exception whose InnerException is a
            // GraphicsDeviceLostException returns true after two recursive calls.
            if (exception is AggregateException aggregateException)
            {
                foreach (var inner in aggregateException.InnerExceptions)
                {
                    if (ShouldFallback(renderer, inner))
                        return true;
                }
            }

            return exception.InnerException != null && ShouldFallback(renderer, exception.InnerException);
        }
    }
}
