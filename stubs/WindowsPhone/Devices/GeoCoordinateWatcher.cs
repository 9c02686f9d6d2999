// Stand-in of the phone's location service (System.Device.Location): no fix until the host gives a
// position (WindowsPhone.Host.Devices.Gps); a started watcher then turns Ready and reports positions
// that moved at least MovementThreshold metres. Events come on the UI thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace System.Device.Location
{
    /// <summary>
    /// All watchers share one static fix and the _running list, and both are guarded by that list's
    /// lock. SetFix pushes a new fix to every started watcher. Each watcher's _session count goes
    /// up on every start, which lets Post drop events queued before a Stop or a restart.
    /// </summary>
    public enum GeoPositionStatus
    {
        Ready,
        Initializing,
        NoData,
        Disabled
    }

    public enum GeoPositionPermission
    {
        Unknown,
        Granted,
        Denied
    }

    public class GeoCoordinate
    {
        public static readonly GeoCoordinate Unknown = new GeoCoordinate();

        public GeoCoordinate()
        {
            Latitude = double.NaN;
            Longitude = double.NaN;
        }

        public GeoCoordinate(double latitude, double longitude)
        {
            if (!(latitude >= -90 && latitude <= 90)) throw new ArgumentOutOfRangeException("latitude");
            if (!(longitude >= -180 && longitude <= 180)) throw new ArgumentOutOfRangeException("longitude");
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }

        public bool IsUnknown
        {
            get { return double.IsNaN(Latitude) || double.IsNaN(Longitude); }
        }

        /// <summary>Great-circle distance in metres.</summary>
        internal double DistanceTo(GeoCoordinate other)
        {
            double d2r = Math.PI / 180, dLat = (other.Latitude - Latitude) * d2r, dLon = (other.Longitude - Longitude) * d2r;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Latitude * d2r) * Math.Cos(other.Latitude * d2r) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 6376500.0 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        public override string ToString()
        {
            return IsUnknown ? "Unknown" : string.Format(CultureInfo.CurrentCulture, "{0}, {1}", Latitude, Longitude);
        }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(DateTimeOffset timestamp, T position)
        {
            Timestamp = timestamp;
            Location = position;
        }

        public T Location { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            Position = position;
        }

        public GeoPosition<T> Position { get; private set; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status)
        {
            Status = status;
        }

        public GeoPositionStatus Status { get; private set; }
    }

    public class GeoCoordinateWatcher
    {
        private static readonly List<GeoCoordinateWatcher> _running = new List<GeoCoordinateWatcher>();
        private static GeoPosition<GeoCoordinate> _fix;
        private GeoPosition<GeoCoordinate> _position = new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);
        private GeoCoordinate _reported;
        private int _session;

        public GeoCoordinateWatcher()
        {
            Status = GeoPositionStatus.Disabled;
        }

        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;
        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        public GeoPositionStatus Status { get; private set; }
        public double MovementThreshold { get; set; }

        public GeoPositionPermission Permission
        {
            // Always Granted here, whereas the real service reports Denied or Unknown according to
            // the phone's location setting.
            get { return GeoPositionPermission.Granted; }
        }

        /// <summary>The last position reported; right after Start, the service's cached fix.</summary>
        public GeoPosition<GeoCoordinate> Position
        {
            get { return _position; }
        }

        public void Start()
        {
            TryStart(false, TimeSpan.Zero);
        }

        /// <summary>
        /// Both arguments are ignored and true is always returned, whereas the real TryStart waits
        /// up to the timeout for the service to start and returns false when it does not.
        /// </summary>
        public bool TryStart(bool suppressPermissionPrompt, TimeSpan timeout)
        {
            GeoPosition<GeoCoordinate> fix;
            lock (_running) {
                if (_running.Contains(this)) return true;
                _running.Add(this);
                _session++;
                fix = _fix;
                _reported = null;
                SetStatus(GeoPositionStatus.Initializing);
                if (fix == null) {
                    SetStatus(GeoPositionStatus.NoData);
                } else {
                    Report(fix);
                }
            }
            return true;
        }

        public void Stop()
        {
            lock (_running) {
                _running.Remove(this);
                Status = GeoPositionStatus.Disabled;
            }
        }

        private void SetStatus(GeoPositionStatus status)
        {
            if (Status == status) return;
            Status = status;
            Post(() => { if (StatusChanged != null) StatusChanged(this, new GeoPositionStatusChangedEventArgs(status)); });
        }

        private void Report(GeoPosition<GeoCoordinate> fix)
        {
            SetStatus(GeoPositionStatus.Ready);
            if (_reported != null && _reported.DistanceTo(fix.Location) < MovementThreshold) return;
            _reported = fix.Location;
            _position = fix;
            Post(() => { if (PositionChanged != null) PositionChanged(this, new GeoPositionChangedEventArgs<GeoCoordinate>(fix)); });
        }

        /// <summary>Events of a watcher stopped in the meantime are not delivered.</summary>
        private void Post(Action raise)
        {
            int session = _session;
            Deployment.Current.Dispatcher.BeginInvoke(() => {
                bool running;
                lock (_running) { running = _running.Contains(this) && _session == session; }
                if (running) raise();
            });
        }

        /// <summary>Host: the location service's fix (null: none); started watchers are told.</summary>
        internal static void SetFix(GeoCoordinate location)
        {
            lock (_running) {
                _fix = location == null ? null : new GeoPosition<GeoCoordinate>(DateTimeOffset.Now, location);
                if (_fix == null) return;
                foreach (GeoCoordinateWatcher w in _running.ToArray()) w.Report(_fix);
            }
        }
    }
}
