namespace GarmeVik.Streaming
{
    using System.IO;

    /// <summary>
    /// Parses and represents an MPEG audio frame header (MPEG 1, 2 and 2.5, layers I to III).
    /// </summary>
    public class MpegFrame : IEncodedAudioFrame
    {
        /// <summary>
        /// 11 bits of 1 denote an MPEG audio frame header
        /// </summary>
        private const int SyncValue = 0x7FF;

        /// <summary>
        /// Size of the frame header (without CRC bytes)
        /// </summary>
        private const int FrameHeaderSize = 4;

        /// <summary>
        /// Bitrates in kbit/s by [MPEG 1 or not][layer - 1][bitrate index]; 0 is free or bad
        /// </summary>
        private static int[][][] bitrateTable = new int[][][]
            {
                new int[][]
                {
                    new int[] { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448, 0 },
                    new int[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384, 0 },
                    new int[] { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 }
                },
                new int[][]
                {
                    new int[] { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256, 0 },
                    new int[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 },
                    new int[] { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 }
                }
            };

        /// <summary>
        /// MPEG 1 sampling rates; MPEG 2 halves them and MPEG 2.5 quarters them
        /// </summary>
        private static int[] samplingRateTable = new int[] { 44100, 48000, 32000 };

        /// <summary>
        /// Version field: 3 is MPEG 1, 2 is MPEG 2, 0 is MPEG 2.5 and 1 is reserved
        /// </summary>
        private int version;

        /// <summary>
        /// Layer 1 to 3, or 0 when not read
        /// </summary>
        private int layer;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="stream">Input stream</param>
        public MpegFrame(Stream stream)
        {
            long initialPosition = stream.Position;
            byte[] header = new byte[FrameHeaderSize];

            if (stream.Read(header, 0, header.Length) == header.Length &&
                BitTools.MaskBits(header, 0, 11) == SyncValue)
            {
                this.version = BitTools.MaskBits(header, 11, 2);
                this.layer = 4 - BitTools.MaskBits(header, 13, 2);
                int bitrateIndex = BitTools.MaskBits(header, 16, 4);
                int samplingRateIndex = BitTools.MaskBits(header, 20, 2);
                this.Padding = BitTools.MaskBits(header, 22, 1) == 1;

                // Mode 3 is single channel
                this.Channels = BitTools.MaskBits(header, 24, 2) == 3 ? 1 : 2;

                if (this.version != 1 && this.layer < 4 && samplingRateIndex < 3)
                {
                    this.Bitrate = 1000 * bitrateTable[this.version == 3 ? 0 : 1][this.layer - 1][bitrateIndex];
                    this.SamplingRate = samplingRateTable[samplingRateIndex] >> (this.version == 3 ? 0 : this.version == 2 ? 1 : 2);
                }

                if (this.IsValid)
                {
                    // Layer I counts 4-byte slots of 384 samples; layers II and III bytes of 1152
                    // samples, 576 for layer III of MPEG 2 and 2.5.
                    if (this.layer == 1)
                    {
                        this.FrameSize = (12 * this.Bitrate / this.SamplingRate + (this.Padding ? 1 : 0)) * 4;
                    }
                    else
                    {
                        int slots = (this.layer == 3 && this.version != 3) ? 72 : 144;
                        this.FrameSize = slots * this.Bitrate / this.SamplingRate + (this.Padding ? 1 : 0);
                    }

                    return;
                }
            }

            // not a valid MPEG audio frame header
            this.Bitrate = 0;
            this.SamplingRate = 0;
            stream.Position = initialPosition;
        }

        /// <summary>
        /// Gets the size of the header data.
        /// </summary>
        public int HeaderSize
        {
            get { return FrameHeaderSize; }
        }

        /// <summary>
        /// Returns true if the header describes a valid MPEG audio frame
        /// </summary>
        public bool IsValid
        {
            get { return this.Bitrate > 0 && this.SamplingRate > 0; }
        }

        /// <summary>
        /// Gets the number of audio channels
        /// </summary>
        public int Channels { get; private set; }

        /// <summary>
        /// Gets the bitrate in bits per second
        /// </summary>
        public int Bitrate { get; private set; }

        /// <summary>
        /// Gets the sampling rate
        /// </summary>
        public int SamplingRate { get; private set; }

        /// <summary>
        /// Returns true if the frame has a padding slot
        /// </summary>
        public bool Padding { get; private set; }

        /// <summary>
        /// Gets the frame size in bytes, header included
        /// </summary>
        public int FrameSize { get; private set; }

        /// <summary>
        /// Gets the textual representation of the MPEG frame header
        /// </summary>
        /// <returns>Textual presentation of the MPEG frame header</returns>
        public override string ToString()
        {
            string output = string.Empty;
            output += "MPEG " + (this.version == 3 ? "1" : this.version == 2 ? "2" : "2.5") + " Layer " + this.layer + "\n";
            output += "FrameSize: " + this.FrameSize + "\n";
            output += "Channels: " + this.Channels + "\n";
            output += "Bitrate: " + this.Bitrate + "\n";
            output += "SamplingRate: " + this.SamplingRate + "\n";
            output += "Padding: " + this.Padding + "\n";
            return output;
        }
    }
}
