using System.Collections.Concurrent;
using System.Diagnostics;

namespace MediaToolkit.Logging
{
    public static class TraceManager
    {
        private static readonly ConcurrentDictionary<string, TraceSource> traces = new ConcurrentDictionary<string, TraceSource>();

        /// <summary>
        /// One source per name, open at every level; its listeners decide what is kept.
        /// </summary>
        public static TraceSource GetTrace(string name)
        {
            return traces.GetOrAdd(name, n => new TraceSource(n, SourceLevels.All));
        }
    }

    /// <summary>
    /// The numbers are FFmpeg's AV_LOG_* levels, which FFLogger hands to FFmpeg as they are.
    /// </summary>
    public enum LogLevel
    {
        Quiet = -8,
        Panic = 0,
        Fatal = 8,
        Error = 16,
        Warning = 24,
        Info = 32,
        Verbose = 40,
        Debug = 48,
        Trace = 56,
    }
}
