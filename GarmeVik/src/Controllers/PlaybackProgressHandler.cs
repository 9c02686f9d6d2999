/*
 * Signature for handlers that get the playback position and total duration.
 */
using System;

namespace GarmeVik.Controllers
{
    public delegate void PlaybackProgressHandler(Object sender, TimeSpan position, TimeSpan duration);
}
