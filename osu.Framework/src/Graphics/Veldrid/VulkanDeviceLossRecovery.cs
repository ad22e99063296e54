using System;
using Veldrid;

namespace osu.Framework.Graphics.Veldrid
{
    internal static class VulkanDeviceLossRecovery
    {
        /// <summary>
        /// Only Vulkan renderer types fall back; for others device loss is never reported.
        /// </summary>
        public static bool ShouldFallback(osu.Framework.Configuration.RendererType renderer, Exception exception)
        {
            if (renderer != osu.Framework.Configuration.RendererType.Mora_Vulkan
                && renderer != osu.Framework.Configuration.RendererType.Deferred_Vulkan
                && renderer != osu.Framework.Configuration.RendererType.Vulkan)
            {
                return false;
            }

            if (exception is GraphicsDeviceLostException)
                return true;

            // Device loss can arrive wrapped, so aggregates and inner exception chains are
            // searched recursively.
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
