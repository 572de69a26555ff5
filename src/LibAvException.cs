using System;

namespace FFmpegLib {
    internal partial class LibAvException : Exception {
        /// <summary>
        /// The message has the form "name returned result: -22 (description)".
        /// </summary>
        internal LibAvException(string callerName, int errnum, string description) : base(callerName + " returned result: " + errnum + " (" + description + ")") {
        }

        internal LibAvException(string message) : base(message) {
        }
    }
}
