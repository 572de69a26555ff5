/*
 * Sets up and tears down an FFmpeg PCM mu-law audio decoder. Open finds the decoder, copies the
 * sample rate and channel count from the settings into a new context, opens it and allocates a
 * frame. Any failure there frees whatever was allocated and rethrows. Close flushes the context's
 * buffers when one exists, then frees the frame and context through CleanUp, which Dispose(true)
 * also runs.
 */
using MediaToolkit.Logging;
using MediaToolkit.Core;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FFmpegLib
{
    public unsafe partial class FFmpegAudioDecoder : IDisposable
    {
        static TraceSource logger = TraceManager.GetTrace("MediaToolkit.FFmpeg");
        private bool isInitilized;
        private AVFrame* frame;
        AVCodec* codec;
        AVCodecContext* codec_context;
        volatile bool closing;
        volatile bool CleanedUp;

        public FFmpegAudioDecoder()
        {
            closing = false;
            CleanedUp = false;
        }

        private void DisposeManaged() => CleanUp();

        public void Open(AudioCodecSettings srcParams)
        {
            FFmpegAudioDecoder.logger.TraceEvent(TraceEventType.Verbose, 0, "AudioDecoder::Open()");
            try
            {
                // The codec id is fixed here; srcParams supplies only the sample rate and channel
                // count.
                this.codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_PCM_MULAW);
                if (this.codec == null)
                    throw new Exception("Unsupported audio codec format!");
                this.codec_context = ffmpeg.avcodec_alloc_context3(this.codec);
                // Both values must be set before avcodec_open2, which reads them when opening the
                // codec.
                this.codec_context->sample_rate = srcParams.SampleRate;
                this.codec_context->channels = srcParams.Channels;
                if (ffmpeg.avcodec_open2(this.codec_context, this.codec, null) < 0)
                    throw new Exception("Unable to open audio codec");
                this.frame = ffmpeg.av_frame_alloc();
                if (this.frame == null)
                    throw new Exception("Could not allocate audio frame");
            }
            catch (Exception)
            {
                // Frees the partial allocation, for example a context that failed to open, so the
                // fields are null again before the exception propagates.
                this.CleanUp();
                throw;
            }
            GC.KeepAlive(this);
        }

        public void Close()
        {
            FFmpegAudioDecoder.logger.TraceEvent(TraceEventType.Verbose, 0, "AudioDecoder::Close()");
            // A null context, as after a failed Open or an earlier Close, skips the flush and goes
            // straight to CleanUp.
            AVCodecContext* codecContext = this.codec_context;
            if (codecContext != null)
                ffmpeg.avcodec_flush_buffers(codecContext);
            this.CleanUp();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// av_frame_free and avcodec_free_context take the field's address and set it to null. A
        /// second CleanUp therefore finds nothing left to free.
        /// </summary>
        private void CleanUp()
        {
            fixed (AVFrame** avFrame = &this.frame)
                ffmpeg.av_frame_free(avFrame);
            fixed (AVCodecContext** codecContext = &this.codec_context)
                ffmpeg.avcodec_free_context(codecContext);
            this.CleanedUp = true;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                CleanUp();
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    }
}
