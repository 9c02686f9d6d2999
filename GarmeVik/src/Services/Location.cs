/*
 * Keeps a single shared GeoCoordinateWatcher and the last known position, and starts the watcher
 * only when a new position is needed. The constructor reads whatever cached position the watcher
 * has, then stops it. StartIfOutdated starts it again when there is no fix or the fix is three
 * hours old or more. The first valid PositionChanged fix, or a Disabled status, stops it again.
 * ToLatLonString turns the stored fix into a query string.
 */
using System;
using System.Device.Location;
using GarmeVik.Utils;

namespace GarmeVik.Services
{
    public class Location
    {
        private static Location _instance = null;
        private static readonly object _lock = new object();
        private GeoCoordinateWatcher _watcher;
        private GeoCoordinate _lastCoordinates;
        private DateTimeOffset _timestamp;
        public static Location Instance
        {
            get
            {
                // Double-checked locking: the inner check stops two threads that both passed the
                // outer check from each creating an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new Location();
                    }
                }
                return _instance;
            }
        }

        public bool IsValid
        {
            get
            {
                return !_lastCoordinates.IsUnknown;
            }
        }

        private Location()
        {
            _watcher = new GeoCoordinateWatcher();
            _watcher.Start();
            // Right after Start this is often GeoCoordinate.Unknown, which leaves IsValid false
            // until a PositionChanged event arrives.
            _lastCoordinates = _watcher.Position.Location;
            _timestamp = _watcher.Position.Timestamp;
            _watcher.Stop();

            // The threshold is in meters, so after a fix, moves of less than 5 km raise no event.
            _watcher.MovementThreshold = 5000;
            _watcher.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(_watcher_PositionChanged);
            _watcher.StatusChanged += new EventHandler<GeoPositionStatusChangedEventArgs>(_watcher_StatusChanged);
        }

        public void StartIfOutdated()
        {
            if (IsValid)
            {
                // A fix taken 2 hours ago returns early, while one taken 3 or more hours ago, or
                // an unknown one, falls through to Start.
                if (DateTime.Now.Subtract(_timestamp.DateTime).TotalHours < 3)
                {
                    Log.WriteLine("The last location is fresh enough");
                    return;
                }
            }

            Start();
        }

        public void Start()
        {
            Log.WriteLine("GPS Start pos: " + _watcher.Position.Location);
            _watcher.Start();
        }

        private void StartInBackground()
        {
            _watcher.TryStart(true, TimeSpan.FromSeconds(300));
        }

        public void Stop()
        {
            Log.WriteLine("Stop GPS");
            _watcher.Stop();
        }

        private void _watcher_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e)
        {
            switch (e.Status)
            {
                case GeoPositionStatus.Disabled:
                    // The Location Service is disabled or unsupported.
                    // Check to see whether the user has disabled the Location Service.
                    if (_watcher.Permission == GeoPositionPermission.Denied)
                    {
                        Log.WriteLine("Location service is disabled");
                    }
                    else
                    {
                        Log.WriteLine("Location service is not working");
                    }
                    // Stopping here keeps the watcher from sitting in a disabled state until the
                    // next Start.
                    Stop();
                    break;
                case GeoPositionStatus.Initializing:
                    // The Location Service is initializing.
                    Log.WriteLine("Retreiving data...");
                    break;
                case GeoPositionStatus.NoData:
                    // The Location Service is working, but it can't retrieve the location.
                    Log.WriteLine("Location data is not available");
                    break;
                case GeoPositionStatus.Ready:
                    Log.WriteLine("Location data is available");
                    break;
            }
        }

        private void _watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            Log.WriteLine("New pos: " + e.Position.Location);
            _lastCoordinates = e.Position.Location;
            _timestamp = e.Position.Timestamp;
            // The watcher is stopped as soon as it has one usable fix, so each Start gives at most
            // one position update.
            if (IsValid)
                Stop();
        }

        public string ToLatLonString()
        {
            if (IsValid)
                return _lastCoordinates.Latitude.ToString("0.0000000000") + "," + _lastCoordinates.Longitude.ToString("0.0000000000");

            return "";
        }
    }
}
