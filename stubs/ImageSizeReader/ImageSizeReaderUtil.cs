// Stand-in for the image-size reader library: reads an image's dimensions from its header
// (PNG, GIF, BMP, JPEG); any other data throws.
using System.Buffers.Binary;
using ImageSizeReader.Model;

namespace ImageSizeReader;

public static class ImageSizeReaderUtil
{
    public static Size GetImageDimensions(Stream stream)
    {
        var head = new byte[26];
        var n = stream.ReadAtLeast(head, head.Length, false);
        if (n >= 24 && head.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            return new Size(BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)));
        if (n >= 10 && head[0] == 'G' && head[1] == 'I' && head[2] == 'F')
            return new Size(BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(6)), BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(8)));
        if (n >= 26 && head[0] == 'B' && head[1] == 'M')
            return new Size(BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(18)), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(22))));
        if (n >= 2 && head[0] == 0xFF && head[1] == 0xD8)
            return ReadJpeg(new MemoryStream(head, 2, n - 2, false), stream);
        throw new InvalidDataException("Unknown image format");
    }

    /// <summary>Walks the JPEG segments up to a start-of-frame marker, which holds height and width.</summary>
    private static Size ReadJpeg(Stream rest, Stream stream)
    {
        var all = new MemoryStream();
        rest.CopyTo(all);
        stream.CopyTo(all);
        var data = all.ToArray();
        var i = 0;
        while (i + 9 <= data.Length)
        {
            if (data[i] != 0xFF) throw new InvalidDataException("Broken JPEG segment");
            var marker = data[i + 1];
            var length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 2));
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return new Size(BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 5)));
            i += 2 + length;
        }
        throw new InvalidDataException("No JPEG frame header");
    }
}
