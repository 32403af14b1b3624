/*
 * Checks uploaded profile images by their leading bytes and pixel size, and stores or deletes them
 * as files in the user images folder. Validation checks the format first and the dimensions
 * second. Saving writes only content that passed both checks, under a new random name with the
 * extension that matches its format, and returns just the file name.
 */
using System.Diagnostics.CodeAnalysis;
using GenericUtilsNet;

namespace ExtensionUtils;

public class UserImageService : IUserImageService
{
    /// <summary>
    /// Pixel limit applied to both width and height.
    /// </summary>
    public const int MaxImageSize = 128;

    /// <summary>
    /// Profile images default size.
    /// </summary>
    public static readonly ImageSizeReader.Model.Size DefaultAcceptableImageDimensions = new(width: MaxImageSize, height: MaxImageSize);

    /// <summary>
    /// Profile images default formats.
    /// </summary>
    public static readonly ImageType[] DefaultAcceptableImageTypes = [ImageType.Png, ImageType.Jpeg];

    /// <summary>
    /// Mapping of <see cref="ImageType"/> extensions.
    /// </summary>
    public static readonly Dictionary<ImageType, string> UserProfileImageExtensions = new()
    {
        { ImageType.Png, ".png" },
        { ImageType.Jpeg, ".jpg" },
        { ImageType.Gif, ".gif" },
        { ImageType.Bmp, ".bmp" },
    };

    /// <summary>
    /// Path to original profile images provided by the backend.
    /// </summary>
    public string ProfileImagePath { get; }

    public UserImageService()
    {
        ProfileImagePath = PathUtils.GetUserImagesPath();
    }

    /// <inheritdoc cref="IUserImageService.DeleteImage(string?)"/>
    public bool DeleteImage(string? filename)
    {
        if (string.IsNullOrEmpty(filename))
            return false;

        // The name is combined with the images folder; a missing file returns false rather than
        // throwing.
        var path = Path.Combine(ProfileImagePath, filename);
        if (!File.Exists(path))
            return false;

        File.Delete(path);
        return true;
    }

    /// <inheritdoc cref="IUserImageService.TryValidateImage(byte[], out string?)"/>
    public bool TryValidateImage(byte[] imageContent, [NotNullWhen(true)] out string? extension)
    {
        // When the type passes but the dimensions fail, the result is false while extension is
        // already set.
        return CheckImageType(imageContent, DefaultAcceptableImageTypes, out extension)
            && CheckImageDimensions(imageContent, DefaultAcceptableImageDimensions);
    }

    /// <inheritdoc cref="IUserImageService.TrySaveImage(byte[], out string?)"/>
    public bool TrySaveImage(byte[] imageContent, [NotNullWhen(true)] out string? filename)
    {
        if (!TryValidateImage(imageContent, out var extension))
        {
            filename = null;
            return false;
        }

        // With no name, GetImagePath picks an unused random file name and creates the folder if
        // needed.
        var path = GetImagePath(extension);
        File.WriteAllBytes(path, imageContent);
        // Only the file name is returned; callers combine it with ProfileImagePath to reach the
        // file.
        filename = Path.GetFileName(path);
        return true;
    }

    /// <inheritdoc cref="IUserImageService.CheckImageType(byte[], ImageType[], out string?)"/>
    public bool CheckImageType(byte[] imageContent, ImageType[] acceptableTypes, [NotNullWhen(true)] out string? extension)
    {
        extension = null;
        // All three must hold: a recognised signature, a type in acceptableTypes, and an entry in
        // the extension map.
        return ImageFormatExtractor.TryGetImageType(imageContent, out var imageType)
            && acceptableTypes.Contains(imageType)
            && UserProfileImageExtensions.TryGetValue(imageType, out extension);
    }

    /// <inheritdoc cref="IUserImageService.CheckImageDimensions(byte[], ImageSizeReader.Model.Size)" />
    public bool CheckImageDimensions(byte[] imageContent, ImageSizeReader.Model.Size dimensions)
    {
        try
        {
            using var stream = new MemoryStream(imageContent);
            var size = ImageSizeReader.ImageSizeReaderUtil.GetImageDimensions(stream);
            // Each side is checked on its own: 128x64 passes and 129x10 fails. Any exception while
            // reading the size counts as invalid.
            return size.Width <= dimensions.Width && size.Height <= dimensions.Height;
        }
        catch { return false; }
    }

    /// <inheritdoc cref="IUserImageService.GetImagePath(string, string?)"/>
    public string GetImagePath(string extension, string? name = null)
    {
        // A given name keeps only its base name, so "photos/a.jpeg" with ".png" gives "a.png".
        // Only the no-name branch creates the folder.
        var filename = !string.IsNullOrEmpty(name)
            ? Path.GetFileNameWithoutExtension(name) + extension
            : this.GetNewFilename(extension);

        return Path.Combine(ProfileImagePath, filename);
    }
}
