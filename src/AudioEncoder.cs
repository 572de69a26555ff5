/*
 * Holds the native state of an FFmpeg audio encoding path: a sample FIFO, a resampler context and
 * an encoder context. Source settings default to stereo layout, 48000 Hz and float samples.
 * Dispose releases all three through CleanUp.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using MediaToolkit.Core;
using size_t = System.UInt32;
using MediaToolkit.Logging;

namespace FFmpegLib
{
    public unsafe partial class AudioEncoder : IDisposable
    {
        #region Fields

        private AVAudioFifo* fifo = null;
        private SwrContext* swr_ctx = null;

        private int src_nb_channels = 0;
        private long src_ch_layout = ffmpeg.AV_CH_LAYOUT_STEREO;
        private int src_rate = 48000;
        private AVSampleFormat src_sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLT;

        private AVCodecContext* enc_ctx;
        #endregion
        static TraceSource logger = TraceManager.GetTrace("MediaToolkit.FFmpeg");
        private bool closing = false;

        public AudioEncoder()
        {

        }

        private void CleanUp()
        {
            // av_audio_fifo_free takes the pointer by value, so the field is cleared by hand here.
            // swr_free and avcodec_free_context instead receive the field's address and clear it
            // themselves.
            if (fifo != null)
            {
                ffmpeg.av_audio_fifo_free(fifo);
                fifo = null;
            }
            fixed (SwrContext** swrContext = &swr_ctx)
            {
                ffmpeg.swr_free(swrContext);
            }
            fixed (AVCodecContext** context = &enc_ctx)
            {
                ffmpeg.avcodec_free_context(context);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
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
    }
}
