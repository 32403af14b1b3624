/*
 * Reads the audio data of a RIFF/WAVE file (16-bit PCM, one channel, as the speech engines are
 * told), after checking its header. A file longer than maxSeconds is refused, or, with truncate,
 * read only up to that length.
 */
namespace RenleLia;

/// <summary>
/// Used once per file: the constructor checks the header and leaves the stream at the first audio
/// byte, Read then returns at most the counted bytes, and Dispose closes the file.
/// </summary>
public class RiffChunker : IDisposable
{
    public class Header
    {
        public int SampleRate { get; internal set; }
        public int Channels { get; internal set; }
        public int BitsPerSample { get; internal set; }
    }

    private FileStream? _file;
    /// <summary>
    /// Audio bytes that Read may still return; set when the data chunk is found and lowered by each
    /// Read.
    /// </summary>
    private long _remaining;

    public bool Valid { get; }
    public string? FailureReason { get; }
    public Header RiffHeader { get; } = new();

    /// <summary>
    /// A bad file doesn't throw here: an open or read error becomes FailureReason, and Valid is
    /// true only when no reason was found.
    /// </summary>
    public RiffChunker(string filename, bool truncate, int maxSeconds)
    {
        try
        {
            _file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            FailureReason = ReadHeader(new BinaryReader(_file), truncate, maxSeconds);
        }
        catch (Exception e)
        {
            FailureReason = e.Message;
        }
        Valid = FailureReason == null;
    }

    private string? ReadHeader(BinaryReader r, bool truncate, int maxSeconds)
    {
        // Needs the 12-byte preamble RIFF, size, WAVE; the size field is read and not used.
        if (_file!.Length < 12 || new string(r.ReadChars(4)) != "RIFF")
            return "Not a RIFF file";
        r.ReadInt32();
        if (new string(r.ReadChars(4)) != "WAVE")
            return "Not a WAVE file";
        var format = false;
        // Each chunk starts with an 8-byte id and size; chunks other than fmt and data are
        // skipped, with the pad byte that follows an odd size.
        while (_file.Position + 8 <= _file.Length)
        {
            var id = new string(r.ReadChars(4));
            var size = r.ReadUInt32();
            if (id == "fmt ")
            {
                var tag = r.ReadInt16();
                RiffHeader.Channels = r.ReadInt16();
                RiffHeader.SampleRate = r.ReadInt32();
                r.ReadInt32();
                r.ReadInt16();
                RiffHeader.BitsPerSample = r.ReadInt16();
                if (tag != 1 || RiffHeader.BitsPerSample != 16 || RiffHeader.Channels != 1)
                    return "Audio is not 16-bit PCM mono";
                format = true;
                // 16 bytes of fmt were read; any extension and the pad byte are skipped, so a size
                // of 18 skips 2 more bytes.
                _file.Position += size - 16 + (size & 1);
            }
            else if (id == "data")
            {
                if (!format)
                    return "No format chunk before the data";
                // A data size larger than what the file holds is cut to the bytes actually there.
                _remaining = Math.Min(size, _file.Length - _file.Position);
                // Two bytes per 16-bit mono sample: 8000 Hz and 60 seconds allow 960000 bytes; the
                // long cast keeps the product from overflowing, and a maxSeconds of 0 or less sets
                // no limit.
                var max = (long)maxSeconds * RiffHeader.SampleRate * 2;
                if (maxSeconds > 0 && _remaining > max)
                {
                    if (!truncate)
                        return $"Audio is longer than {maxSeconds} seconds";
                    _remaining = max;
                }
                return null;
            }
            else
                _file.Position += size + (size & 1);
        }
        return "No audio data";
    }

    /// <summary>Reads the next audio bytes; 0 at the end of the data.</summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        if (_file == null || !Valid || _remaining <= 0)
            return 0;
        var n = _file.Read(buffer, offset, (int)Math.Min(count, _remaining));
        _remaining -= n;
        return n;
    }

    public void Dispose()
    {
        _file?.Dispose();
        _file = null;
    }
}
