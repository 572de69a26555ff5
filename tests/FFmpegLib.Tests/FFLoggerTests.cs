/*
 * Checks that FFmpeg's own log lines reach the MediaToolkit.FFmpeg trace source only at or above
 * the level set, and stop once the FFLogger is disposed. A pixel-converter Init from a 0x0 source
 * makes FFmpeg log an invalid scaling dimension error, which an in-memory listener collects.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using MediaToolkit.Core;
using MediaToolkit.Logging;

namespace FFmpegLib.Tests
{
    public class FFLoggerTests
    {
        /// <summary>
        /// Only TraceEvent records anything; Write and WriteLine do nothing, so plain text is not
        /// queued.
        /// </summary>
        private class EventListener : TraceListener
        {
            public readonly ConcurrentQueue<(TraceEventType Type, string Message)> Events = new ConcurrentQueue<(TraceEventType, string)>();

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) => Events.Enqueue((eventType, message));
            public override void Write(string message) { }
            public override void WriteLine(string message) { }
        }

        private static void InitFromEmptySource()
        {
            using FFmpegPixelConverter converter = new FFmpegPixelConverter();
            // A 0x0 source makes the context creation fail with this message.
            Exception error = Assert.Throws<Exception>(() => converter.Init(new Size(0, 0), PixFormat.NV12, new Size(320, 240), PixFormat.BGR32, ScalingFilter.Bilinear));
            Assert.Equal("Could not allocate convert context", error.Message);
        }

        [Fact]
        public void FFLogger_TracesFFmpegsMessagesAtTheLogLevel_UntilDisposed()
        {
            EventListener listener = new EventListener();
            TraceSource trace = TraceManager.GetTrace("MediaToolkit.FFmpeg");
            trace.Listeners.Add(listener);
            Func<bool> scalingError = () => listener.Events.Any(e => e.Message.Contains("invalid scaling dimension"));
            try
            {
                FFLogger logger = new FFLogger();
                FFLogger.SetLogLevel(LogLevel.Error);
                InitFromEmptySource();
                Assert.Contains(listener.Events, e => e.Type == TraceEventType.Error && e.Message.Contains("invalid scaling dimension"));

                listener.Events.Clear();
                // Quiet is -8, below Error's 16, so the same error must not be traced.
                FFLogger.SetLogLevel(LogLevel.Quiet);
                InitFromEmptySource();
                Assert.False(scalingError());

                // The level goes back to Error before disposing, so the last empty result comes
                // from the disposal, not from the level.
                FFLogger.SetLogLevel(LogLevel.Error);
                logger.Dispose();
                InitFromEmptySource();
                Assert.False(scalingError());
            }
            finally
            {
                trace.Listeners.Remove(listener);
                // The level is process-wide, so it is put back to Info even when an assertion
                // fails.
                FFLogger.SetLogLevel(LogLevel.Info);
            }
        }
    }
}
