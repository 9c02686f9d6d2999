// Stand-in of the phone's launchers (Microsoft.Phone.Tasks): Show prints what the launcher shows and
// leaves the app for it, as the phone does.
using System;

namespace Microsoft.Phone.Tasks
{
    public sealed class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            WindowsPhone.Host.Devices.ShowLauncher(string.Format("[email] to: {0}\n[email] subject: {1}\n[email] body: {2}", To, Subject, Body));
        }
    }

    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            if (Uri == null) {
                throw new InvalidOperationException("WebBrowserTask.Uri is not set.");
            }
            WindowsPhone.Host.Devices.ShowLauncher("[browser] " + Uri);
        }
    }
}
