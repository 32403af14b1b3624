using System;
using System.IO;
using System.Text;

namespace GenericUtilsNet
{
    /// <summary>What an uploaded or stored audio file is checked for.</summary>
    public enum SupportedAudioCheckReason
    {
        Default,
        CallIn,
        Playback,
        Rejection,
        SYSTEM_PROMPT,
    }

    /// <summary>The format block of a RIFF/WAVE file.</summary>
    public class WavHeader
    {
        /// <summary>Format tags of the WAVE "fmt " chunk.</summary>
        public enum WavFormat
        {
            Unknown = 0,
            PCM = 1,
            IEEE_FLOAT = 3,
            ALAW = 6,
            MULAW = 7,
        }

        public bool IsWav { get; private set; }
        public WavFormat Format { get; private set; }
        public int Channels { get; private set; }
        public int SampleRate { get; private set; }
        public int BytePerSec { get; private set; }
        public int Bit { get; private set; }

        /// <summary>
        /// Reads the header from the stream's current position. Null when the stream ends before a
        /// header could be read; IsWav is false when it is not a RIFF/WAVE file with a format chunk.
        /// </summary>
        public static WavHeader TryRead(Stream stream)
        {
            try
            {
                using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
                var header = new WavHeader();
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
                    return header;
                reader.ReadUInt32();
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
                    return header;
                while (true)
                {
                    var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    var size = reader.ReadUInt32();
                    if (id != "fmt ")
                    {
                        reader.ReadBytes((int)(size + (size & 1)));   // chunks are padded to even sizes
                        continue;
                    }
                    int tag = reader.ReadUInt16();
                    header.Format = Enum.IsDefined(typeof(WavFormat), tag) ? (WavFormat)tag : WavFormat.Unknown;
                    header.Channels = reader.ReadUInt16();
                    header.SampleRate = (int)reader.ReadUInt32();
                    header.BytePerSec = (int)reader.ReadUInt32();
                    reader.ReadUInt16();                                // block align
                    header.Bit = reader.ReadUInt16();
                    header.IsWav = true;
                    return header;
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        /// <summary>
        /// True for the one format the phone system plays and records: 8 kHz, 16-bit, mono PCM.
        /// The same rule holds for every <paramref name="reason"/>.
        /// </summary>
        public bool IsSupportedAudio(SupportedAudioCheckReason reason = SupportedAudioCheckReason.Default)
        {
            return IsWav && Format == WavFormat.PCM && SampleRate == 8000 && Bit == 16 && Channels == 1;
        }
    }
}
