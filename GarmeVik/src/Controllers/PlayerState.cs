/*
 * Player states, from closed through fetching, opening, buffering, playing and tuning.
 */
namespace GarmeVik.Controllers
{
    public enum PlayerState
    {
        Closed,
        FetchingPlaylist,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Tuning
    }
}
