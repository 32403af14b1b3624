/*
 * Password recovery request: a required username, checked as a long string, and an optional
 * captcha response.
 */
using _BRIVOLIA.ExtensionUtils.Validators;
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace ManagementConsoleJS.Models;

public class RestorePassword
{
    [Required]
    [LongString]
    public string Username { get; set; }

    [Printable(8000)]
    public string ReCaptchaResponse { get; set; }
}
