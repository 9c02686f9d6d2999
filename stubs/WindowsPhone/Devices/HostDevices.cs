// Stand-in host: what the phone's user and surroundings do to the devices (the touchscreen shell and
// tests call it): message box answers, FM signal, GPS fix, Zune cable, account, tiles and hub
// printing, the isolated store's clean start, and the launcher event the frame listens to.
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.IO.IsolatedStorage;
using System.Windows;
using Microsoft.Devices;
using Microsoft.Devices.Radio;
using Microsoft.Phone.Shell;

namespace WindowsPhone.Host
{
    public static class Devices
    {
        private static readonly Queue<MessageBoxResult> _answers = new Queue<MessageBoxResult>();

        /// <summary>Raised on the UI thread after a launcher (e-mail, browser) or a new tile has taken the user out of the app.</summary>
        public static event Action LauncherShown;

        /// <summary>FM signal strength 0..1 at the headset; 0 means no headset (the default).</summary>
        public static double FmSignal { get; set; }

        /// <summary>Whether the phone is cabled to Zune (default no).</summary>
        public static bool ZuneConnected { get; set; }

        /// <summary>Whether a user account is signed in, giving an ANID (default yes).</summary>
        public static bool SignedIn { get; set; } = true;

        /// <summary>Queues the answer of the next message box (boxes answer OK when none is queued).</summary>
        public static void Answer(bool ok)
        {
            lock (_answers) { _answers.Enqueue(ok ? MessageBoxResult.OK : MessageBoxResult.Cancel); }
        }

        internal static MessageBoxResult NextAnswer()
        {
            lock (_answers) { return _answers.Count > 0 ? _answers.Dequeue() : MessageBoxResult.OK; }
        }

        public static void Gps(double latitude, double longitude)
        {
            GeoCoordinateWatcher.SetFix(new GeoCoordinate(latitude, longitude));
            HostLog.Print("[gps] {0}, {1}", latitude, longitude);
        }

        public static void PrintTiles()
        {
            foreach (ShellTile t in ShellTile.ActiveTiles) HostLog.Print("[tile] {0}", t);
        }

        public static void PrintHub()
        {
            MediaHistory.Instance.Print();
        }

        /// <summary>What the phone makes at install: the store's Shared/ShellContent folder.</summary>
        public static void PrepareStore()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {
                store.CreateDirectory("Shared/ShellContent");
            }
        }

        /// <summary>As a newly installed app on a phone just switched on: an empty store (with
        /// Shared/ShellContent), no settings, only the primary tile, an empty hub, the radio off, no GPS
        /// fix, no Zune, no queued answers.</summary>
        public static void CleanStart()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) {
                store.Remove();
            }
            PrepareStore();
            IsolatedStorageSettings.Forget();
            ShellTile.Reset();
            MediaHistory.Instance.Reset();
            FMRadio.Instance.Reset();
            GeoCoordinateWatcher.SetFix(null);
            FmSignal = 0;
            ZuneConnected = false;
            SignedIn = true;
            lock (_answers) { _answers.Clear(); }
        }

        internal static void ShowLauncher(string shown)
        {
            HostLog.Print("{0}", shown);
            Deployment.Current.Dispatcher.BeginInvoke(() => { if (LauncherShown != null) LauncherShown(); });
        }
    }
}
