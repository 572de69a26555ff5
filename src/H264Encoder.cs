using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using MediaToolkit.Core;
using size_t = System.UInt32;
using MediaToolkit.Logging;

namespace FFmpegLib
{
    public unsafe partial class H264Encoder : IDisposable
    {
        static TraceSource logger = TraceManager.GetTrace("MediaToolkit.FFmpeg");
        public event Action<IntPtr, int, double> DataEncoded;
        private bool cleanedup = false;
        private double last_sec = 0;
        private long framePts = 0;

        private AVCodecContext* encoder_ctx;
        private SwsContext* sws_ctx;
        private AVFrame* frame;

        public H264Encoder()
        {

        }

        public void Close()
        {
            logger.TraceEvent(TraceEventType.Verbose, 0, "H264Encoder::Close()");
            // The flush may raise DataEncoded for buffered frames. The finally releases resources
            // even if the flush throws.
            try
            {
                FlushEncoder();
            }
            finally
            {
                CleanUp();
            }
        }

        private void OnDataEncoded(IntPtr ptr, int size, double time)
        {
            // Copies the handler so an unsubscribe between the check and the call cannot leave a
            // null delegate.
            var de = DataEncoded;
            if (de != null)
            {
                de(ptr, size, time);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Native cleanup runs only on an explicit Dispose.
            if (disposing)
            {
                CleanUp();
            }
            else
            {
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
