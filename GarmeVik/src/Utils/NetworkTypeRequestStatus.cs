/*
 * Progress of a network type request: default, started or ended.
 */
using System.Windows.Controls;
using System.Windows;

namespace GarmeVik.Utils
{
    public enum NetworkTypeRequestStatus
    {
        Default,
        Started,
        Ended
    }
}
