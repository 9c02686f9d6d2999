// Stand-in of Silverlight's media stream types (System.Windows.Media) that a MediaStreamSource uses.
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Media
{
    /// <summary>
    /// Holds the media stream types a MediaStreamSource uses, with fewer enum keys than
    /// Silverlight's.
    /// </summary>
    public enum MediaStreamType
    {
        Audio
    }

    public enum MediaStreamAttributeKeys
    {
        CodecPrivateData
    }

    public enum MediaSampleAttributeKeys
    {
    }

    public enum MediaSourceAttributesKeys
    {
        CanSeek,
        Duration
    }

    public enum MediaStreamSourceDiagnosticKind
    {
        BufferLevelInMilliseconds,
        BufferLevelInBytes
    }

    public class MediaStreamDescription
    {
        public MediaStreamDescription(MediaStreamType type, IDictionary<MediaStreamAttributeKeys, string> mediaStreamAttributes)
        {
            Type = type;
            MediaAttributes = mediaStreamAttributes;
        }

        public MediaStreamType Type { get; private set; }
        public IDictionary<MediaStreamAttributeKeys, string> MediaAttributes { get; private set; }
    }

    /// <summary>Count bytes of Stream from Offset, played at Timestamp (ticks); a null Stream ends the media.</summary>
    public class MediaStreamSample
    {
        /// <summary>
        /// Drops the description and attributes, unlike Silverlight, whose sample exposes both.
        /// </summary>
        public MediaStreamSample(MediaStreamDescription mediaStreamDescription, Stream stream, long offset, long count,
            long timestamp, IDictionary<MediaSampleAttributeKeys, string> attributes)
        {
            Stream = stream;
            Offset = offset;
            Count = count;
            Timestamp = timestamp;
        }

        public Stream Stream { get; private set; }
        public long Offset { get; private set; }
        public long Count { get; private set; }
        public long Timestamp { get; private set; }
    }
}
