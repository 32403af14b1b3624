/*
 * Reads the RIFF/WAVE header of a recording: the "fmt " chunk's format, channels, sample rate, byte
 * rate and bits per sample. TryRead returns null when the stream is too short or its chunks can't be
 * read; a readable file that is not RIFF/WAVE comes back with IsWav false. The stream is left at its
 * start again.
 */
namespace WebMeetingBridge.ClusterManager;

public class WavHeader
{
	public enum WavFormat
	{
		Unknown = 0,
		PCM = 1,
	}

	public bool IsWav { get; private set; }
	public WavFormat Format { get; private set; }
	public int Channels { get; private set; }
	public int SampleRate { get; private set; }
	public int BytePerSec { get; private set; }
	public int Bit { get; private set; }

	public static WavHeader? TryRead(Stream stream)
	{
		try
		{
			stream.Position = 0;
			var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
			var header = new WavHeader();
			var riff = new string(reader.ReadChars(4));
			reader.ReadUInt32();
			var wave = new string(reader.ReadChars(4));
			if (riff != "RIFF" || wave != "WAVE")
				return header;

			// chunks follow one another (id, size, body padded to even length) until "fmt "
			while (stream.Position + 8 <= stream.Length)
			{
				var id = new string(reader.ReadChars(4));
				var size = reader.ReadUInt32();
				if (id != "fmt ")
				{
					stream.Seek(size + (size & 1), SeekOrigin.Current);
					continue;
				}

				var format = reader.ReadUInt16();
				header.Format = Enum.IsDefined(typeof(WavFormat), (int)format) ? (WavFormat)format : WavFormat.Unknown;
				header.Channels = reader.ReadUInt16();
				header.SampleRate = (int)reader.ReadUInt32();
				header.BytePerSec = (int)reader.ReadUInt32();
				reader.ReadUInt16();
				header.Bit = reader.ReadUInt16();
				header.IsWav = true;
				return header;
			}

			return header;
		}
		catch (EndOfStreamException)
		{
			return null;
		}
		finally
		{
			stream.Position = 0;
		}
	}
}
