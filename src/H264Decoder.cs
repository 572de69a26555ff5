/*
 * Decodes H.264 with FFmpeg and wraps decoded pictures as FFVideoFrame objects. Setup opens the
 * decoder context with the configured resolution and optional low-latency flag, and maps the
 * scaling filter. It also reads the optional DestSize and DestFormat settings, either of which
 * sets needConvert. initialized is set only at the end of Setup. Any failure runs CleanUp, which
 * frees the contexts and frames and clears that flag. CreateVideoFrame builds a three-plane buffer
 * view and a PixFormat for a frame, copying the frame first when asked.
 */
using MediaToolkit.Logging;
using MediaToolkit.Core;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace FFmpegLib
{
    public unsafe partial class H264Decoder : IDisposable
    {
        static TraceSource logger = TraceManager.GetTrace("MediaToolkit.FFmpeg");
        private bool initialized;
        private long framePts;
        AVCodecContext* decoder_ctx;
        AVFrame* frame;
        private bool needConvert;
        private Size destSize;
        private AVPixelFormat destAVPixelFormat;
        AVFrame* scaledFrame;
        SwsContext* sws_ctx;
        int sws_filter;

        public H264Decoder()
        {
        }

        private void DisposeManaged() => CleanUp();

        public void Setup(VideoCodecSettings codecSets)
        {
            H264Decoder.logger.TraceEvent(TraceEventType.Verbose, 0, "H264Decoder::Setup(...) " + codecSets.Resolution.Width + "x" + codecSets.Resolution.Height);
            try
            {
                AVCodec* avCodec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
                if (avCodec == null)
                    throw new LibAvException("Could not find video codec");
                this.decoder_ctx = ffmpeg.avcodec_alloc_context3(avCodec);
                this.decoder_ctx->width = codecSets.Resolution.Width;
                this.decoder_ctx->height = codecSets.Resolution.Height;
                if (codecSets.LowLatency)
                {
                    // The flag is ORed into the context before avcodec_open2, only when LowLatency
                    // is requested.
                    this.decoder_ctx->flags |= 524288;
                }
                // A negative open result throws a LibAvException carrying FFmpeg's error text, and
                // the catch below then frees the context.
                LibAvException.ThrowIfError(ffmpeg.avcodec_open2(this.decoder_ctx, avCodec, null), "avcodec_open2");
                // Same table as Utils.GetSwsFilter. An unlisted filter keeps 1.
                ScalingFilter filter = codecSets.Get<ScalingFilter>(MediaSettingKeys.Filter);
                int num3 = 1;
                switch (filter)
                {
                    case ScalingFilter.Bilinear:
                        num3 = 2;
                        break;
                    case ScalingFilter.FastBilinear:
                        num3 = 1;
                        break;
                    case ScalingFilter.Bicubic:
                        num3 = 4;
                        break;
                    case ScalingFilter.Point:
                        num3 = 16;
                        break;
                    case ScalingFilter.Lanczos:
                        num3 = 512;
                        break;
                    case ScalingFilter.Spline:
                        num3 = 1024;
                        break;
                }
                this.sws_filter = num3;
                this.destSize = Size.Empty;
                // A DestSize setting, when present, overwrites the empty default through the out
                // parameter and turns on conversion.
                if (codecSets.TryGet<Size>("DestSize", out this.destSize))
                    this.needConvert = true;
                PixFormat pixFormat = PixFormat.Unknown;
                // Any DestFormat setting turns on conversion. A value missing from the table, such
                // as PixFormat.Unknown, stores AV_PIX_FMT_NONE.
                if (codecSets.TryGet<PixFormat>("DestFormat", out pixFormat))
                {
                    AVPixelFormat avPixelFormat = AVPixelFormat.AV_PIX_FMT_NONE;
                    switch (pixFormat)
                    {
                        case PixFormat.BGR565:
                            avPixelFormat = AVPixelFormat.AV_PIX_FMT_RGB565LE;
                            break;
                        case PixFormat.BGR24:
                            avPixelFormat = AVPixelFormat.AV_PIX_FMT_BGR24;
                            break;
                        case PixFormat.BGR32:
                            avPixelFormat = AVPixelFormat.AV_PIX_FMT_BGRA;
                            break;
                        case PixFormat.NV12:
                            avPixelFormat = AVPixelFormat.AV_PIX_FMT_NV12;
                            break;
                        case PixFormat.I420:
                            avPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P;
                            break;
                        case PixFormat.I422:
                            avPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV422P;
                            break;
                        case PixFormat.I444:
                            avPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV444P;
                            break;
                        case PixFormat.GRAY8:
                            avPixelFormat = AVPixelFormat.AV_PIX_FMT_GRAY8;
                            break;
                    }
                    this.destAVPixelFormat = avPixelFormat;
                    this.needConvert = true;
                }
                // Reached only after every step above succeeded.
                this.initialized = true;
            }
            catch (Exception)
            {
                this.CleanUp();
                throw;
            }
            GC.KeepAlive(this);
        }

        private void CleanUp()
        {
            this.initialized = false;
            fixed (AVCodecContext** codecContext = &this.decoder_ctx)
                ffmpeg.avcodec_free_context(codecContext);
            fixed (AVFrame** avFrame = &this.frame)
                ffmpeg.av_frame_free(avFrame);
            fixed (AVFrame** avFrame = &this.scaledFrame)
                ffmpeg.av_frame_free(avFrame);
            // sws_freeContext takes the pointer by value, so the field is nulled by hand. The
            // context and frame fields are nulled by the free functions through their addresses.
            ffmpeg.sws_freeContext(this.sws_ctx);
            this.sws_ctx = null;
        }

        public void Close()
        {
            H264Decoder.logger.TraceEvent(TraceEventType.Verbose, 0, "H264Decoder::Close()");
            this.CleanUp();
        }

        /// <summary>
        /// With cloneFrame, the frame is copied into a newly allocated AVFrame so the result does
        /// not share the decoder's reusable buffers; the result owns that copy and frees it on
        /// Dispose.
        /// </summary>
        private FFVideoFrame CreateVideoFrame(AVFrame* frame, double time, [MarshalAs(UnmanagedType.U1)] bool cloneFrame)
        {
            AVFrame* source = frame;
            if (cloneFrame)
            {
                // The copy gets the source's width, height and format, so av_frame_get_buffer
                // allocates matching planes before av_frame_copy fills them.
                source = ffmpeg.av_frame_alloc();
                source->width = frame->width;
                source->height = frame->height;
                source->format = frame->format;
                try
                {
                    LibAvException.ThrowIfError(ffmpeg.av_frame_get_buffer(source, 0), "av_frame_get_buffer");
                    LibAvException.ThrowIfError(ffmpeg.av_frame_copy(source, frame), "av_frame_copy");
                }
                catch (Exception)
                {
                    // A failed allocation or copy frees the new frame before rethrowing. The frame
                    // passed in is left as it was.
                    ffmpeg.av_frame_free(&source);
                    throw;
                }
            }
            int num = 0;
            // The array has three entries, so the loop reads planes 0, 1 and 2 for every format.
            // For packed formats such as BGR24, only the first entry points at pixels.
            IFrameBuffer[] buffer = new IFrameBuffer[3];
            if (0 < buffer.Length)
            {
                do
                {
                    buffer[num] = new FrameBuffer((IntPtr)source->data[num], source->linesize[num]);
                    ++num;
                }
                while (num < buffer.Length);
            }
            PixFormat pixFormat = PixFormat.Unknown;
            // Same table as Utils.GetPixelFormat. A format outside it gives PixFormat.Unknown.
            switch ((AVPixelFormat)source->format)
            {
                case AVPixelFormat.AV_PIX_FMT_YUV420P:
                    pixFormat = PixFormat.I420;
                    break;
                case AVPixelFormat.AV_PIX_FMT_BGR24:
                    pixFormat = PixFormat.BGR24;
                    break;
                case AVPixelFormat.AV_PIX_FMT_YUV422P:
                    pixFormat = PixFormat.I422;
                    break;
                case AVPixelFormat.AV_PIX_FMT_YUV444P:
                    pixFormat = PixFormat.I444;
                    break;
                case AVPixelFormat.AV_PIX_FMT_GRAY8:
                    pixFormat = PixFormat.GRAY8;
                    break;
                case AVPixelFormat.AV_PIX_FMT_NV12:
                    pixFormat = PixFormat.NV12;
                    break;
                case AVPixelFormat.AV_PIX_FMT_BGRA:
                    pixFormat = PixFormat.BGR32;
                    break;
                case AVPixelFormat.AV_PIX_FMT_RGB565LE:
                    pixFormat = PixFormat.BGR565;
                    break;
            }
            GC.KeepAlive(this);
            // clonedFrame is set only for a copy, which the result then frees in its Dispose.
            // Without cloning, the buffers point into the frame passed in, and the result does not
            // own that frame.
            return new FFVideoFrame(buffer, time, source->width, source->height, pixFormat) { clonedFrame = cloneFrame ? source : null };
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                CleanUp();
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    }
}
