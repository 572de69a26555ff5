/*
 * Holds the native state of an FFmpeg output: a format context, an extradata buffer and a file
 * name buffer. Close writes the trailer only when initialized, and it traces a trailer failure
 * instead of throwing it. It then frees everything through CleanUp, which Dispose(true) also runs.
 */
using MediaToolkit.Logging;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FFmpegLib
{
    public unsafe partial class VideoWriter : IDisposable
    {
        static TraceSource logger = TraceManager.GetTrace("MediaToolkit.FFmpeg");
        AVFormatContext* fmt_ctx;
        byte* extradata;
        sbyte* filename;
        bool initialized;

        public VideoWriter()
        {
        }

        private void DisposeManaged() => CleanUp();

        public void Close()
        {
            VideoWriter.logger.TraceEvent(TraceEventType.Verbose, 0, "VideoWriter::Close()");
            try
            {
                // The trailer is written only while initialized, so a Close on an uninitialized
                // writer just frees state.
                if (this.initialized)
                    LibAvException.ThrowIfError(ffmpeg.av_write_trailer(this.fmt_ctx), "av_write_trailer");
            }
            catch (Exception ex)
            {
                // The error is traced and swallowed, so Close does not throw for a failed trailer,
                // and the finally block still frees the state.
                VideoWriter.logger.TraceEvent(TraceEventType.Error, 0, ex.Message);
            }
            finally
            {
                this.CleanUp();
            }
            GC.KeepAlive(this);
        }

        private void CleanUp()
        {
            this.initialized = false;
            // avformat_free_context takes the pointer by value, so the field is nulled by hand.
            // av_freep nulls the other two fields through their addresses.
            ffmpeg.avformat_free_context(this.fmt_ctx);
            this.fmt_ctx = null;
            fixed (byte** data = &this.extradata)
                ffmpeg.av_freep(data);
            fixed (sbyte** name = &this.filename)
                ffmpeg.av_freep(name);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
                CleanUp();
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    }
}
