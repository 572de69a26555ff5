/*
 * Holds the native state of an FFmpeg audio encoder: a sample FIFO, a resampler context and an
 * encoder context, together with a description of the source audio. CleanUp frees all three native
 * objects and nulls their fields, and both Dispose(true) and DisposeManaged run it.
 */
using MediaToolkit.Logging;
using MediaToolkit.Core;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FFmpegLib
{
    public unsafe partial class FFmpegAudioEncoder : IDisposable
    {
        static TraceSource logger = TraceManager.GetTrace("MediaToolkit.FFmpeg");
        AVAudioFifo* fifo;
        SwrContext* swr_ctx;
        int src_nb_channels;
        long src_ch_layout;
        int src_rate;
        AVSampleFormat src_sample_fmt;
        AVCodecContext* enc_ctx;
        bool closing;

        public FFmpegAudioEncoder()
        {
            // The source defaults are 48000 Hz float samples with the stereo channel layout and a
            // channel count of zero.
            src_nb_channels = 0;
            src_ch_layout = ffmpeg.AV_CH_LAYOUT_STEREO;
            src_rate = 48000;
            src_sample_fmt = AVSampleFormat.AV_SAMPLE_FMT_FLT;
        }

        private void DisposeManaged() => CleanUp();

        private void CleanUp()
        {
            // av_audio_fifo_free takes the pointer itself rather than its address, so the next
            // line nulls the field by hand. Without that, a second CleanUp would free the FIFO
            // twice.
            ffmpeg.av_audio_fifo_free(this.fifo);
            this.fifo = null;
            // swr_free and avcodec_free_context take the field's address and null it themselves.
            fixed (SwrContext** swrContext = &this.swr_ctx)
                ffmpeg.swr_free(swrContext);
            fixed (AVCodecContext** codecContext = &this.enc_ctx)
                ffmpeg.avcodec_free_context(codecContext);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                CleanUp();
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    }
}
