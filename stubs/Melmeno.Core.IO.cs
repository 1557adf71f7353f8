// Stand-in for the maker's Melmeno.Core.IO library: byte range operations over spans. It has no
// unsafe or vectorised code of its own.
using System;

namespace Melmeno.Core.IO
{
    public static class BufferOperations
    {
        public static void Copy(byte[] src, int srcOffset, byte[] dst, int dstOffset, int count)
        {
            Buffer.BlockCopy(src, srcOffset, dst, dstOffset, count);
        }

        public static bool Equals(byte[] a, int aStart, int aEnd, byte[] b, int bStart, int bEnd)
        {
            return a.AsSpan(aStart, aEnd - aStart).SequenceEqual(b.AsSpan(bStart, bEnd - bStart));
        }

        /// <summary>
        /// Plain byte order; a prefix comes before the longer range.
        /// </summary>
        public static int Compare(byte[] a, int aStart, int aEnd, byte[] b, int bStart, int bEnd)
        {
            return Math.Sign(a.AsSpan(aStart, aEnd - aStart).SequenceCompareTo(b.AsSpan(bStart, bEnd - bStart)));
        }

        /// <summary>
        /// Position of the first CR or LF, or end when there is none.
        /// </summary>
        public static int FindNewline(byte[] buffer, int start, int end)
        {
            int index = buffer.AsSpan(start, end - start).IndexOfAny((byte)'\r', (byte)'\n');
            return index < 0 ? end : start + index;
        }
    }
}
