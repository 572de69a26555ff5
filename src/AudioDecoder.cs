/*
 * Sets up an FFmpeg mu-law PCM decoder from a given sample rate and channel count, allocating a
 * codec context and a frame that stay in fields until released. Open must run first, and when any
 * of its steps throws it frees whatever it had allocated before rethrowing. Close flushes the
 * codec's buffered data and then frees everything through the same CleanUp path that Dispose uses.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using MediaToolkit.Core;
using size_t = System.UInt32;
using MediaToolkit.Logging;

namespace FFmpegLib
{
    public unsafe partial class AudioDecoder : IDisposable
    {
        static TraceSource logger = TraceManager.GetTrace("MediaToolkit.FFmpeg");
        private bool isInitilized = false;
        private AVFrame* frame;
        private AVCodec* codec;
        private AVCodecContext* codec_context;
        private volatile bool closing = false;
        private volatile bool CleanedUp = false;


        public AudioDecoder()
        {
            CleanedUp = false;
        }

        /// <summary>
        /// Allocation follows dependency order: find the decoder, allocate and configure its
        /// context, open it, then allocate the frame. The catch covers the exceptions thrown here
        /// too, and the bare throw keeps the original stack trace.
        /// </summary>
        public void Open(AudioEncoderSettings srcParams)
        {
            logger.TraceEvent(TraceEventType.Verbose, 0, "AudioDecoder::Open()");
            try
            {
                codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_PCM_MULAW);
                if (codec == null)
                {
                    throw new Exception("Unsupported audio codec format!");
                }

                codec_context = ffmpeg.avcodec_alloc_context3(codec);

                // These must be set before avcodec_open2, which reads the context's parameters
                // when it opens the codec.
                codec_context->sample_rate = srcParams.SampleRate;
                codec_context->channels = srcParams.Channels;

                if (ffmpeg.avcodec_open2(codec_context, codec, null) < 0)
                {
                    throw new Exception("Unable to open audio codec");
                }

                frame = ffmpeg.av_frame_alloc();
                if (frame == null)
                {
                    throw new Exception("Could not allocate audio frame");
                }
            }
            catch (Exception)
            {
                CleanUp();
                throw;
            }
        }

        /// <summary>
        /// Frees the frame, then the context. Passing each field's address lets the free call reset
        /// the field, so running CleanUp again after Close or Dispose frees nothing twice.
        /// </summary>
        private void CleanUp()
        {
            // FFmpeg's free functions skip a null pointer and set the field back to null.
            fixed (AVFrame** avFrame = &frame)
            {
                ffmpeg.av_frame_free(avFrame);
            }
            fixed (AVCodecContext** context = &codec_context)
            {
                ffmpeg.avcodec_free_context(context);
            }
            CleanedUp = true;
        }

        public void Close()
        {
            logger.TraceEvent(TraceEventType.Verbose, 0, "AudioDecoder::Close()");
            var context = codec_context;
            if (context != null)
            {
                // Discards decoder state still buffered. It is skipped when Open never got as far
                // as allocating a context.
                ffmpeg.avcodec_flush_buffers(context);
            }

            CleanUp();
        }

        /// <summary>
        /// Native memory is released only on the disposing path. With disposing false, nothing is
        /// freed.
        /// </summary>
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
