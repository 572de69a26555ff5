// Stand-in for the FFmpeg.AutoGen bindings, bound to Debian's FFmpeg 5.1: only the fields that
// FFmpegLib reads or writes, at their offsets on 64-bit Linux, and only the enum values it uses.
using System.Runtime.InteropServices;

namespace FFmpeg.AutoGen
{
    public enum AVCodecID
    {
        AV_CODEC_ID_NONE = 0,
        AV_CODEC_ID_MJPEG = 7,
        AV_CODEC_ID_H264 = 27,
        AV_CODEC_ID_PCM_MULAW = 65542,
    }

    public enum AVPixelFormat
    {
        AV_PIX_FMT_NONE = -1,
        AV_PIX_FMT_YUV420P = 0,
        AV_PIX_FMT_BGR24 = 3,
        AV_PIX_FMT_YUV422P = 4,
        AV_PIX_FMT_YUV444P = 5,
        AV_PIX_FMT_GRAY8 = 8,
        AV_PIX_FMT_NV12 = 23,
        AV_PIX_FMT_BGRA = 28,
        AV_PIX_FMT_RGB565LE = 37,
    }

    public enum AVSampleFormat
    {
        AV_SAMPLE_FMT_FLT = 3,
    }

    public struct AVRational
    {
        public int num;
        public int den;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVCodec
    {
        [FieldOffset(0)] public byte* name;
        [FieldOffset(8)] public byte* long_name;
        [FieldOffset(20)] public AVCodecID id;
        [FieldOffset(40)] public AVPixelFormat* pix_fmts;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVCodecContext
    {
        [FieldOffset(76)] public int flags;
        [FieldOffset(100)] public AVRational time_base;
        [FieldOffset(116)] public int width;
        [FieldOffset(120)] public int height;
        [FieldOffset(352)] public int sample_rate;
        [FieldOffset(356)] public int channels;
    }

    public unsafe struct byte_ptrArray8
    {
        public byte* _0, _1, _2, _3, _4, _5, _6, _7;

        /// <summary>
        /// Reads with no range check, so an index outside 0 to 7 reads past the eight fields; the
        /// FFmpeg.AutoGen indexer throws ArgumentOutOfRangeException instead.
        /// </summary>
        public byte* this[int i]
        {
            get { fixed (byte** p = &_0) return p[i]; }
        }
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVFrame
    {
        [FieldOffset(0)] public byte_ptrArray8 data;
        [FieldOffset(64)] public fixed int linesize[8];
        [FieldOffset(104)] public int width;
        [FieldOffset(108)] public int height;
        [FieldOffset(116)] public int format;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVPacket
    {
        [FieldOffset(8)] public long pts;
        [FieldOffset(24)] public byte* data;
        [FieldOffset(32)] public int size;
        [FieldOffset(40)] public int flags;
    }

    // Handled only through pointers.
    public struct AVAudioFifo { }
    public struct AVDictionary { }
    public struct AVFormatContext { }
    public struct SwrContext { }
    public struct SwsContext { }
    public struct SwsFilter { }
}
