/*
 * Checks that ThrowIfError throws LibAvException only for negative codes, with FFmpeg's text in
 * the message: -22 gives Invalid argument.
 */
using System;

namespace FFmpegLib.Tests
{
    public class LibAvExceptionTests
    {
        [Fact]
        public void ThrowIfError_ThrowsOnlyOnANegativeResult_WithFFmpegsText()
        {
            Exception error = Assert.Throws<LibAvException>(() => LibAvException.ThrowIfError(-22, "name"));
            Assert.Equal("name returned result: -22 (Invalid argument)", error.Message);
            LibAvException.ThrowIfError(0, "name");
            LibAvException.ThrowIfError(5, "name");
        }
    }
}
