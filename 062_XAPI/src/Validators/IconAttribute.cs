/*
 * Checks that a non-empty string is a base64 PNG data URI and that the user image service accepts
 * its decoded bytes as an image. Empty strings, non-string values, or a context without the image
 * service pass.
 */
using System.ComponentModel.DataAnnotations;
using ExtensionUtils;
using XAPI.Helpers;

namespace XAPI.Validators;

/// <summary>
/// <see cref="ValidationAttribute"/> that ensures
/// the string value is a valid image icon (png image encoded into data uri).
/// </summary>
internal sealed class IconAttribute : ValidationAttribute
{
    /// <inheritdoc/>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is string dataUri and not "" &&
            validationContext.GetService(typeof(IUserImageService)) is IUserImageService userImageSvc)
        {
            var dataURI = DataUriModel.GetDataURI(dataUri);
            // All four parts must match exactly. A data URI with another media type, another
            // encoding or an empty payload therefore fails before any decoding is tried.
            if (dataURI.Encoding != "base64" || dataURI.Type != "image" || dataURI.MediaType != "image/png" || string.IsNullOrEmpty(dataURI.Data))
            {
                return new ValidationResult("WARNINGS.XAPI.INVALID");
            }
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(dataURI.Data);
            }
            catch (FormatException)
            {
                return new ValidationResult("WARNINGS.XAPI.INVALID");
            }
            if (!userImageSvc.TryValidateImage(bytes, out _))
            {
                return new ValidationResult("WARNINGS.XAPI.INVALID");
            }
        }

        return ValidationResult.Success;
    }
}
