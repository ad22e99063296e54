/*
 * Caches pixel arrays by string key in a least-recently-used store capped by total bytes, with one
 * shared 32 MiB instance. A dictionary maps each key to its node in a linked list ordered from
 * oldest to newest use. Get and Add move a hit to the tail, and Add evicts from the head until the
 * new array fits. One lock guards the dictionary, the list and the byte total.
 */
using System;
using System.Collections.Generic;

namespace osu.Framework.IO.Stores
{
	internal sealed class RawGlyphPageCache
	{
		internal static readonly RawGlyphPageCache Shared = new RawGlyphPageCache(32 * 1024 * 1024);

		private readonly int maximumBytes;

		private readonly object sync = new object();

		private readonly Dictionary<string, LinkedListNode<(string Key, byte[] Pixels)>> pages = new Dictionary<string, LinkedListNode<(string, byte[])>>();

		private readonly LinkedList<(string Key, byte[] Pixels)> order = new LinkedList<(string, byte[])>();

		private int cachedBytes;

		internal int CachedBytes
		{
			get
			{
				lock (sync)
				{
					return cachedBytes;
				}
			}
		}

		internal RawGlyphPageCache(int maximumBytes)
		{
			this.maximumBytes = maximumBytes;
		}

		/// <summary>
		/// Rejects empty arrays and any array larger than the whole cap, so the eviction loop in
		/// Add can always make enough room.
		/// </summary>
		internal bool CanCache(int length)
		{
			if (length > 0)
			{
				return length <= maximumBytes;
			}
			return false;
		}

		internal byte[]? Get(string key)
		{
			lock (sync)
			{
				if (!pages.TryGetValue(key, out var node))
				{
					return null;
				}
				order.Remove(node);
				order.AddLast(node);
				return node.Value.Pixels;
			}
		}

		internal byte[] Add(string key, byte[] pixels)
		{
			if (!CanCache(pixels.Length))
			{
				throw new ArgumentOutOfRangeException(nameof(pixels));
			}
			lock (sync)
			{
				if (pages.TryGetValue(key, out var node))
				{
					order.Remove(node);
					order.AddLast(node);
					// A duplicate key keeps the stored array and returns it; the passed array is
					// not cached.
					return node.Value.Pixels;
				}
				// Subtracting from the cap avoids overflowing an addition: with a 100-byte cap, 80
				// bytes cached and 30 incoming, 80 > 70 evicts the oldest page.
				while (cachedBytes > maximumBytes - pixels.Length)
				{
					var first = order.First!;
					cachedBytes -= first.Value.Pixels.Length;
					pages.Remove(first.Value.Key);
					order.RemoveFirst();
				}
				pages.Add(key, order.AddLast((key, pixels)));
				cachedBytes += pixels.Length;
				return pixels;
			}
		}
	}
}
