/*
 * Password reset request: a required Key and a required new password checked as a short string.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace ManagementConsoleJS.Models;

public record ResetPassword
{
    [Required]
    public string Key { get; set; }

    [Required]
    [ShortString]
    public string NewPassword { get; set; }
}
