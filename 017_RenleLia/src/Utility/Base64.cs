/*
 * Base64 of a byte range written as ASCII bytes into a buffer, for streamed request bodies.
 */
namespace RenleLia.Utility;

public static class Base64
{
    /// <summary>Encodes count bytes of src from offset into dst at dstOffset; returns the bytes written.</summary>
    public static int Encode(byte[] src, int offset, int count, byte[] dst, int dstOffset)
    {
        System.Buffers.Text.Base64.EncodeToUtf8(src.AsSpan(offset, count), dst.AsSpan(dstOffset), out _, out var written);
        return written;
    }
}
