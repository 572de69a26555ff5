// Stand-in for the FFmpeg.AutoGen bindings, bound to Debian's FFmpeg 5.1 (libavcodec.so.59 and
// friends): only the functions that FFmpegLib calls.
using System;
using System.Runtime.InteropServices;

namespace FFmpeg.AutoGen
{
    public static unsafe class ffmpeg
    {
        private const string avcodec = "libavcodec.so.59";
        private const string avformat = "libavformat.so.59";
        private const string avutil = "libavutil.so.57";
        private const string swresample = "libswresample.so.4";
        private const string swscale = "libswscale.so.6";

        public const long AV_CH_LAYOUT_STEREO = 0x1 | 0x2;

        [DllImport(avcodec)] public static extern AVCodec* avcodec_find_decoder(AVCodecID id);
        [DllImport(avcodec)] public static extern AVCodec* av_codec_iterate(void** opaque);
        [DllImport(avcodec)] public static extern int av_codec_is_encoder(AVCodec* codec);
        [DllImport(avcodec)] public static extern AVCodecContext* avcodec_alloc_context3(AVCodec* codec);
        [DllImport(avcodec)] public static extern void avcodec_free_context(AVCodecContext** avctx);
        [DllImport(avcodec)] public static extern int avcodec_open2(AVCodecContext* avctx, AVCodec* codec, AVDictionary** options);
        [DllImport(avcodec)] public static extern void avcodec_flush_buffers(AVCodecContext* avctx);
        [DllImport(avcodec)] public static extern int avcodec_send_frame(AVCodecContext* avctx, AVFrame* frame);
        [DllImport(avcodec)] public static extern int avcodec_receive_packet(AVCodecContext* avctx, AVPacket* avpkt);
        [DllImport(avcodec)] public static extern AVPacket* av_packet_alloc();
        [DllImport(avcodec)] public static extern void av_packet_free(AVPacket** pkt);

        /// <summary>FFmpeg 5.1 has no av_free_packet: the packet is freed with av_packet_free.</summary>
        public static void av_free_packet(AVPacket* pkt) => av_packet_free(&pkt);

        [DllImport(avformat)] public static extern int av_write_trailer(AVFormatContext* s);
        [DllImport(avformat)] public static extern void avformat_free_context(AVFormatContext* s);

        [DllImport(avutil)] public static extern AVFrame* av_frame_alloc();
        [DllImport(avutil)] public static extern void av_frame_free(AVFrame** frame);
        [DllImport(avutil)] public static extern int av_frame_get_buffer(AVFrame* frame, int align);
        [DllImport(avutil)] public static extern int av_frame_copy(AVFrame* dst, AVFrame* src);
        [DllImport(avutil)] public static extern void av_freep(void* ptr);
        [DllImport(avutil)] public static extern void av_audio_fifo_free(AVAudioFifo* af);
        [DllImport(avutil)] public static extern int av_strerror(int errnum, byte* errbuf, ulong errbuf_size);
        [DllImport(avutil)] public static extern void av_log_set_level(int level);
        [DllImport(avutil)] public static extern int av_log_get_level();
        /// <summary>
        /// Takes a raw function pointer; FFmpeg.AutoGen's own binding takes an
        /// av_log_set_callback_callback_func wrapper instead.
        /// </summary>
        [DllImport(avutil)] public static extern void av_log_set_callback(IntPtr callback);
        [DllImport(avutil)] public static extern int av_log_format_line(void* ptr, int level, sbyte* fmt, sbyte* vl, sbyte* line, int line_size, int* print_prefix);

        /// <summary>The address of FFmpeg's own log callback, to hand back to av_log_set_callback.</summary>
        public static IntPtr av_log_default_callback => NativeLibrary.GetExport(NativeLibrary.Load(avutil), "av_log_default_callback");

        [DllImport(swresample)] public static extern void swr_free(SwrContext** s);

        [DllImport(swscale)] public static extern SwsContext* sws_getCachedContext(SwsContext* context, int srcW, int srcH, AVPixelFormat srcFormat, int dstW, int dstH, AVPixelFormat dstFormat, int flags, SwsFilter* srcFilter, SwsFilter* dstFilter, double* param);
        [DllImport(swscale)] public static extern void sws_freeContext(SwsContext* swsContext);
    }
}
