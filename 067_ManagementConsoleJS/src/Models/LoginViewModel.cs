/*
 * Login form: username and password are required, and the captcha response is optional.
 * SecurityCode, when sent, must be digits and at most six characters.
 */
using _BRIVOLIA.ExtensionUtils.Validators;
using System.ComponentModel.DataAnnotations;
using XAPI.Validators;

namespace ManagementConsoleJS.Models;

public record LoginViewModel
{
    [Required]
    [LongString]
    public string Username { get; set; }

    [Required]
    [ShortString]
    public string Password { get; set; }

    [Printable(8000)]
    public string ReCaptchaResponse { get; set; }

    [ShortString]
    [Digits]
    [StringLength(6)]
    public string SecurityCode { get; set; }
}
