/*
 * Drives the decoders through their public calls and then inspects their private native pointers,
 * read by reflection through Fields.Native, and the malloc heap. Together these pin down that
 * opening fills the codec context, that a failed open and Close leave the pointers null, and that
 * a frame clone owns its pixels and frees them on Dispose.
 */
using System;
using System.Drawing;
using System.Reflection;
using MediaToolkit.Core;

namespace FFmpegLib.Tests
{
    public unsafe class DecoderTests
    {
        [Fact]
        public void FFmpegAudioDecoder_OpensMuLawAt8000HzMono()
        {
            using FFmpegAudioDecoder decoder = new FFmpegAudioDecoder();
            decoder.Open(new AudioCodecSettings { SampleRate = 8000, Channels = 1 });
            // Reads the private codec_context pointer to check that the rate and channel count
            // reached FFmpeg's context.
            AVCodecContext* context = (AVCodecContext*)Fields.Native(decoder, "codec_context");
            Assert.Equal(8000, context->sample_rate);
            Assert.Equal(1, context->channels);
            decoder.Close();
            Assert.True(Fields.Native(decoder, "codec_context") == null);
        }

        [Fact]
        public void FFmpegAudioDecoder_WithoutChannels_ThrowsAndLeavesNothingAllocated()
        {
            using FFmpegAudioDecoder decoder = new FFmpegAudioDecoder();
            // With zero channels Open throws a plain Exception; the checks after it require both
            // native pointers to stay null, so a failed open leaves nothing allocated.
            Exception error = Assert.Throws<Exception>(() => decoder.Open(new AudioCodecSettings { SampleRate = 8000, Channels = 0 }));
            Assert.Equal("Unable to open audio codec", error.Message);
            Assert.True(Fields.Native(decoder, "codec_context") == null);
            Assert.True(Fields.Native(decoder, "frame") == null);
        }

        [Fact]
        public void AudioDecoder_OpensAndCloses()
        {
            using AudioDecoder decoder = new AudioDecoder();
            // AudioDecoder is opened with AudioEncoderSettings, a subclass of AudioCodecSettings.
            decoder.Open(new AudioEncoderSettings { SampleRate = 8000, Channels = 1 });
            Assert.True(Fields.Native(decoder, "frame") != null);
            decoder.Close();
            Assert.True(Fields.Native(decoder, "frame") == null);
        }

        [Fact]
        public void H264Decoder_SetupSetsSizeAndLowDelay_AndCloseFreesTheContext()
        {
            VideoCodecSettings settings = new VideoCodecSettings { Resolution = new Size(640, 480), LowLatency = true };
            using H264Decoder decoder = new H264Decoder();
            // Two rounds show that Setup works again on the same object after Close.
            for (int i = 0; i < 2; i++)
            {
                decoder.Setup(settings);
                AVCodecContext* context = (AVCodecContext*)Fields.Native(decoder, "decoder_ctx");
                Assert.Equal(640, context->width);
                Assert.Equal(480, context->height);
                // Setup with LowLatency set must turn on bit 19 of the context's flags.
                Assert.NotEqual(0, context->flags & (1 << 19));
                decoder.Close();
                Assert.True(Fields.Native(decoder, "decoder_ctx") == null);
            }
        }

        [Fact]
        public void H264Decoder_CloneOfAFrame_IsFreedOnFailureAndOnDispose()
        {
            using H264Decoder decoder = new H264Decoder();
            // CreateVideoFrame is non-public, so it is reached by reflection; Invoke wraps
            // anything it throws in TargetInvocationException.
            MethodInfo createVideoFrame = typeof(H264Decoder).GetMethod("CreateVideoFrame", BindingFlags.NonPublic | BindingFlags.Instance);
            AVFrame* frame = ffmpeg.av_frame_alloc();
            frame->width = 1920;
            frame->height = 1080;
            frame->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
            object[] arguments = { Pointer.Box(frame, typeof(AVFrame*)), 1.5, true };

            // The source has no buffers yet, so the copy fails after the clone's 8 MB are allocated.
            long heap = Fields.HeapInUse();
            Assert.Throws<TargetInvocationException>(() => createVideoFrame.Invoke(decoder, arguments));
            // A 1920x1080 BGRA clone takes 1920*1080*4 = 8,294,400 bytes; the bound of 4,147,200
            // is half that, so a clone left behind after the failure fails the test.
            Assert.InRange(Fields.HeapInUse() - heap, long.MinValue, 1920 * 1080 * 2);

            // A clone has planes of its own with the source's pixels, and Dispose frees them.
            Assert.Equal(0, ffmpeg.av_frame_get_buffer(frame, 0));
            // Marks the first byte of the source so the clone can be checked for a copy of the
            // pixels.
            frame->data[0][0] = 42;
            heap = Fields.HeapInUse();
            FFVideoFrame clone = (FFVideoFrame)createVideoFrame.Invoke(decoder, arguments);
            Assert.Equal(PixFormat.BGR32, clone.Format);
            // A different address shows the clone has planes of its own rather than sharing the
            // source's.
            Assert.NotEqual((IntPtr)frame->data[0], clone.Buffer[0].Data);
            Assert.Equal(42, *(byte*)clone.Buffer[0].Data);
            clone.Dispose();
            Assert.InRange(Fields.HeapInUse() - heap, long.MinValue, 1920 * 1080 * 2);
            // The test allocated the source frame, so it frees it itself.
            ffmpeg.av_frame_free(&frame);
        }
    }
}
