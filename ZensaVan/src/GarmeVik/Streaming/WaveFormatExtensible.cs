namespace GarmeVik.Streaming
{
    using System.Globalization;
    using GarmeVik.Utils;

    /// <summary>
    /// The WAVEFORMATEX structure, serialized as little-endian hex.
    /// </summary>
    public class WaveFormatExtensible
    {
        /// <summary>
        /// wFormatTag: the audio format, e.g. 0x0055 for MP3
        /// </summary>
        public short FormatTag { get; set; }

        /// <summary>
        /// nChannels
        /// </summary>
        public short Channels { get; set; }

        /// <summary>
        /// nSamplesPerSec
        /// </summary>
        public int SamplesPerSec { get; set; }

        /// <summary>
        /// nAvgBytesPerSec
        /// </summary>
        public int AverageBytesPerSecond { get; set; }

        /// <summary>
        /// nBlockAlign
        /// </summary>
        public short BlockAlign { get; set; }

        /// <summary>
        /// wBitsPerSample
        /// </summary>
        public short BitsPerSample { get; set; }

        /// <summary>
        /// cbSize: bytes of extra format data that follow
        /// </summary>
        public short Size { get; set; }

        /// <summary>
        /// The 18 bytes of the structure as hex, each field little-endian.
        /// </summary>
        public string ToHexString()
        {
            string value = string.Empty;
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", this.FormatTag).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", this.Channels).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X8}", this.SamplesPerSec).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X8}", this.AverageBytesPerSecond).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", this.BlockAlign).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", this.BitsPerSample).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", this.Size).ToLittleEndian();
            return value;
        }
    }
}
