using System;
using System.Reflection;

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
    }
}
