/*
 * Drives the phone's FM tuner from two requested values, Frequency and PoweredOn, which the
 * setters store and then pass to a one-shot timer. The timer callback compares the hardware with
 * those values, applies power or frequency, and reports progress through State and Error; each
 * state change is raised as StateChanged on the UI dispatcher. While _isBusy is set a setter only
 * updates the stored value, and the pending or re-armed pass reads it when it runs. Frequencies
 * below 87.5 switch the radio to the EasternEurope region, and all others to NorthAmerica.
 */
using System;
using System.Windows;
using System.Threading;

using Microsoft.Devices.Radio;

using GarmeVik.Services;
using GarmeVik.Utils;

namespace GarmeVik.Controllers
{
    public class FM
    {
        /// <summary>
        /// Signal strength below this counts as weak. For example 0.25 gives WeakSignal, 0.4 gives
        /// Tuned, and exactly 0 gives NoHeadset.
        /// </summary>
        public static Double SIGNAL_THRESHOLD = 0.3;

        private FMRadio _radio;
        private Timer _timer;

        /// <summary>
        /// _freq and _powered hold the requested values; the hardware may differ from them until a
        /// timer pass applies them.
        /// </summary>
        private double _freq;
        private bool _powered;
        private bool _isBusy;

        public event FMStateEventHandler StateChanged;

        public FMTunerError Error { get; private set; }
        public FMTunerState State { get; private set; }

        public double Frequency
        {
            get { return _freq; }
            set {
                _freq = value;
                // State shows Tuning as soon as the value is set, before the timer has applied it.
                UpdateState(FMTunerState.Tuning);
                UpdateAsync();
            }
        }

        public bool PoweredOn
        {
            get { return _powered; }
            set {
                _powered = value;
                UpdateAsync();
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
        }

        /// <summary>
        /// Compares the frequency exactly and accepts any nonzero signal, so SIGNAL_THRESHOLD plays
        /// no part here.
        /// </summary>
        public bool IsTuned
        {
            get {
                return (_radio.PowerMode == RadioPowerMode.On
                        && _radio.Frequency == _freq
                        && _radio.SignalStrength != 0);
            }
        }

        public double SignalStrength
        {
            get { return _radio.SignalStrength; }
        }

        public FM()
        {
            _radio = FMRadio.Instance;
            _radio.CurrentRegion = RadioRegion.NorthAmerica;
            // Created without a due time, so nothing runs until UpdateAsync arms it.
            _timer = new Timer(this.OnTimer);

            // Frequency = 0 arms the timer, so PoweredOn's UpdateAsync returns at once. The lines
            // after it then set _isBusy and State directly, and no event is raised because
            // StateChanged has no subscribers yet. The pass armed here still runs 50 ms later.
            Frequency = 0;
            PoweredOn = (_radio.PowerMode == RadioPowerMode.On);
            _isBusy = false;
            State = FMTunerState.PoweredOff;
            Error = FMTunerError.None;
        }

        private void UpdateState(FMTunerState state)
        {
            // Setting the same state again raises nothing. Listeners run later on the UI thread,
            // not inside this call.
            if (State == state) {
                return;
            }
            State = state;
            if (StateChanged != null) {
                Deployment.Current.Dispatcher.BeginInvoke(() => StateChanged(this, state));
            }
        }

        private void SetError(FMTunerError error)
        {
            Error = error;
            // Clearing to None leaves State as it is; any other error moves State to Error.
            if (error != FMTunerError.None) {
                UpdateState(FMTunerState.Error);
            }
        }

        private void UpdateAsync()
        {
            if (_isBusy) {
                return;
            }
            _isBusy = true;
            // The first pass runs 50 ms later, once only.
            _timer.Change(50, Timeout.Infinite);
        }

        /// <summary>
        /// Each pass handles either a power change or a frequency check, never both. After a change
        /// it re-arms itself for 1 s to verify the result. _isBusy is cleared only when a pass ends
        /// with nothing left to do or with an error, and before the error is reported, so that a
        /// change its listener makes schedules a pass of its own.
        /// </summary>
        private void OnTimer(Object state)
        {
            bool nowPowered = (_radio.PowerMode == RadioPowerMode.On);

            if (nowPowered != _powered) {
                try {
                    if (_powered) {
                        Log.WriteLine("Power On radio");
                        _radio.PowerMode = RadioPowerMode.On;
                        // After power-on, the state is chosen at once from the current signal. The
                        // 1 s re-arm then lets the next pass, which finds power matching, tune the
                        // frequency.
                        if (SignalStrength > SIGNAL_THRESHOLD) {
                            UpdateState(FMTunerState.Tuned);
                        } else {
                            UpdateState(FMTunerState.Tuning);
                        }
                    } else {
                        Log.WriteLine("Power Off radio");
                        _radio.PowerMode = RadioPowerMode.Off;
                        UpdateState(FMTunerState.PoweredOff);
                    }
                    _timer.Change(1000, Timeout.Infinite);
                } catch {
                    Log.WriteLine("Error powering on the radio -- Zune is connected");
                    _isBusy = false;
                    SetError(FMTunerError.ZuneConnected);
                }
            } else {

                // If the hardware frequency can't be read, radioFreq keeps _freq, so the pass
                // treats the frequency as already set.
                Double radioFreq = _freq;
                try {
                    radioFreq = _radio.Frequency;
                } catch (Exception) {
                }
                if (_powered) {
                    try {
                        if (radioFreq != _freq) {
                            Log.WriteLine("Set Freq: {0}", _freq);
                            // The region is switched before the frequency is written, e.g. 76.0
                            // selects EasternEurope and 101.1 selects NorthAmerica.
                            if (_freq < 87.5) {
                                if (_radio.CurrentRegion != RadioRegion.EasternEurope) {
                                    _radio.CurrentRegion = RadioRegion.EasternEurope;
                                }
                            } else {
                                if (_radio.CurrentRegion != RadioRegion.NorthAmerica) {
                                    _radio.CurrentRegion = RadioRegion.NorthAmerica;
                                }
                            }
                            _radio.Frequency = _freq;
                        }

                        Log.WriteLine("Signal strength: {0}", SignalStrength);
                        if (SignalStrength == 0.0) {
                            Log.WriteLine("Headset is not connected");
                            _isBusy = false;
                            SetError(FMTunerError.NoHeadset);
                            return;
                        }

                        if (SignalStrength < SIGNAL_THRESHOLD) {
                            Log.WriteLine("Weak signal");
                            _isBusy = false;
                            SetError(FMTunerError.WeakSignal);
                            return;
                        }

                        SetError(FMTunerError.None);
                        UpdateState(FMTunerState.Tuned);
                        // After a change, the next pass 1 s later finds radioFreq equal to _freq
                        // and clears _isBusy.
                        if (radioFreq != _freq) {
                            _timer.Change(1000, Timeout.Infinite);
                        } else {
                            _isBusy = false;
                        }
                    } catch (ArgumentException) {
                        Log.WriteLine("Failed to set frequency. Wrong region?");
                        _isBusy = false;
                        SetError(FMTunerError.InvalidFrequency);
                    }
                } else {
                    // Reached when power is off both as requested and in hardware.
                    UpdateState(FMTunerState.PoweredOff);
                    _isBusy = false;
                }
            }
        }
    }
} // end of namespace GarmeVik.Controllers
