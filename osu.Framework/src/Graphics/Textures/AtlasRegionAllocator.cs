/*
 * Hands out rectangles inside a fixed region of a texture atlas and takes them back for reuse.
 * Each request is padded, then served best-fit from a list of freed rectangles, with the leftover
 * strips split off and listed again. If no free rectangle fits, the request is placed by a cursor
 * that fills rows left to right and moves down by the tallest item in the row. Freed rectangles
 * are clipped to the region and merged with neighbours that share a full edge. Every method that
 * changes state takes the same lock.
 */
using System.Collections.Generic;
using osu.Framework.Graphics.Primitives;

namespace osu.Framework.Graphics.Textures
{
    internal class AtlasRegionAllocator
    {
        /// <summary>
        /// All placements stay inside this region; the cursor starts at its top-left corner, and
        /// freed rectangles are clipped to it.
        /// </summary>
        private readonly RectangleI usableBounds;
        private readonly object lockObject = new();
        /// <summary>
        /// Holds unused rectangles from frees and from splitting best-fit matches; Allocate
        /// searches them before it uses the cursor.
        /// </summary>
        private readonly List<RectangleI> freeRects = new();
        private int cursorX;
        private int cursorY;
        /// <summary>
        /// Height of the tallest padded item placed in the current cursor row; it is added to
        /// cursorY when the row wraps.
        /// </summary>
        private int currentRowHeight;

        public AtlasRegionAllocator(RectangleI usableBounds)
        {
            this.usableBounds = usableBounds;
            cursorX = usableBounds.X;
            cursorY = usableBounds.Y;
            currentRowHeight = 0;
        }

        /// <summary>
        /// Count successful allocations, frees that added space, and merges; Reset sets all three
        /// back to zero.
        /// </summary>
        public int AllocateCount { get; private set; }
        public int FreeCount { get; private set; }
        public int MergeCount { get; private set; }

        public int FreeRectCount
        {
            get
            {
                lock (lockObject)
                    return freeRects.Count;
            }
        }

        /// <summary>
        /// Fraction of free space that is fragmented (0 = fully defragged, 1 = completely shattered).
        /// </summary>
        public float FragmentationRatio
        {
            get
            {
                lock (lockObject)
                {
                    if (freeRects.Count == 0)
                        return 0f;

                    long totalFreeArea = 0;
                    long largestFreeArea = 0;
                    foreach (var r in freeRects)
                    {
                        // Widths and heights are multiplied as long so that large areas cannot
                        // overflow int.
                        long area = (long)r.Width * r.Height;
                        totalFreeArea += area;
                        if (area > largestFreeArea)
                            largestFreeArea = area;
                    }

                    if (totalFreeArea == 0)
                        return 0f;

                    // For example, free areas of 100 and 300 give 1 − 300/400 = 0.25, and a single
                    // free rectangle gives 0 however small it is.
                    return 1f - (float)largestFreeArea / totalFreeArea;
                }
            }
        }

        /// <summary>
        /// Returns the unpadded rectangle at the top-left of the padded slot, so the padding stays
        /// on the right and bottom. Returns null when the padded size exceeds the region or no room
        /// is left.
        /// </summary>
        public RectangleI? Allocate(int rectWidth, int rectHeight, int padding)
        {
            lock (lockObject)
            {
                // Padding is added once per axis; for example, 20×10 with padding 2 reserves
                // 22×12.
                int allocWidth = rectWidth + padding;
                int allocHeight = rectHeight + padding;

                if (allocWidth > usableBounds.Width || allocHeight > usableBounds.Height)
                    return null;

                // Free-list best-fit
                int bestIndex = -1;
                long bestWaste = long.MaxValue;

                for (int i = 0; i < freeRects.Count; i++)
                {
                    var fr = freeRects[i];
                    if (fr.Width >= allocWidth && fr.Height >= allocHeight)
                    {
                        // Waste is the unused area of the candidate. Because the test is strict
                        // less-than, ties go to the earlier list entry.
                        long waste = (long)fr.Width * fr.Height - (long)allocWidth * allocHeight;
                        if (waste < bestWaste)
                        {
                            bestWaste = waste;
                            bestIndex = i;
                        }
                    }
                }

                RectangleI result;

                if (bestIndex >= 0)
                {
                    var fr = freeRects[bestIndex];
                    freeRects.RemoveAt(bestIndex);

                    result = new RectangleI(fr.X, fr.Y, rectWidth, rectHeight);

                    // The leftover L shape is split into a strip right of the slot, only as tall
                    // as the slot, and a strip below spanning the full width. For example, taking
                    // 22×12 from a 64×64 rectangle at (0,0) leaves (22,0,42,12) and (0,12,64,52).
                    int residualW = fr.Width - allocWidth;
                    int residualH = fr.Height - allocHeight;

                    if (residualW > 0)
                        freeRects.Add(new RectangleI(fr.X + allocWidth, fr.Y, residualW, allocHeight));

                    if (residualH > 0)
                        freeRects.Add(new RectangleI(fr.X, fr.Y + allocHeight, fr.Width, residualH));
                }
                else
                {
                    // Cursor fallback
                    if (cursorX + allocWidth > usableBounds.Right || cursorY + allocHeight > usableBounds.Bottom)
                    {
                        // The item does not fit in the current row, so the cursor wraps to the
                        // start of the next row. For example, at cursorX 90 in a region 100 wide,
                        // a 22-wide item wraps.
                        cursorX = usableBounds.X;
                        cursorY += currentRowHeight;
                        currentRowHeight = 0;

                        // If it still does not fit after wrapping, the region is full for this
                        // size and null is returned.
                        if (cursorX + allocWidth > usableBounds.Right || cursorY + allocHeight > usableBounds.Bottom)
                            return null;
                    }

                    result = new RectangleI(cursorX, cursorY, rectWidth, rectHeight);
                    // Advances past the padded width and tracks the row height, so the next row
                    // starts below the tallest item.
                    cursorX += allocWidth;
                    currentRowHeight = System.Math.Max(currentRowHeight, allocHeight);
                }

                AllocateCount++;
                return result;
            }
        }

        /// <summary>
        /// Expects the same padding used at allocation, so that the whole padded slot comes back.
        /// The slot is clipped to the region; if nothing remains, it is neither listed nor counted.
        /// </summary>
        public void Free(RectangleI bounds, int padding)
        {
            lock (lockObject)
            {
                var freeBounds = new RectangleI(bounds.X, bounds.Y, bounds.Width + padding, bounds.Height + padding);
                freeBounds = RectangleI.Intersect(freeBounds, usableBounds);

                if (freeBounds.Width <= 0 || freeBounds.Height <= 0)
                    return;

                freeRects.Add(freeBounds);
                FreeCount++;

                // Merging runs after every free, so adjacent freed slots rebuild larger rectangles
                // for later best-fit searches.
                mergeFreeRects();
            }
        }

        /// <summary>
        /// Forgets every allocation at once: the free list empties and the cursor returns to the
        /// region's top-left corner.
        /// </summary>
        public void Reset()
        {
            lock (lockObject)
            {
                freeRects.Clear();
                cursorX = usableBounds.X;
                cursorY = usableBounds.Y;
                currentRowHeight = 0;
                AllocateCount = 0;
                FreeCount = 0;
                MergeCount = 0;
            }
        }

        /// <summary>
        /// Repeats full pairwise passes until a pass makes no merge, because one join can produce a
        /// rectangle that lines up with another. Only rectangles sharing a whole edge are joined,
        /// so each result is still a rectangle; for example, (0,0,10,5) and (10,0,6,5) become
        /// (0,0,16,5).
        /// </summary>
        private void mergeFreeRects()
        {
            bool merged = true;
            while (merged)
            {
                merged = false;
                for (int i = 0; i < freeRects.Count; i++)
                {
                    for (int j = i + 1; j < freeRects.Count; j++)
                    {
                        // Both rectangles are re-read on each step, so a reflects any merge
                        // already made into slot i.
                        var a = freeRects[i];
                        var b = freeRects[j];

                        // Horizontal merge (same Y and height)
                        if (a.Y == b.Y && a.Height == b.Height)
                        {
                            if (a.X + a.Width == b.X)
                            {
                                freeRects[i] = new RectangleI(a.X, a.Y, a.Width + b.Width, a.Height);
                                freeRects.RemoveAt(j);
                                MergeCount++;
                                merged = true;
                                // Steps j back because RemoveAt shifted the next rectangle into
                                // slot j; continue skips the vertical test against the removed b.
                                j--;
                                continue;
                            }

                            if (b.X + b.Width == a.X)
                            {
                                freeRects[i] = new RectangleI(b.X, b.Y, a.Width + b.Width, a.Height);
                                freeRects.RemoveAt(j);
                                MergeCount++;
                                merged = true;
                                j--;
                                continue;
                            }
                        }

                        // Vertical merge (same X and width)
                        if (a.X == b.X && a.Width == b.Width)
                        {
                            if (a.Y + a.Height == b.Y)
                            {
                                freeRects[i] = new RectangleI(a.X, a.Y, a.Width, a.Height + b.Height);
                                freeRects.RemoveAt(j);
                                MergeCount++;
                                merged = true;
                                j--;
                            }
                            else if (b.Y + b.Height == a.Y)
                            {
                                freeRects[i] = new RectangleI(b.X, b.Y, a.Width, a.Height + b.Height);
                                freeRects.RemoveAt(j);
                                MergeCount++;
                                merged = true;
                                j--;
                            }
                        }
                    }
                }
            }
        }
    }
}
