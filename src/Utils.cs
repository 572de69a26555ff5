/*
 * Translates between MediaToolkit's format enums and FFmpeg's codec ids, pixel formats, scaler
 * flags and H.264 profile numbers, and lists FFmpeg's video encoders. GetVideoEncoders walks
 * FFmpeg's registered codecs and keeps the encoders whose id matches the coding format. When a
 * pixel format is given, it also requires the encoder's pixel format list to contain it. Each
 * match is described by its short and long name. A value a mapping helper does not cover gets a
 * fixed result: AV_PIX_FMT_NONE, PixFormat.Unknown, AV_CODEC_ID_NONE, a filter flag of 1 or a
 * profile of -99.
 */
using MediaToolkit.Core;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace FFmpegLib
{
    public partial class Utils
    {
        public static VideoCodecDescription[] GetVideoEncoders(VideoCodingFormat videoFormat)
        {
            // PixFormat.Unknown turns the pixel format check off, so every encoder of the format
            // is returned.
            return GetVideoEncoders(videoFormat, PixFormat.Unknown);
        }

        /// <summary>
        /// Every FFmpeg encoder of the format that takes the pixel format; PixFormat.Unknown takes
        /// them all.
        /// </summary>
        public static unsafe VideoCodecDescription[] GetVideoEncoders(VideoCodingFormat videoFormat, PixFormat pixFormat)
        {
            // A coding format missing from GetVideoCodecId yields AV_CODEC_ID_NONE.
            AVCodecID codecId = GetVideoCodecId(videoFormat);
            AVPixelFormat avPixelFormat = GetAVPixelFormat(pixFormat);
            List<VideoCodecDescription> encoders = new List<VideoCodecDescription>();
            // av_codec_iterate keeps its position in opaque, which must start as null, and returns
            // null after the last codec.
            void* opaque = null;
            AVCodec* codec;
            while ((codec = ffmpeg.av_codec_iterate(&opaque)) != null)
            {
                // Decoders that share the codec id are skipped.
                if (codec->id != codecId || ffmpeg.av_codec_is_encoder(codec) == 0)
                    continue;
                if (pixFormat != PixFormat.Unknown)
                {
                    // pix_fmts ends with AV_PIX_FMT_NONE; an encoder without the list is left out.
                    AVPixelFormat* pixFmts = codec->pix_fmts;
                    // With a list of YUV420P, NV12 and the terminator, a request for NV12 stops on
                    // NV12 and the encoder is kept. A request for GRAY8 runs to the terminator,
                    // and the encoder is skipped.
                    while (pixFmts != null && *pixFmts != AVPixelFormat.AV_PIX_FMT_NONE && *pixFmts != avPixelFormat)
                        ++pixFmts;
                    if (pixFmts == null || *pixFmts != avPixelFormat)
                        continue;
                }
                // PtrToStringAnsi copies FFmpeg's zero-terminated names into managed strings.
                encoders.Add(new VideoCodecDescription
                {
                    Name = Marshal.PtrToStringAnsi((IntPtr)codec->name),
                    Description = Marshal.PtrToStringAnsi((IntPtr)codec->long_name),
                    Format = videoFormat,
                });
            }
            return encoders.ToArray();
        }

        public static VideoCodecDescription[] GetH264Encoders()
        {
            return GetVideoEncoders(VideoCodingFormat.H264, PixFormat.Unknown);
        }

        /// <summary>
        /// GDI+ lays these formats out in memory as blue, green, red, which is why they map to BGR
        /// targets. Both 32-bit formats map to BGRA, and any other format gives AV_PIX_FMT_NONE.
        /// </summary>
        internal static AVPixelFormat GetAVPixelFormat(PixelFormat pixFormat)
        {
            AVPixelFormat avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_NONE;
            switch (pixFormat)
            {
                case PixelFormat.Format16bppRgb565:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_RGB565LE;
                    break;
                case PixelFormat.Format24bppRgb:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_BGR24;
                    break;
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppRgb:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_BGRA;
                    break;
            }
            return avPixelFormat1;
        }

        /// <summary>
        /// Same table as FFmpegPixelConverter.Init and H264Decoder.Setup. BGR565 maps to RGB565LE,
        /// BGR32 to BGRA, and anything else, including Unknown, to AV_PIX_FMT_NONE.
        /// </summary>
        internal static AVPixelFormat GetAVPixelFormat(PixFormat pixFormat)
        {
            AVPixelFormat avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_NONE;
            switch (pixFormat)
            {
                case PixFormat.BGR565:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_RGB565LE;
                    break;
                case PixFormat.BGR24:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_BGR24;
                    break;
                case PixFormat.BGR32:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_BGRA;
                    break;
                case PixFormat.NV12:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_NV12;
                    break;
                case PixFormat.I420:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_YUV420P;
                    break;
                case PixFormat.I422:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_YUV422P;
                    break;
                case PixFormat.I444:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_YUV444P;
                    break;
                case PixFormat.GRAY8:
                    avPixelFormat1 = AVPixelFormat.AV_PIX_FMT_GRAY8;
                    break;
            }
            return avPixelFormat1;
        }

        /// <summary>
        /// The inverse of the PixFormat table above. Any other FFmpeg format gives
        /// PixFormat.Unknown.
        /// </summary>
        internal static PixFormat GetPixelFormat(AVPixelFormat pix_fmt)
        {
            PixFormat pixFormat = PixFormat.Unknown;
            switch (pix_fmt)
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
            return pixFormat;
        }

        /// <summary>
        /// Returns the scaler flag for sws contexts, for example Bicubic to 4 and Spline to 1024.
        /// An unlisted filter gets 1, the same value as FastBilinear.
        /// </summary>
        internal static int GetSwsFilter(ScalingFilter scalingFilter)
        {
            int num = 1;
            switch (scalingFilter)
            {
                case ScalingFilter.Bilinear:
                    num = 2;
                    break;
                case ScalingFilter.FastBilinear:
                    num = 1;
                    break;
                case ScalingFilter.Bicubic:
                    num = 4;
                    break;
                case ScalingFilter.Point:
                    num = 16;
                    break;
                case ScalingFilter.Lanczos:
                    num = 512;
                    break;
                case ScalingFilter.Spline:
                    num = 1024;
                    break;
            }
            return num;
        }

        internal static int GetH264Profile(H264Profile h264Profile)
        {
            // -99 is returned for every profile other than the three listed.
            int num = -99;
            switch (h264Profile)
            {
                case H264Profile.Constrained:
                    num = 66;
                    break;
                case H264Profile.Main:
                    num = 77;
                    break;
                case H264Profile.High:
                    num = 100;
                    break;
            }
            return num;
        }

        /// <summary>
        /// Only H264 and JPEG are mapped, with JPEG going to the MJPEG codec id. Any other format
        /// gives AV_CODEC_ID_NONE.
        /// </summary>
        internal static AVCodecID GetVideoCodecId(VideoCodingFormat videoFormat)
        {
            AVCodecID codecId = AVCodecID.AV_CODEC_ID_NONE;
            switch (videoFormat)
            {
                case VideoCodingFormat.H264:
                    codecId = AVCodecID.AV_CODEC_ID_H264;
                    break;
                case VideoCodingFormat.JPEG:
                    codecId = AVCodecID.AV_CODEC_ID_MJPEG;
                    break;
            }
            return codecId;
        }
    }
}
