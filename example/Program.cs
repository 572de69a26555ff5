/*
 * Lists the encoders that match a coding format and a pixel format named on the command line, then
 * sets up and closes an H.264 decoder, a pixel converter and an audio decoder in turn, each inside
 * a using block.
 */
using System;
using System.Drawing;
using FFmpegLib;
using MediaToolkit.Core;

// Usage: Example <H264|JPEG> <PixFormat>, for example "H264 NV12".
VideoCodingFormat codingFormat = Enum.Parse<VideoCodingFormat>(args.Length > 0 ? args[0] : "H264", true);
// Parsing ignores case, so "nv12" works, but a name outside PixFormat throws ArgumentException
// before anything runs.
PixFormat pixFormat = Enum.Parse<PixFormat>(args.Length > 1 ? args[1] : "Unknown", true);

VideoCodecDescription[] encoders = Utils.GetVideoEncoders(codingFormat, pixFormat);
Console.WriteLine($"{encoders.Length} {codingFormat} encoder(s) for {pixFormat}:");
foreach (VideoCodecDescription encoder in encoders)
{
    Console.WriteLine($"  {encoder.Name}: {encoder.Description}");
}

VideoCodecSettings decoderSettings = new VideoCodecSettings { Resolution = new Size(640, 480), LowLatency = true };
// DestFormat rides in the settings' property bag as a PixFormat value, so a reader must ask for
// PixFormat to get it back.
decoderSettings.Set("DestFormat", PixFormat.BGR32);
using (H264Decoder decoder = new H264Decoder())
{
    decoder.Setup(decoderSettings);
    Console.WriteLine("H264Decoder ready: 640x480, low latency, to BGR32");
    decoder.Close();
}

using (FFmpegPixelConverter converter = new FFmpegPixelConverter())
{
    // Converts 640x480 NV12 to 320x240 BGR32, halving each side.
    converter.Init(new Size(640, 480), PixFormat.NV12, new Size(320, 240), PixFormat.BGR32, ScalingFilter.Bilinear);
    Console.WriteLine("FFmpegPixelConverter ready: 640x480 NV12 to 320x240 BGR32");
    converter.Close();
}

using (FFmpegAudioDecoder audioDecoder = new FFmpegAudioDecoder())
{
    audioDecoder.Open(new AudioCodecSettings { SampleRate = 8000, Channels = 1 });
    Console.WriteLine("FFmpegAudioDecoder ready: mu-law, 8000 Hz, 1 channel");
    audioDecoder.Close();
}
