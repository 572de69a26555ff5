using MediaToolkit.Logging;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FFmpegLib
{
    /// <summary>
    /// Holds static logging state, so CleanUp on any instance frees the shared handle for every
    /// instance.
    /// </summary>
    public unsafe class FFLogger : IDisposable
    {
        static TraceSource traceSource;
        static GCHandle logHandle;

        public FFLogger()
        {
        }

        private void DisposeManaged() => CleanUp();

        public static void SetLogLevel(LogLevel level)
        {
            // The LogLevel value is passed straight through, so its numbers must match the native
            // log level constants.
            Module1.av_log_set_level((int)level);
        }

        private static void CleanUp()
        {
            // This guard makes CleanUp safe to call more than once.
            if (!FFLogger.logHandle.IsAllocated)
                return;
            FFLogger.logHandle.Free();
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                CleanUp();
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void AvLogDelegate(void* __unnamed000, int __unnamed001, sbyte* __unnamed002, sbyte* varg);
    }
}
