// Stand-in for the FreeImage .NET wrapper: an image loaded by the native library (Debian's
// libfreeimage3), with the members the chat file manager (049) calls: size, format, EXIF
// orientation, thumbnail, type and colour-depth conversion, and saving to a stream.
using System.Runtime.InteropServices;
using FreeImageAPI.Drawing.Imaging;

namespace FreeImageAPI;

public enum FREE_IMAGE_FORMAT
{
    FIF_UNKNOWN = -1,
    FIF_BMP = 0,
    FIF_ICO = 1,
    FIF_JPEG = 2,
    FIF_PNG = 13,
    FIF_TARGA = 17,
    FIF_TIFF = 18,
    FIF_GIF = 25,
    FIF_WEBP = 35,
}

public enum FREE_IMAGE_TYPE
{
    FIT_UNKNOWN = 0,
    FIT_BITMAP = 1,
}

public enum FREE_IMAGE_COLOR_DEPTH
{
    FICD_24_BPP = 24,
}

[Flags]
public enum FREE_IMAGE_SAVE_FLAGS
{
    DEFAULT = 0,
    JPEG_QUALITYNORMAL = 0x1000,
    JPEG_OPTIMIZE = 0x20000,
}

public sealed class FreeImageBitmap : IDisposable
{
    private const string Lib = "libfreeimage.so.3";
    private const int ExifMain = 1;
    private IntPtr dib;

    private FreeImageBitmap(IntPtr dib, FREE_IMAGE_FORMAT format)
    {
        this.dib = dib;
        ImageFormat = format;
    }

    /// <summary>Loads an image file; throws when the library cannot read it.</summary>
    public static FreeImageBitmap FromFile(string filename)
    {
        var fif = FreeImage_GetFileType(filename, 0);
        if (fif == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
            fif = FreeImage_GetFIFFromFilename(filename);
        if (fif == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
            throw new BadImageFormatException("Unknown image format", filename);
        var dib = FreeImage_Load(fif, filename, 0);
        if (dib == IntPtr.Zero)
            throw new BadImageFormatException("The image cannot be loaded", filename);
        return new FreeImageBitmap(dib, fif);
    }

    public FREE_IMAGE_FORMAT ImageFormat { get; }

    public int Width => (int)FreeImage_GetWidth(Handle);

    public int Height => (int)FreeImage_GetHeight(Handle);

    public int ColorDepth => (int)FreeImage_GetBPP(Handle);

    public FREE_IMAGE_TYPE ImageType => FreeImage_GetImageType(Handle);

    /// <summary>The EXIF tags of the image that the callers read (the orientation, id 274).</summary>
    public PropertyItem[] PropertyItems
    {
        get
        {
            // This stub reads only the Orientation tag of the EXIF main model. The wrapper's
            // PropertyItems gives all of the image's metadata tags.
            if (!FreeImage_GetMetadata(ExifMain, Handle, "Orientation", out var tag) || tag == IntPtr.Zero)
                return [];
            var length = (int)FreeImage_GetTagLength(tag);
            var value = new byte[length];
            if (length > 0)
                Marshal.Copy(FreeImage_GetTagValue(tag), value, 0, length);
            return [new PropertyItem { Id = FreeImage_GetTagID(tag), Len = length, Value = value }];
        }
    }

    /// <summary>A copy scaled so that its larger side is at most <paramref name="maxPixelSize"/>.</summary>
    public FreeImageBitmap GetThumbnailImage(int maxPixelSize, bool convert)
    {
        var t = FreeImage_MakeThumbnail(Handle, maxPixelSize, convert);
        if (t == IntPtr.Zero)
            throw new InvalidOperationException("The thumbnail cannot be made");
        return new FreeImageBitmap(t, ImageFormat);
    }

    public bool ConvertType(FREE_IMAGE_TYPE type, bool scaleLinear) =>
        Replace(FreeImage_ConvertToType(Handle, type, scaleLinear));

    /// <summary>
    /// This stub converts only to 24 bits per pixel and throws NotSupportedException for anything
    /// else. The wrapper's ConvertColorDepth also handles its other colour depths.
    /// </summary>
    public bool ConvertColorDepth(FREE_IMAGE_COLOR_DEPTH depth) =>
        depth == FREE_IMAGE_COLOR_DEPTH.FICD_24_BPP
            ? Replace(FreeImage_ConvertTo24Bits(Handle))
            : throw new NotSupportedException(depth.ToString());

    /// <summary>Encodes the image in the format and writes it to the stream.</summary>
    public void Save(Stream stream, FREE_IMAGE_FORMAT format, FREE_IMAGE_SAVE_FLAGS flags)
    {
        var mem = FreeImage_OpenMemory(IntPtr.Zero, 0);
        try
        {
            if (!FreeImage_SaveToMemory(format, Handle, mem, (int)flags))
                throw new InvalidOperationException($"The image cannot be saved as {format}");
            FreeImage_AcquireMemory(mem, out var data, out var size);
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, (int)size);
            stream.Write(bytes, 0, bytes.Length);
        }
        finally
        {
            FreeImage_CloseMemory(mem);
        }
    }

    private IntPtr Handle => dib != IntPtr.Zero ? dib : throw new ObjectDisposedException(nameof(FreeImageBitmap));

    private bool Replace(IntPtr converted)
    {
        if (converted == IntPtr.Zero)
            return false;
        FreeImage_Unload(dib);
        dib = converted;
        return true;
    }

    public void Dispose()
    {
        if (dib != IntPtr.Zero)
            FreeImage_Unload(dib);
        dib = IntPtr.Zero;
    }

    [DllImport(Lib)] private static extern FREE_IMAGE_FORMAT FreeImage_GetFileType(string filename, int size);
    [DllImport(Lib)] private static extern FREE_IMAGE_FORMAT FreeImage_GetFIFFromFilename(string filename);
    [DllImport(Lib)] private static extern IntPtr FreeImage_Load(FREE_IMAGE_FORMAT fif, string filename, int flags);
    [DllImport(Lib)] private static extern void FreeImage_Unload(IntPtr dib);
    [DllImport(Lib)] private static extern uint FreeImage_GetWidth(IntPtr dib);
    [DllImport(Lib)] private static extern uint FreeImage_GetHeight(IntPtr dib);
    [DllImport(Lib)] private static extern uint FreeImage_GetBPP(IntPtr dib);
    [DllImport(Lib)] private static extern FREE_IMAGE_TYPE FreeImage_GetImageType(IntPtr dib);
    [DllImport(Lib)] private static extern IntPtr FreeImage_MakeThumbnail(IntPtr dib, int maxPixelSize, [MarshalAs(UnmanagedType.Bool)] bool convert);
    [DllImport(Lib)] private static extern IntPtr FreeImage_ConvertToType(IntPtr dib, FREE_IMAGE_TYPE type, [MarshalAs(UnmanagedType.Bool)] bool scaleLinear);
    [DllImport(Lib)] private static extern IntPtr FreeImage_ConvertTo24Bits(IntPtr dib);
    [DllImport(Lib)] private static extern IntPtr FreeImage_OpenMemory(IntPtr data, uint size);
    [DllImport(Lib)] private static extern void FreeImage_CloseMemory(IntPtr stream);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool FreeImage_SaveToMemory(FREE_IMAGE_FORMAT fif, IntPtr dib, IntPtr stream, int flags);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool FreeImage_AcquireMemory(IntPtr stream, out IntPtr data, out uint size);
    [DllImport(Lib)] [return: MarshalAs(UnmanagedType.Bool)] private static extern bool FreeImage_GetMetadata(int model, IntPtr dib, string key, out IntPtr tag);
    [DllImport(Lib)] private static extern ushort FreeImage_GetTagID(IntPtr tag);
    [DllImport(Lib)] private static extern uint FreeImage_GetTagLength(IntPtr tag);
    [DllImport(Lib)] private static extern IntPtr FreeImage_GetTagValue(IntPtr tag);
}
