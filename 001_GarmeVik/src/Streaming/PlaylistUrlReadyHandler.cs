namespace GarmeVik.Streaming
{
    /// <summary>
    /// Signature for the event raised when a playlist resolves a URL to play.
    /// </summary>
    public delegate void PlaylistUrlReadyHandler(Playlist sender, Url url);
}
