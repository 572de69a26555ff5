/*
 * Routes FFmpeg's log output into the "MediaToolkit.FFmpeg" trace source. The constructor wraps
 * LogCallback in a delegate, pins it with a GCHandle and installs its function pointer as FFmpeg's
 * log callback. The trace source and the handle are static, so every instance shares them, and
 * each new instance replaces both. LogCallback drops messages above FFmpeg's current level,
 * formats the rest and maps the level to a TraceEventType. Dispose puts FFmpeg's default callback
 * back before it frees the handle.
 */
using MediaToolkit.Logging;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FFmpegLib
{
    public unsafe class FFLogger : IDisposable
    {
        static TraceSource traceSource;
        static GCHandle logHandle;

        public FFLogger()
        {
            FFLogger.traceSource = TraceManager.GetTrace("MediaToolkit.FFmpeg");
            // The handle keeps the delegate reachable, so the function pointer given to native
            // code stays valid after the constructor returns.
            FFLogger.logHandle = GCHandle.Alloc(new AvLogDelegate(FFLogger.LogCallback));
            ffmpeg.av_log_set_callback(Marshal.GetFunctionPointerForDelegate((Delegate)FFLogger.logHandle.Target));
        }

        /// <summary>
        /// Traces each message that FFmpeg's log level lets through, with the event type of its level.
        /// </summary>
        private static void LogCallback(void* avcl, int level, sbyte* fmt, sbyte* vl)
        {
            // In FFmpeg, a lower level is more severe. A message whose level is numerically above
            // the global level, which SetLogLevel sets, is therefore too verbose and is dropped.
            if (level > ffmpeg.av_log_get_level())
                return;
            sbyte* line = stackalloc sbyte[1024];
            int printPrefix = 1;
            ffmpeg.av_log_format_line(avcl, level, fmt, vl, line, 1024, &printPrefix);
            TraceEventType eventType = TraceEventType.Verbose;
            if (level <= (int)LogLevel.Fatal)
                eventType = TraceEventType.Critical;
            else if (level <= (int)LogLevel.Error)
                eventType = TraceEventType.Error;
            else if (level <= (int)LogLevel.Warning)
                eventType = TraceEventType.Warning;
            else if (level <= (int)LogLevel.Info)
                eventType = TraceEventType.Information;
            // new string(sbyte*) reads up to the terminating zero that av_log_format_line writes
            // into the 1024-byte buffer. TrimEnd strips the trailing newlines that FFmpeg lines
            // carry.
            FFLogger.traceSource.TraceEvent(eventType, 0, new string(line).TrimEnd('\n'));
        }

        private void DisposeManaged() => CleanUp();

        public static void SetLogLevel(LogLevel level)
        {
            ffmpeg.av_log_set_level((int)level);
        }

        private static void CleanUp()
        {
            // Free clears the static handle in place, so a second CleanUp returns here without
            // touching the callback again.
            if (!FFLogger.logHandle.IsAllocated)
                return;
            // FFmpeg gets its own callback back first, so it never calls the freed delegate.
            ffmpeg.av_log_set_callback(ffmpeg.av_log_default_callback);
            FFLogger.logHandle.Free();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                CleanUp();
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void AvLogDelegate(void* avcl, int level, sbyte* fmt, sbyte* vl);
    }
}
