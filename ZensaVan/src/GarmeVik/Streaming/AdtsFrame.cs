namespace GarmeVik.Streaming
{
    using System.IO;

    /// <summary>
    /// Parses and represent an ADTS AAC file frame.
    /// </summary>
    public class AdtsFrame : IEncodedAudioFrame
    {
        /// <summary>
        /// 12 bits of 1 denote an ADTS frame header
        /// </summary>
        private const int SyncValue = 0xFFF;

        /// <summary>
        /// Size of the AAC frame header (without CRC bytes)
        /// </summary>
        private const int FrameHeaderSize = 7;

        /// <summary>
        /// Sampling rates indexed by their sampling rate index values
        /// </summary>
        private static int[] samplingRateTable = new int[]
            {
                96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 
                12000, 11025, 8000, 7350, -1, -1, -1
            };

        /// <summary>
        /// Gets the AAC data offset relative to beginning of the frame header
        /// </summary>
        public int AACDataOffset
        {
            // Always 0, so the subtraction from FrameSize in the constructor leaves the full ADTS
            // frame length, header included.
            get { return 0; }
        }

        /// <summary>
        /// Gets the size of the header data.
        /// </summary>
        public int HeaderSize 
        {
            get { return FrameHeaderSize; }
        }

        /// <summary>
        /// Returns true if the header describes a valid ADTS AAC frame
        /// </summary>
        public bool IsValid
        {
            // The constructor sets the index to -1 on any failed check, and reserved indices map
            // to -1 in the table, so either case makes the frame invalid.
            get { return (this.SamplingRate > 0); }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="stream">Input stream</param>
        public AdtsFrame(Stream stream)
        {
            // Kept so the stream can be rewound when no valid header is found; on success the
            // stream is left past the header and any CRC.
            long initialPosition = stream.Position;

            byte[] header = new byte[FrameHeaderSize];
            // -1 marks the frame invalid until a complete header passes every check below.
            this.SamplingRateIndex = -1;

            // read header in
            if (stream.Read(header, 0, header.Length) == header.Length)
            {
                // read stream sync data
                int sync = BitTools.MaskBits(header, 0, 12);
                // On a mismatch the index stays -1 and the stream is rewound.
                if (sync == SyncValue)
                {
                    // read field by field
                    int temp = BitTools.MaskBits(header, 15, 1);
                    // The protection_absent bit is 1 when there is no CRC, hence the inverted
                    // test.
                    this.HasCRC = (temp != 1);

                    // The 2-bit profile field counts from 0, so a field value of 1 gives object
                    // type 2.
                    this.ObjectType = 1 + 
                        BitTools.MaskBits(header, 16, 2);

                    // A 4-bit value from 0 to 15; indices 13 to 15 hold -1 in the rate table.
                    this.SamplingRateIndex = 
                        BitTools.MaskBits(header, 18, 4);

                    this.Channels = 
                        BitTools.MaskBits(header, 23, 3);

                    // The 13-bit length counts the whole frame, header and CRC included, so it
                    // ranges from 0 to 8191.
                    this.FrameSize = 
                        BitTools.MaskBits(header, 30, 13);

                    // A length below 7 bytes cannot even hold the header, and a reserved rate
                    // index has no rate, so the frame is marked invalid.
                    if (this.FrameSize < FrameHeaderSize || this.SamplingRate < 0)
                    {
                        // invalid frame since cannot be smaller than the header size
                        this.SamplingRateIndex = -1;
                    }
                    else
                    {
                        // read (number_of_raw_data_blocks_in_frame + 1)
                        this.NumberOfAACFrames = 1 + 
                            BitTools.MaskBits(header, 54, 2);

                        // skip first frame CRC if defined
                        if (this.HasCRC)
                        {
                            // The two CRC bytes follow the 7-byte header; skipping them leaves the
                            // stream at the first raw data byte.
                            stream.Position += 2;
                        }

                        // strip AAC frame header from total frame size
                        this.FrameSize -= this.AACDataOffset;

                        // Returning here skips the rewind, so the caller continues reading from
                        // the frame's payload.
                        return;
                    }
                }
            }

            // not a valid AAC adts frame header
            stream.Position = initialPosition;
            header = null;
        }

        /// <summary>
        /// Gets the audio object type
        /// </summary>
        public int ObjectType { get; private set; }
        
        /// <summary>
        /// Returns true if the AAC-frame contains CRC bytes
        /// </summary>
        public bool HasCRC { get; private set; }
        
        /// <summary>
        /// Gets the sampling rate index
        /// </summary>
        public int SamplingRateIndex { get; private set; }

        /// <summary>
        /// Gets the number of audio channels
        /// </summary>
        public int Channels { get; private set; }

        /// <summary>
        /// Gets the audio frame size
        /// </summary>
        public int FrameSize { get; private set; }

        /// <summary>
        /// Gets the number of AAC frames in the stream data
        /// </summary>
        public int NumberOfAACFrames { get; private set; }

        /// <summary>
        /// Gets the number of audio samples per frame
        /// </summary>
        public int Samples
        {
            get
            {
                // Each raw data block carries 1024 samples, so 2 blocks give 2048 samples.
                return 1024 * this.NumberOfAACFrames;
            }
        }

        /// <summary>
        /// Gets the sampling rate
        /// </summary>
        public int SamplingRate
        {
            get
            {
                if (this.SamplingRateIndex < 0 || 
                    this.SamplingRateIndex > 15 /* 15 is a reserved rate index value */)
                {
                    // Guards against indices outside the table, including the -1 set for invalid
                    // frames.
                    return -1;
                }

                return samplingRateTable[this.SamplingRateIndex];
            }
        }

        /// <summary>
        /// Gets the calculated bitrate
        /// </summary>
        public int Bitrate
        {
            get 
            {
                // Frame bits times frames per second; e.g. 372 bytes at 44100 Hz with 1024 samples
                // gives 372*8*44100/1024 = 128165 in integer arithmetic.
                return (int)((long)this.FrameSize * 8 * this.SamplingRate / this.Samples);
            }
        }

        /// <summary>
        /// Gets the textual representation of the ADTS frame header
        /// </summary>
        /// <returns>Textual presentation of the ADTS frame header</returns>
        public override string ToString()
        {
            string output = string.Empty;
            output += "AAC ADTS type: " + this.ObjectType + "\n";
            output += "FrameSize: " + this.FrameSize + "\n";
            output += "Channels: " + this.Channels + "\n";
            output += "Bitrate: " + this.Bitrate + "\n";
            output += "SamplingRate: " + this.SamplingRate + "\n";
            output += "SamplingRateIndex: " + this.SamplingRateIndex + "\n";
            return output;
        }
    }
}
