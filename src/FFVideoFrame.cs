using MediaToolkit.Core;
using System;

namespace FFmpegLib
{
    /// <summary>
    /// A frame whose plane buffers sit in CPU memory; the caller supplies the buffers and their
    /// layout.
    /// </summary>
    public unsafe class FFVideoFrame : VideoFrameBase, IDisposable
    {
        // The decoder's copy of a frame, which the buffers point into; null when they point into
        // the decoder's own frame.
        internal AVFrame* clonedFrame;

        public FFVideoFrame(IFrameBuffer[] buffer, double time, int width, int height, PixFormat format)
        {
            this.Width = width;
            this.Height = height;
            this.Format = format;
            this.Buffer = buffer;
            this.Time = time;
        }

        public override VideoDriverType DriverType => VideoDriverType.CPU;

        public void Dispose()
        {
            fixed (AVFrame** avFrame = &this.clonedFrame)
                ffmpeg.av_frame_free(avFrame);
        }
    }
}
