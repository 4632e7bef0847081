/*
 * Keeps a list of inclusive address segments, each with an offset and a marked flag, and merges
 * new ranges into it. AllocateRange rejects a range that overlaps a segment with a different Start
 * minus Offset. It also rejects a range lying wholly inside a segment with a different mark, and
 * adds nothing when a same-mark segment already covers it. Otherwise it absorbs every overlapping
 * same-mark segment into one appended segment. ReplaySegments feeds another allocator's segments
 * through the same checks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RangeAllocation
{
	internal partial class RangeAllocator
	{
		public struct Segment
		{
			public uint Start;

			public uint Length;

			public uint Offset;

			public bool IsMarked;
		}

		public List<Segment> segments;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public RangeAllocator()
		{
			EnsureInitialized();
			InitializeBase(this);
			segments = new List<Segment>();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ReplaySegments(RangeAllocator other)
		{
			foreach (Segment item in other.segments)
			{
				AllocateRange(item.Start, item.Length, item.Offset, item.IsMarked);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AllocateRange(uint start, uint length, uint offset, bool isMarked)
		{
			// End is inclusive, so start 0x100 with length 0x10 gives end 0x10F; a length of 0
			// yields start minus 1.
			uint end = start + length - 1u;
			bool covered = false;
			for (int i = 0; i < GetSegmentCount(segments); i++)
			{
				Segment segment = segments[i];
				uint segmentStart = segment.Start;
				uint segmentEnd = segment.Start + segment.Length - 1u;
				uint segmentOffset = segment.Offset;
				bool segmentMarked = segment.IsMarked;
				// Overlap must keep the same start-to-offset shift, computed as long to avoid
				// wrapping. For example, start 0x100 with offset 0x20 gives 0xE0, so an
				// overlapping segment at 0xF0 needs offset 0x10.
				if (segmentStart <= end && segmentEnd >= start && (long)start - (long)offset != (long)segmentStart - (long)segmentOffset)
				{
					throw new Exception();
				}
				if (segmentStart <= start && segmentEnd >= end)
				{
					if (isMarked != segmentMarked)
					{
						throw new Exception();
					}
					covered = true;
					break;
				}
			}
			if (covered)
			{
				return;
			}
			uint newStart = start;
			uint newEnd = end;
			uint newOffset = offset;
			for (int i = 0; i < GetSegmentCount(segments); i++)
			{
				uint segmentStart = segments[i].Start;
				uint segmentEnd = segments[i].Start + segments[i].Length - 1u;
				uint segmentOffset = segments[i].Offset;
				bool segmentMarked = segments[i].IsMarked;
				// Overlapping segments with the other mark stay separate; the earlier shift check
				// already passed for them.
				if (segmentMarked != isMarked || segmentStart > newEnd || segmentEnd < newStart)
				{
					continue;
				}
				if (segmentStart < newStart)
				{
					newStart = segmentStart;
					// The leftmost segment's offset is kept, which matches because all overlapping
					// segments share one shift.
					newOffset = segmentOffset;
				}
				if (segmentEnd > newEnd)
				{
					newEnd = segmentEnd;
				}
				RemoveSegmentAt(segments, i);
				// The merged range grew and the list shifted, so the scan restarts from index 0 to
				// catch newly touching segments.
				i = -1;
			}
			Segment merged = default(Segment);
			merged.Start = newStart;
			merged.Length = newEnd - newStart + 1u;
			merged.Offset = newOffset;
			merged.IsMarked = isMarked;
			// The merged segment is appended, so the list is not kept in address order.
			segments.Add(merged);
		}

		/// <summary>
		/// The obfuscator's base-constructor call; there is nothing for it to do here.
		/// </summary>
		internal static void InitializeBase(object instance)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void EnsureInitialized()
		{
			Diagnostics2.HostInitializer.Initialize();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetSegmentCount(object list)
		{
			return ((List<Segment>)list).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RemoveSegmentAt(object list, int index)
		{
			((List<Segment>)list).RemoveAt(index);
		}
	}
}
