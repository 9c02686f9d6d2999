// Stand-in: namespaces the app's files name in using lines without using anything from them.
namespace System.Windows.Ink { internal sealed class Stroke { } }
namespace System.Windows.Automation { internal static class AutomationProperties { } }
namespace System.Windows.Automation.Peers { internal abstract class AutomationPeer { } }
