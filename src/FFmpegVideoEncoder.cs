/*
 * Encodes video with an FFmpeg encoder context and passes each packet to DataEncoded handlers,
 * with its time in seconds and a clean-point flag. EncodeFrame sends one frame, or null to drain
 * the encoder, then receives packets until the encoder reports it has no more. GetFramePts and
 * GetPacketTime convert between frame times and packet pts. Close drains the encoder through
 * FlushEncoder, and CleanUp then frees the context, scaling context and frame, even when draining
 * throws.
 */
using MediaToolkit.Logging;
using MediaToolkit.Core;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FFmpegLib
{
    public unsafe partial class FFmpegVideoEncoder : IDisposable
    {
        static TraceSource logger = TraceManager.GetTrace("MediaToolkit.FFmpeg");
        /// <summary>
        /// Backing delegate for DataEncoded. EncodeFrame and the raise methods read it into a local
        /// before invoking it.
        /// </summary>
        Action<IntPtr, int, double, bool> dataEncoded;
        bool initialized;
        Size resolution;
        string encoderName;
        MediaToolkit.Core.MediaRatio frameRate;
        bool useOriginalTs;
        double lastTime;
        long frameNum;
        AVCodecContext* encoder_ctx;
        SwsContext* sws_ctx;
        int sws_filter;
        AVFrame* frame;

        public FFmpegVideoEncoder()
        {
        }

        private void DisposeManaged() => CleanUp();

        public event Action<IntPtr, int, double, bool> DataEncoded
        {
            // With Synchronized, the accessors lock on this instance, so concurrent subscriptions
            // cannot lose each other's Combine or Remove.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { dataEncoded = (Action<IntPtr, int, double, bool>)Delegate.Combine(dataEncoded, value); }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { dataEncoded = (Action<IntPtr, int, double, bool>)Delegate.Remove(dataEncoded, value); }
        }

        [SpecialName]
        protected void raise_DataEncoded(IntPtr ptr, int size, double time, [MarshalAs(UnmanagedType.U1)] bool cleanPoint)
        {
            // The local copy keeps an unsubscribe on another thread from nulling the delegate
            // between the check and the call.
            Action<IntPtr, int, double, bool> action = dataEncoded;
            if (action == null)
                return;
            action(ptr, size, time, cleanPoint);
        }

        public virtual Size Resoulution => resolution;

        public virtual string EncoderName => encoderName;

        public virtual MediaRatio FrameRate => frameRate;

        public void Close()
        {
            FFmpegVideoEncoder.logger.TraceEvent(TraceEventType.Verbose, 0, "Close()");
            try
            {
                // The finally block frees the native state even when draining throws, and that
                // exception still reaches the caller.
                this.FlushEncoder();
            }
            finally
            {
                this.CleanUp();
            }
        }

        /// <summary>
        /// Sends the null frame that drains the encoder; the buffered packets go to DataEncoded.
        /// </summary>
        private void FlushEncoder() => this.EncodeFrame(null);

        private void CleanUp()
        {
            // Cleared first, so any EncodeFrame or FlushEncoder call after CleanUp only logs a
            // warning and returns false.
            this.initialized = false;
            fixed (AVCodecContext** codecContext = &this.encoder_ctx)
                ffmpeg.avcodec_free_context(codecContext);
            ffmpeg.sws_freeContext(this.sws_ctx);
            this.sws_ctx = null;
            fixed (AVFrame** avFrame = &this.frame)
                ffmpeg.av_frame_free(avFrame);
        }

        private bool EncodeFrame(AVFrame* frame)
        {
            if (!this.initialized)
            {
                FFmpegVideoEncoder.logger.TraceEvent(TraceEventType.Warning, 0, "Not initialized");
                return false;
            }
            bool flag = false;
            AVPacket* avPacket = null;
            try
            {
                avPacket = ffmpeg.av_packet_alloc();
                // Any negative result from sending the frame throws, with FFmpeg's error text.
                int num1 = ffmpeg.avcodec_send_frame(this.encoder_ctx, frame);
                LibAvException.ThrowIfError(num1, "avcodec_send_frame");
                while (num1 >= 0)
                {
                    num1 = ffmpeg.avcodec_receive_packet(this.encoder_ctx, avPacket);
                    // These two results end the receive loop without throwing. Any other negative
                    // result throws.
                    if (num1 != -11 && num1 != -541478725)
                    {
                        if (num1 < 0)
                            LibAvException.ThrowIfError(num1, "avcodec_receive_frame");
                        double framePacketTime = this.GetPacketTime(avPacket, this.useOriginalTs);
                        // Bit 1 of the packet flags is what handlers receive as cleanPoint.
                        bool cleanPoint = (avPacket->flags & 1) != 0;
                        Action<IntPtr, int, double, bool> action = dataEncoded;
                        if (action != null)
                            action((IntPtr)avPacket->data, avPacket->size, framePacketTime, cleanPoint);

                        flag = true;
                    }
                    else
                    {
                        flag = false;
                        break;
                    }
                }
            }
            finally
            {
                // Frees the packet on both the normal and the exception path.
                if (avPacket != null)
                    ffmpeg.av_free_packet(avPacket);
            }
            GC.KeepAlive(this);
            return flag;
        }

        private void OnDataEncoded(IntPtr ptr, int size, double time, [MarshalAs(UnmanagedType.U1)] bool cleanPoint)
        {
            Action<IntPtr, int, double, bool> action = dataEncoded;
            if (action != null)
                action(ptr, size, time, cleanPoint);
        }

        private long GetFramePts(double frameTime, [MarshalAs(UnmanagedType.U1)] bool useOriginalTs)
        {
            // Without original timestamps, the pts is a running frame count: 0, 1, 2 and so on.
            // With them, it is the frame time in microseconds, so 1.5 s becomes 1500000. frameNum
            // and lastTime advance either way.
            long num = this.frameNum;
            if (useOriginalTs)
                num = (long)(frameTime * 1000000.0);
            this.lastTime = frameTime;
            ++this.frameNum;
            return num;
        }

        /// <summary>
        /// The inverse of GetFramePts: microseconds with original timestamps, else the pts in the
        /// encoder's time base.
        /// </summary>
        private double GetPacketTime(AVPacket* packet, [MarshalAs(UnmanagedType.U1)] bool useOriginalTs)
        {
            if (useOriginalTs)
                return packet->pts / 1000000.0;
            // Converts the pts to seconds through the encoder's time base. For example, pts 90
            // with a time base of 1/30 gives 3.0.
            AVRational timeBase = this.encoder_ctx->time_base;
            return packet->pts * (double)timeBase.num / timeBase.den;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                CleanUp();
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    }
}
