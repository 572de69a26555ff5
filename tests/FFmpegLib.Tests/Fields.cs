using System;
using System.Reflection;
using System.Runtime.InteropServices;

// FFmpeg's log callback and level are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FFmpegLib.Tests
{
    internal static unsafe class Fields
    {
        /// <summary>Reads a private native pointer field of one of the library's classes.</summary>
        public static void* Native(object owner, string name)
        {
            object value = owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
            return Pointer.Unbox(value);
        }

        private struct MallInfo2
        {
            public nuint arena, ordblks, smblks, hblks, hblkhd, usmblks, fsmblks, uordblks, fordblks, keepcost;
        }

        [DllImport("libc.so.6")] private static extern MallInfo2 mallinfo2();

        /// <summary>The bytes the process holds from malloc, FFmpeg's frame buffers among them.</summary>
        public static long HeapInUse()
        {
            MallInfo2 info = mallinfo2();
            return (long)(info.uordblks + info.hblkhd);
        }
    }
}
