namespace GarmeVik.Streaming
{
    /// <summary>
    /// Enumerates streaming protocols; an unset StreamingProtocol defaults to NONE, the zero value.
    /// </summary>
    public enum StreamingProtocol
    {
        NONE,
        HTTP,
        RTSP,
        MMS,
        PNM,
        RTMP
    }
}
