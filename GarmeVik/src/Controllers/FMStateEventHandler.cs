/*
 * Signature for handlers told of a new FMTunerState by a sender.
 */
namespace GarmeVik.Controllers
{
    public delegate void FMStateEventHandler(object sender, FMTunerState state);
}
