/*
 * Outcome of a password-reset request.
 */
namespace _BRIVOLIA.Authorization.Models;

public enum ResetPasswordResult
{
    Success,
    WrongConfiguration,
    TooManyRequests,
}
