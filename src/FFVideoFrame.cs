using MediaToolkit.Core;
using System;

namespace FFmpegLib
{
    /// <summary>
    /// A frame whose plane buffers sit in CPU memory; the caller supplies the buffers and their
    /// layout.
    /// </summary>
    public class FFVideoFrame : VideoFrameBase
    {
        public FFVideoFrame(IFrameBuffer[] buffer, double time, int width, int height, PixFormat format)
        {
            this.Width = width;
            this.Height = height;
            this.Format = format;
            this.Buffer = buffer;
            this.Time = time;
        }

        public override VideoDriverType DriverType => VideoDriverType.CPU;
    }
}
