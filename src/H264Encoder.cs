/*
 * Wraps an FFmpeg encoder context, a scaler context and a frame, and passes encoded packets to
 * DataEncoded subscribers as a data pointer, a byte size and a time in seconds. Close first drains
 * the encoder so that packets it still holds are raised, then frees all native state. The finally
 * block ensures the state is freed even when draining throws. Dispose frees the same state without
 * draining.
 */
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
            try
            {
                FlushEncoder();
            }
            finally
            {
                CleanUp();
            }
        }

        /// <summary>
        /// Drains the encoder with a null frame and hands each buffered packet to DataEncoded.
        /// </summary>
        private void FlushEncoder()
        {
            if (encoder_ctx == null)
            {
                return;
            }
            // One packet is reused for every receive call and is freed in the finally block, even
            // when ThrowIfError throws.
            AVPacket* packet = ffmpeg.av_packet_alloc();
            try
            {
                // Sending a null frame switches the encoder into draining mode, so the loop below
                // only collects what remains.
                LibAvException.ThrowIfError(ffmpeg.avcodec_send_frame(encoder_ctx, null), "avcodec_send_frame");
                while (true)
                {
                    int result = ffmpeg.avcodec_receive_packet(encoder_ctx, packet);
                    // -11 is EAGAIN and -541478725 is AVERROR_EOF: nothing more is buffered.
                    if (result == -11 || result == -541478725)
                    {
                        break;
                    }
                    LibAvException.ThrowIfError(result, "avcodec_receive_packet");
                    AVRational timeBase = encoder_ctx->time_base;
                    // The pointer refers to the packet's own buffer, so it is valid only during
                    // the handler call; the next receive reuses the packet. Example: pts 3000 with
                    // time_base 1/1000 gives 3.0 seconds, and the cast to double avoids integer
                    // division.
                    OnDataEncoded((IntPtr)packet->data, packet->size, packet->pts * (double)timeBase.num / timeBase.den);
                }
            }
            finally
            {
                ffmpeg.av_packet_free(&packet);
            }
        }

        private void CleanUp()
        {
            fixed (AVCodecContext** context = &encoder_ctx)
            {
                ffmpeg.avcodec_free_context(context);
            }
            // sws_freeContext takes the pointer by value, so the field is reset here to keep
            // repeated CleanUp calls harmless.
            if (sws_ctx != null)
            {
                ffmpeg.sws_freeContext(sws_ctx);
                sws_ctx = null;
            }
            fixed (AVFrame** avFrame = &frame)
            {
                ffmpeg.av_frame_free(avFrame);
            }
            cleanedup = true;
        }

        private void OnDataEncoded(IntPtr ptr, int size, double time)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the check and the call cannot cause a null invocation.
            var de = DataEncoded;
            if (de != null)
            {
                de(ptr, size, time);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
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
