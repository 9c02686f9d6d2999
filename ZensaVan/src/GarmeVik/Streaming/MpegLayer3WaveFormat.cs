namespace GarmeVik.Streaming
{
    using System.Globalization;
    using GarmeVik.Utils;

    /// <summary>
    /// The MPEGLAYER3WAVEFORMAT structure: WAVEFORMATEX and 12 bytes of MP3 fields.
    /// </summary>
    public class MpegLayer3WaveFormat
    {
        /// <summary>
        /// The WAVEFORMATEX part
        /// </summary>
        public WaveFormatExtensible WaveFormatExtensible { get; set; }

        /// <summary>
        /// wID, 1 for MPEGLAYER3_ID_MPEG
        /// </summary>
        public short Id { get; set; }

        /// <summary>
        /// fdwFlags: the padding mode
        /// </summary>
        public int BitratePaddingMode { get; set; }

        /// <summary>
        /// nBlockSize: the frame size in bytes
        /// </summary>
        public short BlockSize { get; set; }

        /// <summary>
        /// nFramesPerBlock
        /// </summary>
        public short FramesPerBlock { get; set; }

        /// <summary>
        /// nCodecDelay
        /// </summary>
        public short CodecDelay { get; set; }

        /// <summary>
        /// The 30 bytes of the structure as hex, each field little-endian.
        /// </summary>
        public string ToHexString()
        {
            string value = this.WaveFormatExtensible.ToHexString();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", this.Id).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X8}", this.BitratePaddingMode).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", this.BlockSize).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", this.FramesPerBlock).ToLittleEndian();
            value += string.Format(CultureInfo.InvariantCulture, "{0:X4}", this.CodecDelay).ToLittleEndian();
            return value;
        }
    }
}
