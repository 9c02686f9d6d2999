// Stand-in of the phone's MessageBox: prints the box and answers OK, or the answer the host queued
// for the next box (WindowsPhone.Host.Devices.Answer). Like the phone, only the UI thread may show it.
using WindowsPhone.Host;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }

    public sealed class MessageBox
    {
        private MessageBox()
        {
        }

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            if (!Deployment.Current.Dispatcher.CheckAccess()) {
                throw new UnauthorizedAccessException("Invalid cross-thread access.");
            }
            MessageBoxResult result = Devices.NextAnswer();
            HostLog.Print("[message box] {0}: {1} [{2}] -> {3}", caption, messageBoxText,
                          button == MessageBoxButton.OK ? "ok" : "ok, cancel", result == MessageBoxResult.OK ? "ok" : "cancel");
            return result;
        }
    }
}
