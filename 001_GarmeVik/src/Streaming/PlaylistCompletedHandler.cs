namespace GarmeVik.Streaming
{
    /// <summary>
    /// Signature for the event raised when a playlist has finished, passing that playlist.
    /// </summary>
    public delegate void PlaylistCompletedHandler(Playlist sender);
}
