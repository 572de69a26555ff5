/*
 * Checks the converter's native destination frame and scaling context across repeated Init calls.
 * A first Init allocates a frame of the destination size and format, a later Init frees the
 * earlier frame, and an Init that fails leaves both pointers null.
 */
using System;
using System.Drawing;
using MediaToolkit.Core;

namespace FFmpegLib.Tests
{
    public unsafe class PixelConverterTests
    {
        [Fact]
        public void Init_AllocatesTheDestinationFrame_AndInitAgainFreesTheEarlierOne()
        {
            using FFmpegPixelConverter converter = new FFmpegPixelConverter();
            converter.Init(new Size(640, 480), PixFormat.NV12, new Size(320, 240), PixFormat.BGR32, ScalingFilter.Bilinear);
            AVFrame* destFrame = (AVFrame*)Fields.Native(converter, "destFrame");
            Assert.Equal(320, destFrame->width);
            Assert.Equal(240, destFrame->height);
            // BGR32 must map to FFmpeg's BGRA layout.
            Assert.Equal(AVPixelFormat.AV_PIX_FMT_BGRA, (AVPixelFormat)destFrame->format);
            Assert.True(destFrame->data[0] != null);

            // A 1920x1080 BGR32 frame holds 8 MB; a second Init must free the first one's.
            converter.Init(new Size(640, 480), PixFormat.NV12, new Size(1920, 1080), PixFormat.BGR32, ScalingFilter.Bilinear);
            // The heap is measured after a 1920x1080 Init, so the next one should replace its
            // 8,294,400 bytes, not add to them; the bound of 4,147,200 is half a frame.
            long heap = Fields.HeapInUse();
            converter.Init(new Size(640, 480), PixFormat.NV12, new Size(1920, 1080), PixFormat.BGR32, ScalingFilter.Bilinear);
            Assert.InRange(Fields.HeapInUse() - heap, long.MinValue, 1920 * 1080 * 2);
        }

        [Fact]
        public void Init_WithAnUnknownSourceFormat_ThrowsAndFreesTheEarlierInit()
        {
            using FFmpegPixelConverter converter = new FFmpegPixelConverter();
            converter.Init(new Size(640, 480), PixFormat.NV12, new Size(320, 240), PixFormat.BGR32, ScalingFilter.Bilinear);
            // An Unknown source format throws, with the enum name in the message.
            Exception error = Assert.Throws<Exception>(() => converter.Init(new Size(640, 480), PixFormat.Unknown, new Size(320, 240), PixFormat.BGR32, ScalingFilter.Bilinear));
            Assert.Equal("Unsupported pixel format Unknown", error.Message);
            // The failed Init must also have freed what the first Init allocated.
            Assert.True(Fields.Native(converter, "destFrame") == null);
            Assert.True(Fields.Native(converter, "sws_ctx") == null);
        }
    }
}
