/*
 * Prepares a libswscale conversion between two frame sizes and pixel formats. Init maps both
 * PixFormat values to AVPixelFormat and allocates a destination frame that owns its buffers. It
 * also turns the ScalingFilter into a scaler flag and gets the scaling context. initialized
 * becomes true only after every one of these steps succeeds. On any failure Init runs Close, which
 * frees the context and both frames, and then rethrows. A repeated Init replaces the destination
 * frame and passes the old context to sws_getCachedContext.
 */
using MediaToolkit.Logging;
using MediaToolkit.Core;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace FFmpegLib
{
    public unsafe partial class FFmpegPixelConverter : IDisposable
    {
        static TraceSource logger = TraceManager.GetTrace("MediaToolkit.FFmpeg");
        private bool initialized;
        int srcWidth;
        int srcHeight;
        AVPixelFormat srcFormat;
        SwsContext* sws_ctx;
        int swsFilter;
        AVFrame* destFrame;
        AVFrame* srcFrame;

        /// <summary>
        /// 1 is the same flag value that Init gives FastBilinear, and it is also the fallback for
        /// an unlisted filter.
        /// </summary>
        public FFmpegPixelConverter() => this.swsFilter = 1;

        private void DisposeManaged() => Close();

        public void Init(Size srcSize, PixFormat srcPixFormat, Size destSize, PixFormat destPixFormat, ScalingFilter filter)
        {
            FFmpegPixelConverter.logger.TraceEvent(TraceEventType.Verbose, 0, "FFmpegPixelConverter::Init(...) " + srcSize + " " + srcPixFormat.ToString() + " >> " + destSize + " " + destPixFormat.ToString() + " " + filter.ToString());
            try
            {
                // Cleared first, so a failing re-Init leaves the converter marked as not ready.
                this.initialized = false;
                this.srcWidth = srcSize.Width;
                this.srcHeight = srcSize.Height;
                AVPixelFormat srcAVPixelFormat = AVPixelFormat.AV_PIX_FMT_NONE;
                // An unlisted source format keeps AV_PIX_FMT_NONE and throws just below. BGR565
                // maps to RGB565LE and BGR32 to BGRA; I420, for example, becomes
                // AV_PIX_FMT_YUV420P.
                switch (srcPixFormat)
                {
                    case PixFormat.BGR565:
                        srcAVPixelFormat = AVPixelFormat.AV_PIX_FMT_RGB565LE;
                        break;
                    case PixFormat.BGR24:
                        srcAVPixelFormat = AVPixelFormat.AV_PIX_FMT_BGR24;
                        break;
                    case PixFormat.BGR32:
                        srcAVPixelFormat = AVPixelFormat.AV_PIX_FMT_BGRA;
                        break;
                    case PixFormat.NV12:
                        srcAVPixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
                        break;
                    case PixFormat.I420:
                        srcAVPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P;
                        break;
                    case PixFormat.I422:
                        srcAVPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV422P;
                        break;
                    case PixFormat.I444:
                        srcAVPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV444P;
                        break;
                    case PixFormat.GRAY8:
                        srcAVPixelFormat = AVPixelFormat.AV_PIX_FMT_GRAY8;
                        break;
                }
                this.srcFormat = srcAVPixelFormat;
                if (srcAVPixelFormat == AVPixelFormat.AV_PIX_FMT_NONE)
                    throw new Exception("Unsupported pixel format " + srcPixFormat.ToString());
                // The destination frame owns its own buffers, allocated with av_frame_get_buffer
                // after the size and format are set; the one from an earlier Init is freed first.
                fixed (AVFrame** avFrame = &this.destFrame)
                    ffmpeg.av_frame_free(avFrame);
                this.destFrame = ffmpeg.av_frame_alloc();
                // The width, height and format must all be set before av_frame_get_buffer, which
                // sizes and allocates the planes from them.
                this.destFrame->width = destSize.Width;
                this.destFrame->height = destSize.Height;
                AVPixelFormat destAVPixelFormat;
                // Uses the same table as for the source. The default branch yields
                // AV_PIX_FMT_NONE, and the check below turns that into an exception.
                switch (destPixFormat)
                {
                    case PixFormat.BGR565:
                        destAVPixelFormat = AVPixelFormat.AV_PIX_FMT_RGB565LE;
                        break;
                    case PixFormat.BGR24:
                        destAVPixelFormat = AVPixelFormat.AV_PIX_FMT_BGR24;
                        break;
                    case PixFormat.BGR32:
                        destAVPixelFormat = AVPixelFormat.AV_PIX_FMT_BGRA;
                        break;
                    case PixFormat.NV12:
                        destAVPixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
                        break;
                    case PixFormat.I420:
                        destAVPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P;
                        break;
                    case PixFormat.I422:
                        destAVPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV422P;
                        break;
                    case PixFormat.I444:
                        destAVPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV444P;
                        break;
                    case PixFormat.GRAY8:
                        destAVPixelFormat = AVPixelFormat.AV_PIX_FMT_GRAY8;
                        break;
                    default:
                        destAVPixelFormat = AVPixelFormat.AV_PIX_FMT_NONE;
                        break;
                }
                if (destAVPixelFormat == AVPixelFormat.AV_PIX_FMT_NONE)
                    throw new Exception("Unsupported pixel format " + destPixFormat.ToString());
                this.destFrame->format = (int)destAVPixelFormat;
                // An alignment of 0 lets FFmpeg choose the buffer alignment. A negative result is
                // an FFmpeg error code, and it goes into the exception message.
                int num1 = ffmpeg.av_frame_get_buffer(this.destFrame, 0);
                if (num1 < 0)
                    throw new Exception("Could not allocate frame data " + num1);
                int num2 = 1;
                // Maps to the scaler flag passed to sws_getCachedContext, for example Bicubic to 4
                // and Lanczos to 512. An unlisted filter keeps 1.
                switch (filter)
                {
                    case ScalingFilter.Bilinear:
                        num2 = 2;
                        break;
                    case ScalingFilter.FastBilinear:
                        num2 = 1;
                        break;
                    case ScalingFilter.Bicubic:
                        num2 = 4;
                        break;
                    case ScalingFilter.Point:
                        num2 = 16;
                        break;
                    case ScalingFilter.Lanczos:
                        num2 = 512;
                        break;
                    case ScalingFilter.Spline:
                        num2 = 1024;
                        break;
                }
                this.swsFilter = num2;
                // sws_getCachedContext returns the previous context when all the parameters match.
                // Otherwise it frees that context and creates a new one, and it returns null on
                // failure. The source side comes from the fields and the destination side from
                // destFrame.
                this.sws_ctx = ffmpeg.sws_getCachedContext(this.sws_ctx, this.srcWidth, this.srcHeight, this.srcFormat, this.destFrame->width, this.destFrame->height, (AVPixelFormat)this.destFrame->format, num2, null, null, null);
                if (this.sws_ctx == null)
                    throw new Exception("Could not allocate convert context");
                this.initialized = true;
            }
            catch (Exception)
            {
                // Close frees the context and frames allocated so far, so a failed Init leaves
                // nothing allocated.
                this.Close();
                throw;
            }
            GC.KeepAlive(this);
        }

        public void Close()
        {
            FFmpegPixelConverter.logger.TraceEvent(TraceEventType.Verbose, 0, "FFmpegPixelConverter::Close()");
            this.initialized = false;
            // sws_freeContext takes the pointer by value, so the field is nulled by hand.
            // av_frame_free nulls its field through the address.
            ffmpeg.sws_freeContext(this.sws_ctx);
            this.sws_ctx = null;
            fixed (AVFrame** avFrame = &this.destFrame)
                ffmpeg.av_frame_free(avFrame);
            fixed (AVFrame** avFrame = &this.srcFrame)
                ffmpeg.av_frame_free(avFrame);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                Close();
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    }
}
