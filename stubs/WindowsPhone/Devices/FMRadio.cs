// Stand-in of the phone's FM tuner (Microsoft.Devices.Radio.FMRadio). The host sets the signal
// strength (0 = no headset, whose wire is the antenna); powering on fails while Zune is connected;
// a frequency outside the current region's band throws ArgumentException.
using System;
using WindowsPhone.Host;

namespace Microsoft.Devices.Radio
{
    /// <summary>
    /// Reset, which the constructor calls, sets the radio to off, North America and 87.5 MHz. The
    /// setters only check, store and log, and no sound is made. A frequency is checked against the
    /// region set at that moment, so a later region change does not recheck a stored frequency.
    /// </summary>
    public enum RadioPowerMode
    {
        Off,
        On
    }

    public enum RadioRegion
    {
        NorthAmerica,
        EasternEurope
    }

    public sealed class FMRadio
    {
        private static readonly FMRadio _instance = new FMRadio();
        private RadioPowerMode _power;
        private RadioRegion _region;
        private double _frequency;

        private FMRadio()
        {
            Reset();
        }

        public static FMRadio Instance
        {
            get { return _instance; }
        }

        public RadioPowerMode PowerMode
        {
            get { return _power; }
            set {
                if (value == RadioPowerMode.On && WindowsPhone.Host.Devices.ZuneConnected) {
                    throw new InvalidOperationException("The radio is disabled while the phone is connected to Zune.");
                }
                if (value != _power) {
                    _power = value;
                    HostLog.Print("[fm] power {0} ({1:0.0} MHz)", value == RadioPowerMode.On ? "on" : "off", _frequency);
                }
            }
        }

        public RadioRegion CurrentRegion
        {
            get { return _region; }
            set { _region = value; }
        }

        public double Frequency
        {
            get { return _frequency; }
            set {
                double low = _region == RadioRegion.NorthAmerica ? 87.5 : 65.0;
                if (value < low || value > 108.0) {
                    throw new ArgumentException(string.Format("{0} MHz is outside the {1} band ({2}-108.0).", value, _region, low));
                }
                _frequency = value;
                HostLog.Print("[fm] tuned {0:0.0} MHz", value);
            }
        }

        /// <summary>0..1; 0 while off or with no headset.</summary>
        public double SignalStrength
        {
            get { return _power == RadioPowerMode.On ? WindowsPhone.Host.Devices.FmSignal : 0.0; }
        }

        internal void Reset()
        {
            _power = RadioPowerMode.Off;
            _region = RadioRegion.NorthAmerica;
            _frequency = 87.5;
        }
    }
}
