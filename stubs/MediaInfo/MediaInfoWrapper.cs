// Stand-in for the MediaInfo .NET wrapper: reads a media file's properties through the native
// library (Debian's libmediainfo0v5): size of the first video stream, first audio stream's
// channels and rate, container format and duration.
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace MediaInfo;

/// <summary>
/// Opens the file through native MediaInfo calls and reads general, first-video-stream and
/// first-audio-stream fields as text. Each number is the text before the first space or slash,
/// parsed in invariant culture, or 0 when it can't be parsed. The native handle is closed and
/// deleted even when opening fails.
/// </summary>
public sealed class MediaInfoWrapper
{
    private const string Lib = "libmediainfo.so.0";
    private const int General = 0, Video = 1, Audio = 2;

    public MediaInfoWrapper(string filePath, ILogger logger)
    {
        var handle = MediaInfoA_New();
        try
        {
            if (MediaInfoA_Open(handle, filePath) == 0)
                throw new InvalidDataException($"The media file cannot be read: {filePath}");
            Format = Get(handle, General, "Format");
            Duration = (int)Number(Get(handle, General, "Duration"));
            HasVideo = Number(Get(handle, General, "VideoCount")) > 0;
            Width = (int)Number(Get(handle, Video, "Width"));
            Height = (int)Number(Get(handle, Video, "Height"));
            VideoRate = (int)Number(Get(handle, Video, "BitRate"));
            AudioChannels = (int)Number(Get(handle, Audio, "Channel(s)"));
            AudioRate = (int)Number(Get(handle, Audio, "SamplingRate"));
            logger?.LogDebug("Media info of {File}: {Format}, {Width}x{Height}, {Duration} ms", filePath, Format, Width, Height, Duration);
        }
        finally
        {
            MediaInfoA_Close(handle);
            MediaInfoA_Delete(handle);
        }
    }

    public string Format { get; }

    /// <summary>Duration in milliseconds.</summary>
    public int Duration { get; }

    public bool HasVideo { get; }

    public int Width { get; }

    public int Height { get; }

    public int VideoRate { get; }

    public int AudioChannels { get; }

    public int AudioRate { get; }

    private static string Get(IntPtr handle, int kind, string parameter) =>
        Marshal.PtrToStringUTF8(MediaInfoA_Get(handle, kind, 0, parameter, 1, 0)) ?? "";

    private static double Number(string value) =>
        double.TryParse(value.Split(' ', '/')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;

    [DllImport(Lib)] private static extern IntPtr MediaInfoA_New();
    [DllImport(Lib)] private static extern void MediaInfoA_Delete(IntPtr handle);
    [DllImport(Lib)] private static extern UIntPtr MediaInfoA_Open(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string fileName);
    [DllImport(Lib)] private static extern void MediaInfoA_Close(IntPtr handle);
    [DllImport(Lib)] private static extern IntPtr MediaInfoA_Get(IntPtr handle, int streamKind, UIntPtr streamNumber, [MarshalAs(UnmanagedType.LPUTF8Str)] string parameter, int infoKind, int searchKind);
}
