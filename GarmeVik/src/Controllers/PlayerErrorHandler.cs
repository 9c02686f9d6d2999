/*
 * Signature for handlers that receive an exception raised during playback.
 */
using System;

namespace GarmeVik.Controllers
{
    public delegate void PlayerErrorHandler(Object sender, Exception e);
}
