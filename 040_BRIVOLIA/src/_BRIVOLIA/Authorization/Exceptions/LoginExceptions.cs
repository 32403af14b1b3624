/*
 * Failures of a login: LoginException and its kinds (a wrong password or unknown user from an
 * address), a request that needs the two-factor code (with the set-up data when the user still
 * has to enrol), and a request the client must correct (the message is a warning key).
 */
using _BRIVOLIA.Authorization.Extensions;

namespace _BRIVOLIA.Authorization.Exceptions;

public class LoginException : Exception
{
    public LoginException(string message) : base(message)
    {
    }
}

public class InvalidPasswordException : LoginException
{
    public InvalidPasswordException(string remoteIp) : base($"Invalid user name or password from {remoteIp}")
    {
        RemoteIp = remoteIp;
    }

    public string RemoteIp { get; }
}

public class SecurityCodeRequiredException : LoginException
{
    public SecurityCodeRequiredException() : base("Security code required")
    {
    }

    /// <summary>Set-up data of a user who has to enrol first; null once two-factor is on.</summary>
    public XTwoFactorAuth? TwoFactorAuth { get; init; }
}

public class BadRequestException : Exception
{
    public BadRequestException(string message) : base(message)
    {
    }
}
