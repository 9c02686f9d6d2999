using System;
using System.Threading;
using Microsoft.Phone.Net.NetworkInformation;

namespace GarmeVik.Utils
{
    /// <summary>
    /// Tells whether the phone is connected to Zune, which the phone reports as an Ethernet
    /// network. The network type call blocks, so it is asked on a worker thread.
    /// </summary>
    public class NetworkDetector
    {
        private static readonly int REQUEST_TIMEOUT = 3000;
        private static NetworkDetector _instance;

        private NetworkTypeRequestStatus _status = NetworkTypeRequestStatus.Default;
        private ManualResetEvent _ended = new ManualResetEvent(false);
        private bool _isZune = false;

        public static NetworkDetector Instance
        {
            get {
                lock (typeof(NetworkDetector)) {
                    if (_instance == null) {
                        _instance = new NetworkDetector();
                    }
                    return _instance;
                }
            }
        }

        private NetworkDetector()
        {
            Request();
        }

        /// <summary>
        /// Asks the type again, and waits a little for the answer; a request that takes longer
        /// leaves the last known answer.
        /// </summary>
        public bool GetZuneStatus()
        {
            Request();
            _ended.WaitOne(REQUEST_TIMEOUT);
            lock (this) {
                return _isZune;
            }
        }

        private void Request()
        {
            lock (this) {
                if (_status == NetworkTypeRequestStatus.Started) {
                    return;
                }
                _status = NetworkTypeRequestStatus.Started;
                _ended.Reset();
            }
            ThreadPool.QueueUserWorkItem(state => {
                bool zune = _isZune;
                try {
                    zune = (NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
                } catch (Exception e) {
                    Log.WriteLine("Network type request failed: {0}", e.Message);
                }
                lock (this) {
                    _isZune = zune;
                    _status = NetworkTypeRequestStatus.Ended;
                }
                _ended.Set();
            });
        }
    }
}
