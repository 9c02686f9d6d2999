namespace GarmeVik.Streaming
{
    /// <summary>
    /// Read-only view of one encoded audio frame's header size, validity and format values, for
    /// callers that handle such frames without a concrete frame type.
    /// </summary>
    public interface IEncodedAudioFrame
    {
        int HeaderSize { get; }
        bool IsValid { get; }
        int Channels { get; }
        int FrameSize { get; }
        int SamplingRate { get; }
        int Bitrate { get; }
    }
}
