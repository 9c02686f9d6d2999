/*
 * Informational notices about FM listening: missing headphones or weak signal.
 */
namespace GarmeVik.Controllers
{
    public enum InfoEvent
    {
        FmNoHeadphones,
        FmWeakSignal,
    }
}
