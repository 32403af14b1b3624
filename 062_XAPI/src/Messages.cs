/*
 * The validation message keys the wizards put into the model state, under the names they use; each
 * is the key of the same meaning in ExtensionUtils.Warnings.
 */
using ExtensionUtils;

namespace XAPI;

public static class Messages
{
    public const string XAPI_INVALID = ExtensionUtils.Warnings.Invalid;
    public const string XAPI_INVALID_LICENSE_TYPE = ExtensionUtils.Warnings.InvalidLicenseType;
    public const string XAPI_NOT_FOUND = ExtensionUtils.Warnings.NotFound;
    public const string XAPI_REQUIRED = ExtensionUtils.Warnings.Requried;
    public const string XAPI_DUPLICATE = ExtensionUtils.Warnings.Duplicate;
    public const string XAPI_ALREADY_IN_USE = ExtensionUtils.Warnings.InUse;
    public const string XAPI_TOO_MANY_PHONES = ExtensionUtils.Warnings.TooManyPhones;
    public const string XAPI_TOO_MANY_SBC = ExtensionUtils.Warnings.TooManySBC;
    public const string XAPI_FILE_FORMAT_IS_INCORRECT = ExtensionUtils.Warnings.InvalidFileFormat;
}
