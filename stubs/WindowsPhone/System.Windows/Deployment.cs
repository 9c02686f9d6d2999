// Stand-in of the phone's Deployment: the one UI dispatcher.
using System.Windows.Threading;

namespace System.Windows
{
    public class Deployment
    {
        public static readonly Deployment Current = new Deployment();

        public Dispatcher Dispatcher { get { return Dispatcher.Current; } }
    }
}
