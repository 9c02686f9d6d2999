/*
 * Error reasons that accompany an FM tuner problem; None is zero.
 */
namespace GarmeVik.Controllers
{
    public enum FMTunerError
    {
        None = 0,
        ZuneConnected,
        NoHeadset,
        WeakSignal,
        InvalidFrequency
    }
}
