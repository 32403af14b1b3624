/*
 * Ties stored image files to phonebook entries and extensions, and generates unused file names.
 * Setting an image saves the new file before deleting the old one and changing ContactImage, so a
 * rejected image leaves the existing picture and field untouched. The entity objects are only
 * changed in memory here.
 */
using ImageSizeReader.Model;
using System.Diagnostics.CodeAnalysis;
using GenericUtilsNet;
using SOLLAVEX.Configuration;

namespace ExtensionUtils;

public static class UserImageServiceExtensions
{
    /// <summary>
    /// Deletes entry's <see cref="PhoneBookEntry.ContactImage"/> image and sets it empty.
    /// </summary>
    /// <param name="entry">Phonebook entry.</param>
    public static void DeleteImage(this IUserImageService userImageService, PhoneBookEntry entry)
    {
        // An empty or missing ContactImage makes the delete return false, and the field is cleared
        // anyway.
        userImageService.DeleteImage(entry.ContactImage);
        entry.ContactImage = string.Empty;
    }

    /// <summary>
    /// Saves the image and sets <see cref="PhoneBookEntry.ContactImage"/> and removes the old one if needed.
    /// </summary>
    /// <param name="entry">Phonebook entry.</param>
    /// <param name="imageContent">Image content.</param>
    public static bool SetImage(this IUserImageService userImageService, PhoneBookEntry entry, byte[] imageContent)
    {
        if (!userImageService.TrySaveImage(imageContent, out var filename))
            return false;

        // The old file is removed only after the new one has been written.
        userImageService.DeleteImage(entry.ContactImage);
        entry.ContactImage = filename;
        return true;
    }

    /// <summary>
    /// Deletes extesnion's <see cref="DN.ContactImage"/> image and sets it empty.
    /// </summary>
    /// <param name="extension"><see cref="DN"/> model object.</param>
    public static void DeleteImage(this IUserImageService userImageService, DN extension)
    {
        userImageService.DeleteImage(extension.ContactImage);
        extension.ContactImage = string.Empty;
    }

    /// <summary>
    /// Saves the image and sets <see cref="DN.ContactImage"/> and removes the old one if needed.
    /// </summary>
    /// <param name="extension"><see cref="DN"/> model object.</param>
    /// <param name="imageContent">Image content.</param>
    public static bool SetImage(this IUserImageService userImageService, DN extension, byte[] imageContent)
    {
        if (!userImageService.TrySaveImage(imageContent, out var filename))
            return false;

        // As for phonebook entries, an empty previous ContactImage makes this delete a harmless
        // no-op.
        userImageService.DeleteImage(extension.ContactImage);
        extension.ContactImage = filename;
        return true;
    }

    /// <inheritdoc cref="IUserImageService.FetchProfileImagePath(string?, out string?)"/>
    public static bool TryGetProfileImagePath(this IUserImageService userImageService, string? image, [NotNullWhen(true)] out string? filename)
    {
        filename = null;
        if (string.IsNullOrEmpty(image))
            return false;

        // filename is set to the full path even when the file is missing; in that case false is
        // returned.
        filename = Path.Combine(userImageService.ProfileImagePath, image);
        return File.Exists(filename);
    }

    public static string GetNewFilename(this IUserImageService userImageService, string extension)
    {
        return GetNewFilename(userImageService.ProfileImagePath, extension);
    }

    public static string GetNewFilename(string profileImagesPath, string extension)
    {
        // Creating the folder here lets the caller write to the returned name.
        if (!Directory.Exists(profileImagesPath))
            Directory.CreateDirectory(profileImagesPath);

        string filename;
        // Draws random names until one is not present in the folder, and returns the name without
        // the folder.
        do
        {
            filename = PasswordGenerator.RandomFilename() + extension;
        } while (File.Exists(Path.Combine(profileImagesPath, filename)));

        return filename;
    }
}
