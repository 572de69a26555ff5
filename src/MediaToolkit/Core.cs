/*
 * Holds the media types shared by the library: enums for pixel formats, filters, coding formats
 * and profiles, a frame and buffer model, and settings objects. PropertySet keeps values by string
 * key as object and returns one only when the stored value is of the requested type.
 * VideoCodecSettings inherits it, so a codec's settings carry named extra options beside
 * resolution and latency.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MediaToolkit.Core
{
    /// <summary>
    /// Unknown is 0, so default(PixFormat) is Unknown; a Get&lt;PixFormat&gt; on an absent key
    /// gives Unknown.
    /// </summary>
    public enum PixFormat
    {
        Unknown,
        BGR565,
        BGR24,
        BGR32,
        NV12,
        I420,
        I422,
        I444,
        GRAY8,
    }

    public enum ScalingFilter
    {
        Bilinear,
        FastBilinear,
        Bicubic,
        Point,
        Lanczos,
        Spline,
    }

    public enum VideoCodingFormat
    {
        H264,
        JPEG,
    }

    public enum H264Profile
    {
        Constrained,
        Main,
        High,
    }

    public enum VideoDriverType
    {
        CPU,
    }

    public interface IFrameBuffer
    {
        IntPtr Data { get; }
        int Stride { get; }
    }

    /// <summary>
    /// Only records a pointer and stride; nothing here allocates or frees the memory behind Data.
    /// </summary>
    public class FrameBuffer : IFrameBuffer
    {
        public FrameBuffer(IntPtr data, int stride)
        {
            Data = data;
            Stride = stride;
        }

        public IntPtr Data { get; }
        public int Stride { get; }
    }

    /// <summary>
    /// Every property is settable only by subclasses, which fill in size, format, planes and time.
    /// </summary>
    public abstract class VideoFrameBase
    {
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public PixFormat Format { get; protected set; }
        public IFrameBuffer[] Buffer { get; protected set; }
        public double Time { get; protected set; }
        public abstract VideoDriverType DriverType { get; }
    }

    public static class MediaSettingKeys
    {
        public const string Filter = "Filter";
    }

    public class PropertySet
    {
        /// <summary>
        /// Keys use the default string comparer, so they are case-sensitive: "Filter" and "filter"
        /// are two entries.
        /// </summary>
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// Gives default(T) when the key is absent.
        /// </summary>
        public T Get<T>(string key)
        {
            TryGet(key, out T value);
            return value;
        }

        public bool TryGet<T>(string key, out T value)
        {
            // There is no conversion: an int stored under a key and read as long fails the type
            // test and gives false with 0, and a stored null also gives false.
            if (properties.TryGetValue(key, out object obj) && obj is T t)
            {
                value = t;
                return true;
            }
            value = default(T);
            return false;
        }

        public void Set<T>(string key, T value)
        {
            // Setting a key again overwrites the earlier value.
            properties[key] = value;
        }
    }

    public class VideoCodecSettings : PropertySet
    {
        public Size Resolution { get; set; }
        public bool LowLatency { get; set; }
    }

    public class AudioCodecSettings
    {
        public int SampleRate { get; set; }
        public int Channels { get; set; }
    }

    public class AudioEncoderSettings : AudioCodecSettings
    {
    }

    public class MediaRatio
    {
        public int Num { get; set; }
        public int Den { get; set; }
    }

    public class VideoCodecDescription
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public VideoCodingFormat Format { get; set; }
    }
}
