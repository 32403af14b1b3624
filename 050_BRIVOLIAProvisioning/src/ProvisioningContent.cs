/*
 * Wraps a content stream with its byte length; disposing the wrapper disposes the stream.
 */
using System;
using System.IO;

namespace _BRIVOLIA.Provisioning;

public sealed class ProvisioningContent : IDisposable
{
    public ProvisioningContent(Stream data, long length)
    {
        Data = data;
        Length = length;
    }

    public Stream Data { get; }
    public long Length { get; }

    public void Dispose()
    {
        Data?.Dispose();
    }
}
