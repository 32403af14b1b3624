/*
 * Recognises image formats from their leading signature bytes. FormatMap lists one or more
 * signatures per format, and TryGetImageType tests a byte buffer against each of them in turn.
 * GetImageType first reads a buffer from a stream that is as long as the longest signature.
 */
namespace ExtensionUtils;

public static class ImageFormatExtractor
{
    private static readonly Dictionary<ImageType, List<byte[]>> FormatMap = new()
    {
        { ImageType.Jpeg, [ [255, 216, 255] ] },
        { ImageType.Bmp, [ "BM"u8.ToArray(), ] },
        { ImageType.Gif, [ "GIF87a"u8.ToArray(), "GIF89a"u8.ToArray() ] },
        { ImageType.Png, [ [137, 80, 78, 71, 13, 10, 26, 10] ] },
        { ImageType.Tiff, [
            [73, 73, 42, 0],
            [77, 77, 0, 42]
        ] },
        { ImageType.Icon, [ [0, 0, 1, 0] ] },
    };

    /// <summary>
    /// The longest signature here has 8 bytes, so ReadMagicNumber reads 8 bytes.
    /// </summary>
    private static readonly int MaxMagicNumberLength = FormatMap.SelectMany(s => s.Value).Max(s => s.Length);

    public static ImageType GetImageType(Stream stream)
    {
        // Throws InvalidOperationException when no signature matches.
        if (!TryGetImageType(ReadMagicNumber(stream), out var t))
            throw new InvalidOperationException("Image has unsupported format");
        return t;
        //https://mimesniff.spec.whatwg.org/#image-type-pattern-matching-algorithm
        //https://mimesniff.spec.whatwg.org/#matching-an-image-type-pattern
    }

    /// <summary>
    /// Reads maximum number of bytes required for the pattern matching from the stream.
    /// </summary>
    /// <param name="stream">Content stream.</param>
    /// <returns>Buffer.</returns>
    private static byte[] ReadMagicNumber(Stream stream)
    {
        var result = new byte[MaxMagicNumberLength];
        // Reads from the stream's current position and advances it. ReadExactly throws
        // EndOfStreamException when fewer bytes remain, so a stream shorter than the longest
        // signature fails even for a format with a shorter signature.
        stream.ReadExactly(result, 0, result.Length);
        return result;
    }

    /// <summary>
    /// Tries to match an image type from the provided <paramref name="buffer"/>.
    /// </summary>
    /// <param name="buffer">Minimal required length of the buffer is maximum value of the magic numbers length.</param>
    /// <param name="imageType"><see cref="ImageType" /> if the match was successfull.</param>
    /// <returns><see langword="true" /> if the match was successfull.</returns>
    public static bool TryGetImageType(byte[] buffer, out ImageType imageType)
    {
        foreach (var kv in FormatMap)
        {
            foreach (var magicNumber in kv.Value)
            {
                // A buffer shorter than a signature never matches it, so a 2-byte buffer can match
                // Bmp's signature but not Png's.
                if (!StartWith(buffer, magicNumber))
                    continue;

                imageType = kv.Key;
                return true;
            }
        }

        // On no match the out value is Tiff, so only the return value tells whether a format was
        // found.
        imageType = ImageType.Tiff;
        return false;
    }

    /// <summary>
    /// Values the starts with the pattern template.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="template">The templage.</param>
    /// <returns><see langword="true" /> if byte array starts with the template.</returns>
    private static bool StartWith(byte[] value, byte[] template)
    {
        // The buffer may be longer than the template; only the template's length is compared.
        if (value.Length < template.Length) return false;
        for (int i = 0; i < template.Length; i++)
        {
            if (value[i] != template[i])
                return false;
        }
        return true;
    }
}
