/*
 * Builds the relative URL of a brand image under /user_images, or returns an empty string when the
 * name is empty or fails Utilities.IsValidFilename.
 */
using GenericUtilsNet;

namespace _BRIVOLIA.ExtensionUtils;

public static class BrandingUtils
{
    public static string GetBrandImageUrl(string brandFilename)
    {
        return !Utilities.IsValidFilename(brandFilename) ? string.Empty : !string.IsNullOrEmpty(brandFilename) ? $"/user_images/{brandFilename}" : string.Empty;
    }
}
