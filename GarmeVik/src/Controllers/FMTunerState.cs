/*
 * Lifecycle states of the FM tuner, from tuning to powered off.
 */
namespace GarmeVik.Controllers
{
    public enum FMTunerState
    {
        Tuning,
        Tuned,
        Error,
        PoweredOff
    }
}
