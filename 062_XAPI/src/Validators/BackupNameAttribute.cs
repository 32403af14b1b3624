/*
 * A backup name becomes the backup's file name: it must be a valid file name (Utilities.IsValidFilename)
 * and must not start or end with a space or a dot. Null and non-string values pass.
 */
using System.ComponentModel.DataAnnotations;
using GenericUtilsNet;

namespace XAPI.Validators;

public sealed class BackupNameAttribute : ValidationAttribute
{
    public BackupNameAttribute() => ErrorMessage = "WARNINGS.XAPI.INVALID";

    public override bool IsValid(object value)
        => value is not string name
            || (name.IsValidFilename() && name.Trim(' ', '.') == name);
}
