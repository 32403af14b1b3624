/*
 * Sets out the contract for captcha checks. Validation is switched on asynchronously and off
 * synchronously. ValidateAsync reports a response token as Valid, Invalid or CheckError for a
 * given expected action.
 */
namespace Integration.Google.Workspace;

/// <summary>
/// Represents the captcha status.
/// </summary>
public enum CaptchaStatus
{
    Valid,
    Invalid,
    /// <summary>
    /// CheckError means the token could not be checked, which is different from a token that was
    /// checked and rejected.
    /// </summary>
    CheckError
}

/// <summary>
/// Represents a captcha service.
/// </summary>
public interface IRecaptchaService
{
    /// <summary>
    /// Enables captcha validation.
    /// </summary>
    Task EnableRecaptchaAsync();

    /// <summary>
    /// Disables captcha validation.
    /// </summary>
    void DisableRecaptcha();

    /// <summary>
    /// Validates a user response token.
    /// </summary>
    /// <param name="token">The user response token provided by the reCAPTCHA client-side integration.</param>
    /// <param name="expectedAction">The action name that this request is registered to.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A captcha status.</returns>
    Task<CaptchaStatus> ValidateAsync(string token, string expectedAction, CancellationToken cancellationToken);
}
