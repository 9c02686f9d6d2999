/*
 * Tracks a station's program schedule and exposes the running program as OnNow and the remaining
 * programs as Lineup. RenlaLixService.GetSchedule supplies the list. SetSchedule keeps only
 * current and future items, and Update moves the current item out of the list into OnNow. A
 * 10-second DispatcherTimer calls Update again and fetches a new schedule when the day of the
 * month changes. Change notifications are marshalled to the UI dispatcher.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using GarmeVik.Utils;

namespace GarmeVik.Services
{
    public class Schedule : INotifyPropertyChanged
    {
        private DispatcherTimer _timer = new DispatcherTimer();
        private object _scheduleLock = new object();
        private ObservableCollection<RadioScheduleNode> _schedule;
        private string _guideId;
        /// <summary>
        /// This starts at 0, and a day of the month is never 0, so the first timer tick always
        /// fetches.
        /// </summary>
        private int _day;

        public RadioScheduleNode        OnNow           { get; private set; }
        public IList<RadioScheduleNode> Lineup         { get { return _schedule; } }
        public bool                     IsCurrent       { get { return OnNow != null && OnNow.IsCurrent; } }

        public Schedule(string guideId)
        {
            Init(guideId);
            Fetch();
        }

        public Schedule(string guideId, IList<RadioScheduleNode> schedule)
        {
            Init(guideId);
            SetSchedule(schedule);
            Update();
        }

        private void Init(string guideId)
        {
            // An empty node stands in for "nothing on now", so bindings to OnNow never see null.
            OnNow = new RadioScheduleNode();
            _guideId = guideId;
            _timer.Interval = TimeSpan.FromSeconds(10);
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Start();
        }

        private void SetSchedule(IList<RadioScheduleNode> schedule)
        {
            lock (_scheduleLock)
            {
                // A new collection replaces the old one each time, and past programs are left out.
                _schedule = new ObservableCollection<RadioScheduleNode>();
                foreach (RadioScheduleNode s in schedule)
                {
                    if (s.IsFuture || s.IsCurrent)
                        _schedule.Add(s);
                }
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            var day = DateTime.Now.Day;
            if (_day != day)
            {
                _day = day;
                Fetch();
            }
            lock (_scheduleLock)
            {
                Update();
            }
        }

        private void Fetch()
        {
            RenlaLixService.GetSchedule(
                _guideId,
                (schedule) =>
                {
                    SetSchedule(schedule);
                    Update();
                },
                null
            );
        }

        private void Update()
        {
            if (_schedule == null || _schedule.Count == 0) return;
            // While the current program is still running nothing is recomputed, so OnNow changes
            // only once it ends.
            if (OnNow != null && OnNow.IsCurrent) return;

            RadioScheduleNode now = null;
            foreach (RadioScheduleNode s in _schedule)
            {
                if (s.IsCurrent)
                {
                    now = s;
                    break;
                }
            }

            if (OnNow != now)
            {
                if (now == null)
                {
                    // With no current program, OnNow goes back to an empty placeholder.
                    OnNow = new RadioScheduleNode();
                }
                else
                {
                    // The running program is taken out of the lineup, so Lineup lists only what
                    // comes after it.
                    _schedule.Remove(now);
                    OnNow = now;
                }

                Log.WriteLine("Schedule changed: " + OnNow.Title);
                NotifyPropertyChanged("OnNow");
                NotifyPropertyChanged("Lineup");
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (null != handler)
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() => handler(this, new PropertyChangedEventArgs(propertyName)));
        }

        /// <summary>
        /// Starts as an empty delegate so the handler is never null.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (d, e) => { };
    }
}
