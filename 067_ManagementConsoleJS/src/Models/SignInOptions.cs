/*
 * Login page settings: the captcha site key and which external sign-ins are allowed, plus a
 * branding link and image.
 */
namespace ManagementConsoleJS.Models;

public record SignInOptions
{
    public string ReCaptchaSiteKey { get; set; }

    public bool IsMicrosotSignInAllowed { get; set; }

    public bool IsGoogleSignInAllowed { get; set; }
}

public record BrandingOptions
{
    public string BrandUrl { get; set; }

    public string BrandingImageUrl { get; set; }
}
