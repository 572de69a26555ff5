using System;
using System.Runtime.InteropServices;

namespace FFmpegLib {
    internal partial class LibAvException : Exception {
        /// <summary>
        /// The message has the form "name returned result: -22 (description)".
        /// </summary>
        internal LibAvException(string callerName, int errnum, string description) : base(callerName + " returned result: " + errnum + " (" + description + ")") {
        }

        internal LibAvException(string message) : base(message) {
        }

        /// <summary>
        /// A negative result is an FFmpeg error code; it is thrown with FFmpeg's text for it.
        /// </summary>
        internal static unsafe void ThrowIfError(int result, string callerName) {
            if (result < 0) {
                byte* buffer = stackalloc byte[256];
                ffmpeg.av_strerror(result, buffer, 256);
                throw new LibAvException(callerName, result, Marshal.PtrToStringAnsi((IntPtr)buffer));
            }
        }
    }
}
