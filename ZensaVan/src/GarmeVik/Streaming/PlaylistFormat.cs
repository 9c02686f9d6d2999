namespace GarmeVik.Streaming
{
    /// <summary>
    /// Enumerates playlist and stream formats; an unset PlaylistFormat defaults to NONE, the zero
    /// value.
    /// </summary>
    public enum PlaylistFormat
    {
        NONE,
        M3U,
        PLS,
        ASX,
        RAM,
        SMIL,
        MP3,
        MMS,
        UNKNOWN
    }
}
