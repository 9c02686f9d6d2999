/*
 * Serializes the HE-AAC wave format as a hex string: the WaveFormatExtensible part comes first,
 * then three 16-bit fields in order, each formatted as four hex digits and passed through
 * ToLittleEndian.
 */
using System.Globalization;
using GarmeVik.Utils;

namespace GarmeVik.Streaming
{
    // See http://msdn.microsoft.com/en-us/library/dd757806.aspx
    public class HeAacWaveFormat
    {
        public WaveFormatExtensible WaveFormatExtensible { get; set; }

        public int wPayloadType { get; set; }

        public int wAudioProfileLevelIndication { get; set; }

        public int wStructType { get; set; }

        public string ToHexString()
        {
            // WaveFormatExtensible must be set before this call, or the call throws a
            // NullReferenceException; values above 0xFFFF format to more than four digits.
            var value = WaveFormatExtensible.ToHexString();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", wPayloadType).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", wAudioProfileLevelIndication).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", wStructType).ToLittleEndian();
            return value;
        }
    }
}
