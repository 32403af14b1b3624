/*
 * Copies a stream into a new byte array; a MemoryStream returns its whole content regardless of
 * its position.
 */
namespace _BRIVOLIA.Mail;

using System.IO;

public static class StreamExtensions
{
    public static byte[] ReadAllBytes(this Stream instream)
    {
        if (instream is MemoryStream memoryStream) return memoryStream.ToArray();

        using var memStream = new MemoryStream();
        instream.CopyTo(memStream);
        return memStream.ToArray();
    }
}
