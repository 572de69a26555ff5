/*
 * Checks that encoder listing filters by both coding format and pixel format, and that encoders
 * and the writer take Close or Dispose twice without ever having been opened.
 */
using System.Linq;
using MediaToolkit.Core;

namespace FFmpegLib.Tests
{
    public class EncoderTests
    {
        private static string[] Names(VideoCodecDescription[] encoders) => encoders.Select(e => e.Name).ToArray();

        [Fact]
        public void GetVideoEncoders_TakesTheCodingFormatAndPixelFormat()
        {
            // With no pixel format given, libx264 is among the H.264 encoders.
            Assert.Contains("libx264", Names(Utils.GetH264Encoders()));
            string[] nv12 = Names(Utils.GetVideoEncoders(VideoCodingFormat.H264, PixFormat.NV12));
            Assert.Contains("libx264", nv12);
            // libx264rgb drops out for NV12, which shows the pixel-format filter at work.
            Assert.DoesNotContain("libx264rgb", nv12);
            Assert.Equal(new[] { "mjpeg" }, Names(Utils.GetVideoEncoders(VideoCodingFormat.JPEG, PixFormat.I420)));
            // No JPEG encoder takes BGR565, and the result must be an empty array, not null, for
            // Assert.Empty to pass.
            Assert.Empty(Utils.GetVideoEncoders(VideoCodingFormat.JPEG, PixFormat.BGR565));
        }

        [Fact]
        public void EncodersAndWriterNeverOpened_CloseTwiceQuietly()
        {
            // The counter must stay 0: closing an unopened encoder raises no DataEncoded.
            int encoded = 0;
            FFmpegVideoEncoder videoEncoder = new FFmpegVideoEncoder();
            videoEncoder.DataEncoded += (data, size, time, key) => encoded++;
            H264Encoder h264Encoder = new H264Encoder();
            h264Encoder.DataEncoded += (data, size, time) => encoded++;
            VideoWriter writer = new VideoWriter();
            for (int i = 0; i < 2; i++)
            {
                videoEncoder.Close();
                h264Encoder.Close();
                writer.Close();
            }
            Assert.Equal(0, encoded);

            FFmpegAudioEncoder ffmpegAudioEncoder = new FFmpegAudioEncoder();
            AudioEncoder audioEncoder = new AudioEncoder();
            for (int i = 0; i < 2; i++)
            {
                ffmpegAudioEncoder.Dispose();
                audioEncoder.Dispose();
            }
        }
    }
}
