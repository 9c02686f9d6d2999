// Stand-in of the phone's UI thread: one queue that the host's main thread runs.
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly Queue<Action> _queue = new Queue<Action>();
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();
        private Thread _thread;

        internal static readonly Dispatcher Current = new Dispatcher();

        // Set by Application: raises UnhandledException and says whether it was handled.
        internal static Func<Exception, bool> Unhandled;

        public bool CheckAccess()
        {
            // Before any thread has called RunUntil, this is true on every thread; Silverlight's
            // CheckAccess is true only on the UI thread.
            return _thread == null || _thread == Thread.CurrentThread;
        }

        /// <summary>
        /// Returns nothing here, whereas Silverlight's BeginInvoke returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            lock (_queue) {
                _queue.Enqueue(a);
                Monitor.PulseAll(_queue);
            }
        }

        public void BeginInvoke(Delegate d, params object[] args)
        {
            BeginInvoke(() => d.DynamicInvoke(args));
        }

        internal void AddTimer(DispatcherTimer t)
        {
            lock (_queue) {
                if (!_timers.Contains(t)) _timers.Add(t);
                Monitor.PulseAll(_queue);
            }
        }

        internal void RemoveTimer(DispatcherTimer t)
        {
            lock (_queue) { _timers.Remove(t); }
        }

        /// <summary>
        /// Runs queued work and due timers on the calling thread (which becomes the UI thread) until
        /// the condition holds or the time runs out. Returns the condition's last value.
        /// </summary>
        public bool RunUntil(Func<bool> condition, TimeSpan timeout)
        {
            _thread = Thread.CurrentThread;
            DateTime end = DateTime.UtcNow + timeout;
            while (true) {
                if (condition != null && condition()) return true;
                if (DateTime.UtcNow >= end) return condition == null;
                Action next = null;
                DispatcherTimer due = null;
                lock (_queue) {
                    if (_queue.Count > 0) {
                        next = _queue.Dequeue();
                    } else {
                        DateTime now = DateTime.UtcNow;
                        DateTime wake = end;
                        foreach (DispatcherTimer t in _timers) {
                            if (t.Due <= now) { due = t; break; }
                            if (t.Due < wake) wake = t.Due;
                        }
                        if (due == null) {
                            int ms = (int)Math.Max(1, Math.Min(50, (wake - now).TotalMilliseconds));
                            Monitor.Wait(_queue, ms);
                            continue;
                        }
                    }
                }
                try {
                    if (next != null) next(); else due.Fire();
                } catch (Exception e) {
                    if (Unhandled == null || !Unhandled(e)) throw;
                }
            }
        }

        /// <summary>Runs what is queued now and what it queues, without waiting for timers.</summary>
        public void RunPending()
        {
            RunUntil(() => { lock (_queue) { return _queue.Count == 0; } }, TimeSpan.FromSeconds(30));
        }
    }

    public class DispatcherTimer
    {
        public event EventHandler Tick;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        internal DateTime Due;

        public void Start()
        {
            Due = DateTime.UtcNow + Interval;
            IsEnabled = true;
            Dispatcher.Current.AddTimer(this);
        }

        public void Stop()
        {
            IsEnabled = false;
            Dispatcher.Current.RemoveTimer(this);
        }

        internal void Fire()
        {
            Due = DateTime.UtcNow + Interval;
            if (Tick != null) Tick(this, EventArgs.Empty);
        }
    }
}
