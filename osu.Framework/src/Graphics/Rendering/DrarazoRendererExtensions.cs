/*
 * Provides two renderer helpers: one feeds four vertices to the default quad batch, and the other
 * records the pixel area of custom meshes in frame statistics.
 */
using System.Runtime.CompilerServices;
using osu.Framework.Graphics.Rendering.Vertices;
using osu.Framework.Statistics;

namespace osu.Framework.Graphics.Rendering
{
    public static class DrarazoRendererExtensions
    {
        /// <summary>
        /// Adds a 4-vertex quad to the default quad batch.
        /// </summary>
        public static void AddDefaultBatchQuad(this IRenderer renderer,
            in TexturedVertex2D v1,
            in TexturedVertex2D v2,
            in TexturedVertex2D v3,
            in TexturedVertex2D v4)
        {
            // Fetches the batch's add delegate once and calls it in v1 to v4 order.
            var add = renderer.DefaultQuadBatch.AddAction;
            add(v1);
            add(v2);
            add(v3);
            add(v4);
        }

        public static void RecordCustomMeshPixels(long area)
        {
            // Zero or negative areas are ignored, so nothing is recorded for empty meshes.
            if (area <= 0)
                return;

            FrameStatistics.Add(StatisticsCounterType.Pixels, area);

            // Per-source pixel statistics are added only while that tracking is active.
            if (PixelSourceStatistics.Active)
                PixelSourceStatistics.Add(area);
        }
    }
}
